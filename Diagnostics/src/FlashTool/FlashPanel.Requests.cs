namespace FlashTool
{
    internal sealed partial class FlashPanel
    {
        /// <summary>RunPreparation's closure: prepares the selected file under the panel's preflight folder.</summary>
        private sealed class PreflightRequest
        {
            public FlashPanel owner;
            public MelviRo.Standalone.RunSelection selection;

            public MelviRo.Standalone.Preflight.PreparedSession PrepareSession()
                => MelviRo.Standalone.Preflight.PreflightValidator.Prepare(selection.File, selection.Password, selection.MakePlan(), owner.preflightRoot);
        }

        /// <summary>StartLicenceActivation's worker: checks the token with the licence server, then reports to the panel.</summary>
        private sealed class LicenseCheckWorker
        {
            public FlashPanel Panel;
            public string Token;
            public string LicenseKey;

            public void RequestLicense()
            {
                string xuong, loi;
                MelviRo.Lic.MiroviaKq state = MelviRo.Lic.MiroviaLic.Kiem(LicenseKey, Token, out xuong, out loi);
                if (state == MelviRo.Lic.MiroviaKq.Ok) { MelviRo.Lic.MiroviaLic.LuuToken(LicenseKey, Token); MelviRo.Lic.MiroviaLic.Xuong = xuong; }
                if (state == MelviRo.Lic.MiroviaKq.TuChoi) MelviRo.Lic.MiroviaLic.BiThuHoi = true;
                MelviRo.Lic.MiroviaLic.LoiCuoi = loi;
                Panel.PostLicenseMessage(state, loi);
            }
        }

        /// <summary>PostLicenseMessage's closure: shows a licence check outcome on the UI thread.</summary>
        private sealed class RejectionNotifier
        {
            public FlashPanel Panel;
            public MelviRo.Lic.MiroviaKq Outcome;
            public string ErrorMessage;

            public void ReportOutcome()
            {
                if (Panel.IsDisposed) return;
                Panel.licBtn.Enabled = true;
                Panel.UpdateLicenceState();
                if (Outcome != MelviRo.Lic.MiroviaKq.Ok && !string.IsNullOrEmpty(ErrorMessage)) Panel.AppendLog(Resources.UiText.EK(), ErrorMessage);
                Panel.UpdateControlStates();
            }
        }
    }
}
