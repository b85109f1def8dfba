using System.Net;
using System.Text.Json;
using UiText = Resources.UiText;

namespace App.Session
{
    /// <summary>
    /// Start-up before the window: settings are read and handed to the licence and upload parts. The
    /// server's feature flags are fetched only for a licence that runs (ApplyServerSettings); a feature
    /// runs only when the server's answer enables it.
    /// </summary>
    internal static class AppBootstrap
    {
        private static readonly object Khoa = new object();
        private static Dictionary<string, bool> _co = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        internal static void Start(string[] args)
        {
            SessionConfig.LoadSettings();
            MelviRo.Lic.MiroviaLic.Server = SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE();
            MelviRo.Lic.MiroviaLic.MaMay = MelviRo.Lic.MiroviaGui.GetMachineName();
            if (MelviRo.Lic.MiroviaGui.RootDirectory.Length == 0)
                MelviRo.Lic.MiroviaGui.RootDirectory = Path.GetDirectoryName(SessionConfig.DuongFile);
        }

        /// <summary>Fetches the feature flags for the running licence. Any failure leaves every feature off.</summary>
        internal static void ApplyServerSettings()
        {
            var co = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (CanBridge.DuocChay)
                {
                    using var wc = new WebClient();
                    wc.Headers[UiText.Bh()] = UiText.BI() + SessionConfig.Token;
                    using var doc = JsonDocument.Parse(wc.DownloadString(SessionConfig.Server.TrimEnd('/') + "/" + UiText.ServerSettingsPath()));
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject()) co[p.Name] = p.Value.ValueKind == JsonValueKind.True;
                }
            }
            catch { co.Clear(); }
            lock (Khoa) _co = co;
        }

        internal static bool IsRunEnabled(string tinhNang)
        {
            lock (Khoa) return CanBridge.DuocChay && _co.TryGetValue(tinhNang ?? UiText.Empty2(), out bool bat) && bat;
        }
    }
}
