using System;
using System.IO;

namespace MelviRo.Lic
{
    /// <summary>The Home screen's part of the upload queue: its state, and putting refused archives back.</summary>
    public static partial class MiroviaGui
    {
        /// <summary>A pass is sending archives now.</summary>
        public static volatile bool DangGui;

        /// <summary>Moves archives the server refused (with their sidecars) back to the pending folder, so a
        /// new licence session sends them again. Errors leave a file where it is.</summary>
        public static void RequeueFailed()
        {
            try
            {
                if (!Directory.Exists(ThuMucHong)) { return; }
                foreach (string f in Directory.GetFiles(ThuMucHong))
                {
                    try
                    {
                        string dich = Path.Combine(PendingDirectory, Path.GetFileName(f));
                        if (!File.Exists(dich)) { File.Move(f, dich); }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }
}
