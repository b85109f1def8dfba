namespace App.Session
{
    /// <summary>
    /// The single-owner lock between flash, regeneration and reading the engine: only one of them may
    /// hold the vehicle at a time. Flash opens a read session (TryOpenRead), may then open writing
    /// (SetWriteOpen) and releases both with EndSession. Regeneration and a pump RAM that holds another
    /// file (TenDangGiu) keep flash out.
    /// </summary>
    internal static class SessionGate2
    {
        private static readonly object Khoa = new object();
        private static volatile bool _mo, _ghi, _taiSinh, _taiSinhGap;
        private static volatile string _tenDangGiu = Resources.UiText.Empty2();

        /// <summary>A flash session is open (it owns the vehicle).</summary>
        internal static bool FlashDangMo => _mo;
        /// <summary>The open flash session is writing to the ECU.</summary>
        internal static bool FlashDangGhi => _ghi;
        /// <summary>A regeneration session owns the vehicle.</summary>
        internal static bool RegenerationSession { get => _taiSinh; set { lock (Khoa) _taiSinh = value; } }
        /// <summary>A regeneration is at a step that must not be interrupted.</summary>
        internal static bool RegenerationCritical { get => _taiSinhGap; set { lock (Khoa) _taiSinhGap = value; } }
        /// <summary>Name of the file another holder keeps open; empty when none.</summary>
        internal static string TenDangGiu { get => _tenDangGiu; set { lock (Khoa) _tenDangGiu = value ?? Resources.UiText.Empty2(); } }

        /// <summary>True when nobody owns the vehicle; otherwise the reason names the owner.</summary>
        internal static bool CheckIdle(out string lyDo)
        {
            lock (Khoa)
            {
                lyDo = NguoiGiu();
                return lyDo.Length == 0;
            }
        }

        /// <summary>Opens the flash read session. Refused, with the owner as reason, while anyone holds the vehicle.</summary>
        internal static bool TryOpenRead(out string? lyDo)
        {
            lock (Khoa)
            {
                lyDo = NguoiGiu();
                if (lyDo.Length > 0) return false;
                _mo = true;
                return true;
            }
        }

        /// <summary>Writing may be opened only inside an open flash session; closing it is always allowed.
        /// Returns whether the gate now holds the requested state.</summary>
        internal static bool SetWriteOpen(bool dangGhi)
        {
            lock (Khoa)
            {
                if (dangGhi && !_mo) return false;
                _ghi = dangGhi;
                return true;
            }
        }

        /// <summary>Releases the flash session and its writing.</summary>
        internal static void EndSession()
        {
            lock (Khoa) { _ghi = false; _mo = false; }
        }

        private static string NguoiGiu()
        {
            if (_taiSinhGap || _taiSinh) return nameof(RegenerationSession);
            if (_ghi) return nameof(FlashDangGhi);
            if (_mo) return nameof(FlashDangMo);
            return _tenDangGiu;
        }
    }
}
