namespace Diagnostics
{
    /// <summary>Texts of the reconnect question (ConfirmWindow) and the main window's status line; keys that
    /// return their own names, as Resources.UiText does.</summary>
    internal static class DialogTexts
    {
        internal static string TieuDeCuaSo => nameof(TieuDeCuaSo);
        internal static string QuestionText => nameof(QuestionText);
        internal static string CanhBao => nameof(CanhBao);
        internal static string Tick => nameof(Tick);
        internal static string ReconnectButtonText => nameof(ReconnectButtonText);
        internal static string BackButtonText => nameof(BackButtonText);
        internal static string DangKetNoiLai => nameof(DangKetNoiLai);

        /// <summary>One wording when the connection was lost, another for every other reason.</summary>
        internal static string ChooseStatusMessage(bool matKetNoi) => matKetNoi ? nameof(ChooseStatusMessage) + nameof(matKetNoi) : nameof(ChooseStatusMessage);

        /// <summary>The busy notice naming what holds the session.</summary>
        internal static string DecorateText(string dangGiu) => nameof(DecorateText) + Resources.UiText.aL() + dangGiu;
    }
}
