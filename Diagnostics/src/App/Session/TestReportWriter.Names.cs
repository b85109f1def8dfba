namespace App.Session
{
    internal static partial class TestReportWriter
    {
        /// <summary>The [vi, en] labels of a signal name, or null when TenTs has none.</summary>
        internal static string[] FindSignalLabels(string name) =>
            name != null && TenTs.TryGetValue(name, out string[] labels) ? labels : null;

        /// <summary>The signal's label in the current language; the name itself when it has none.</summary>
        public static string GetSignalName(string name)
        {
            string[] labels = FindSignalLabels(name);
            return labels == null ? name : FlashTool.Localization.Translate(labels[0], labels[1]);
        }
    }
}
