using System.Reflection;

namespace App.Session
{
    /// <summary>The program's version text and build time, read from its own assembly.</summary>
    internal static class PhienBanApp
    {
        internal static string VersionText => FormatVersion(typeof(PhienBanApp).Assembly.GetName().Version);

        /// <summary>Build time: the last write of the program's assembly file, or MinValue when unknown.</summary>
        internal static DateTime LucDung
        {
            get
            {
                try { string f = typeof(PhienBanApp).Assembly.Location; return f.Length > 0 && File.Exists(f) ? File.GetLastWriteTime(f) : DateTime.MinValue; }
                catch { return DateTime.MinValue; }
            }
        }

        /// <summary>Major.minor.build; the revision is added only when it is set.</summary>
        internal static string FormatVersion(Version v) => v == null ? Resources.UiText.Empty2() : v.ToString(v.Revision > 0 ? 4 : 3);
    }
}
