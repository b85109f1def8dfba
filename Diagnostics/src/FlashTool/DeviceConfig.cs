/*
 * Holds one device's connection settings, converts wrapping 32-bit tick counts into a continuous
 * millisecond time, and carries the fields of one decoded frame.
 */
using App.Session;

namespace FlashTool;

internal class DeviceConfig {
        public ConnectionSettings Vendor;

        public DriverLibrary Api;

        public short ClientId;

        public int DeviceId;

        public string DeviceName = Resources.UiText.Empty2();

        public string ProtocolUsed = Resources.UiText.Empty2();

        public int SoKenhJ1939 = 1;
    }

    internal class TimestampUnwrapper {
        /// <summary>
        /// -1 means no earlier sample, so the first call never counts a wrap.
        /// </summary>
        private long _truoc = -1L;

        private long _vong;

        public long SoLanTran => _vong;

        public double UnwrapTimestamp(uint rawTicks, int tickMicroseconds) {
            long ticks = (long)rawTicks;
            // A wrap counts only when the count drops by more than half the 32-bit range, e.g.
            // 4294967000 then 100; smaller backward steps are not counted.
            if (_truoc >= 0 && ticks < _truoc && (_truoc - ticks) > 2147483648L) _vong++;
            _truoc = ticks;
            // Adds 2^32 ticks per wrap, then scales to milliseconds: with 1000 µs ticks, 100 ticks
            // after one wrap gives 4294967396 ms.
            return (ticks + _vong * 4294967296.0) * (tickMicroseconds / 1000.0);
        }
    }

    internal class FrameRecord {
        public double ThoiDiemMs;

        public string GiaoThuc = Resources.UiText.Empty2();

        public string Id = Resources.UiText.Empty2();

        /// <summary>
        /// -1 marks a value not set, as for both addresses below.
        /// </summary>
        public int ParameterGroupNumber = -1;

        public int SourceAddress = -1;

        public int DestinationAddress = -1;

        public string UuTien = Resources.UiText.Empty2();

        public int Kenh = 1;

        public string Byte7 = Resources.UiText.Empty2();

        public string Nguon = Resources.UiText.Empty2();

        public string Dich = Resources.UiText.Empty2();

        public int SoByte;

        public string DuLieuHex = Resources.UiText.Empty2();

        public int Off;

        public int Len;

        public bool IsValid;
    }
