namespace FlashTool
{
    internal static class Labels
    {
        /// <summary>The brand the licence server gave this installation, else the product's own name.</summary>
        internal static string ProductName => App.Session.SessionConfig.ThuongHieu.Length > 0 ? App.Session.SessionConfig.ThuongHieu : Resources.UiText.EF();
    }
}
