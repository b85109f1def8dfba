using System.Diagnostics;
using System.Globalization;
using System.Text;
using App.Session;

namespace FlashTool;

/// <summary>Sends one payload to a module address on a channel; false when it was not sent.</summary>
internal delegate bool TextSink(byte address, int channel, byte[] payload);

/// <summary>
/// RP1210 adapter helpers: J1939 requests and frames in the RP1210 message formats, received frame
/// parsing, the adapter choice saved between runs, and the device list built from the drivers.
/// </summary>
internal static class AdapterTools
{
    /// <summary>Sends a request for one PGN to a destination (255 = all).</summary>
    public delegate bool FrameSender(uint pgn, byte destination);

    /// <summary>Periodic PGN requests (PgnRequestScheduler) run while this is set.</summary>
    public static bool HoiPgnDinhKy = true;

    /// <summary>The tool's address on the primary client: off-board diagnostic tool #1.</summary>
    public const byte ToolAddress = 249;

    /// <summary>Where the adapter choice and the last adapter used are kept (key=value lines).</summary>
    internal static string SelectionFile = Path.Combine(AppContext.BaseDirectory, "adapter.ini");

    public static void Log(string line)
    {
        Trace.WriteLine(line);
    }

    // ─── Sending (RP1210 J1939 send format: PGN LSB first, how/priority, SA, DA, data) ───

    public static bool SendFrameData(DriverLibrary api, short clientId, int pgn, byte destination, byte source, byte[] data)
    {
        if (api == null || api.SendMessage == null || clientId < 0) return false;
        var msg = new byte[6 + (data == null ? 0 : data.Length)];
        msg[0] = (byte)pgn; msg[1] = (byte)(pgn >> 8); msg[2] = (byte)(pgn >> 16);
        // Priority 6; bit 7 asks for BAM rather than RTS/CTS when a long message goes to all.
        msg[3] = (byte)(6 | (destination == 255 ? 0x80 : 0));
        msg[4] = source; msg[5] = destination;
        if (data != null) Buffer.BlockCopy(data, 0, msg, 6, data.Length);
        return !DriverLibrary.IsOutOfRange(api.SendMessage(clientId, msg, (short)msg.Length, 0, 0));
    }

    /// <summary>A request (PGN 59904) for one PGN, from the given source address.</summary>
    public static bool SendPgnRequestFrom(DriverLibrary api, short clientId, uint pgn, byte destination, byte source, string label)
    {
        bool ok = SendFrameData(api, clientId, 59904, destination, source, new[] { (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) });
        if (!ok) Log(label + " PGN " + pgn.ToString(CultureInfo.InvariantCulture) + " -> " + destination.ToString("X2") + ": not sent");
        return ok;
    }

    public static bool SendPgnRequest(DriverLibrary api, short clientId, uint pgn, byte destination)
    {
        return SendPgnRequestFrom(api, clientId, pgn, destination, ToolAddress, string.Empty);
    }

    /// <summary>
    /// A J1587 parameter request on a J1708 client (RP1210 J1708 send format: priority, then the
    /// message): MID 172 asks with PID 0, or PID 256 for page-2 parameters.
    /// </summary>
    public static bool SendDiagnosticRequest(DriverLibrary api, short clientId, int pid, string label)
    {
        if (api == null || api.SendMessage == null || clientId < 0) return false;
        byte[] msg = { 8, 172, (byte)(pid < 256 ? 0 : 128), (byte)(pid & 0xFF) };
        bool ok = !DriverLibrary.IsOutOfRange(api.SendMessage(clientId, msg, (short)msg.Length, 0, 0));
        if (!ok) Log(label + " PID " + pid.ToString(CultureInfo.InvariantCulture) + ": not sent");
        return ok;
    }

    /// <summary>
    /// Asks every node for its address claim (from the null address 254), listens briefly, and
    /// returns the first tool address (249–253) that no node claimed.
    /// </summary>
    public static byte FindFreeAddress(DriverLibrary api, short clientId, string label)
    {
        var taken = new HashSet<int>();
        if (SendPgnRequestFrom(api, clientId, 60928, 255, 254, label) && api.ReadMessage != null)
        {
            var buf = new byte[2048];
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 300)
            {
                short n = api.ReadMessage(clientId, buf, (short)buf.Length, 0);
                if (n <= 0) { Thread.Sleep(10); continue; }
                FrameRecord f = ParseFrameWithClock(buf, n, true, false, 1000, new TimestampUnwrapper());
                if (f.IsValid && f.ParameterGroupNumber == 60928) taken.Add(f.SourceAddress);
            }
        }
        for (int a = ToolAddress; a <= 253; a++)
            if (!taken.Contains(a)) { Log(label + " address " + a.ToString("X2")); return (byte)a; }
        return ToolAddress;
    }

    /// <summary>
    /// Claims the address (PGN 60928 with the tool's NAME: arbitrary-address capable, function
    /// 129 off-board diagnostic tool) and asks every node to announce its own claim.
    /// </summary>
    public static void SendAddressClaimRequests(DriverLibrary api, short clientId, byte source, string label)
    {
        ulong name = (1UL << 63) | (129UL << 40) | source;
        var claim = new byte[8];
        for (int i = 0; i < 8; i++) claim[i] = (byte)(name >> (8 * i));
        if (!SendFrameData(api, clientId, 60928, 255, source, claim)) Log(label + " address claim: not sent");
        SendPgnRequestFrom(api, clientId, 60928, 255, source, label);
    }

    // ─── Receiving (RP1210 read formats, no echo byte) ───

    /// <summary>
    /// Parses one received message. J1939: timestamp (4 bytes, MSB first), PGN (3, LSB first),
    /// how/priority, SA, DA, data. J1708: timestamp, then MID and data. Off/Len give the data
    /// (for J1708 starting at the MID). A message too short for its header is not valid.
    /// </summary>
    public static FrameRecord ParseFrameWithClock(byte[] buffer, short length, bool j1939, bool j1708, int tickMicroseconds, TimestampUnwrapper clock)
    {
        var f = new FrameRecord();
        int len = Math.Min(length, buffer.Length);
        if (len < 4 || (!j1939 && !j1708)) return f;
        uint ticks = (uint)(buffer[0] << 24 | buffer[1] << 16 | buffer[2] << 8 | buffer[3]);
        f.ThoiDiemMs = clock != null ? clock.UnwrapTimestamp(ticks, tickMicroseconds) : ticks * (tickMicroseconds / 1000.0);
        if (j1939)
        {
            if (len < 10) return f;
            f.GiaoThuc = "J1939";
            f.ParameterGroupNumber = (buffer[4] | buffer[5] << 8 | buffer[6] << 16) & 0x3FFFF;
            int priority = buffer[7] & 7;
            f.UuTien = priority.ToString(CultureInfo.InvariantCulture);
            f.Byte7 = buffer[7].ToString("X2");
            f.SourceAddress = buffer[8];
            f.DestinationAddress = buffer[9];
            f.Nguon = buffer[8].ToString("X2");
            f.Dich = buffer[9].ToString("X2");
            int pgn = f.ParameterGroupNumber;
            // A PDU1 PGN (PF below 240) carries the destination in the identifier's PS byte.
            int idPgn = ((pgn >> 8) & 0xFF) < 240 ? (pgn & 0x3FF00) | f.DestinationAddress : pgn;
            f.Id = ((priority << 26) | (idPgn << 8) | f.SourceAddress).ToString("X8");
            f.Off = 10;
        }
        else
        {
            if (len < 5) return f;
            f.GiaoThuc = "J1708";
            f.Nguon = buffer[4].ToString("X2");
            f.Off = 4;
        }
        f.Len = len - f.Off;
        f.SoByte = f.Len;
        f.DuLieuHex = ToHexString(buffer, f.Off, f.Len);
        f.IsValid = true;
        return f;
    }

    /// <summary>
    /// Reads an acknowledgement (PGN 59392): control byte (0 ACK, 1 NACK, 2 access denied, 3
    /// cannot respond) and the acknowledged PGN in bytes 5–7.
    /// </summary>
    public static bool TryParseFrameHeader(byte[] data, int offset, int length, out int control, out int pgn)
    {
        control = -1; pgn = -1;
        if (data == null || length < 8 || offset < 0 || offset + 8 > data.Length) return false;
        control = data[offset];
        pgn = data[offset + 5] | data[offset + 6] << 8 | data[offset + 7] << 16;
        return true;
    }

    public static string ToHexString(byte[] data, int offset, int length)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < length && offset + i < data.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(data[offset + i].ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>A DM13 two-bit broadcast state: 00 stop, 01 start, 10 reserved, 11 no change.</summary>
    public static string DescribeTransmitState(int state)
    {
        switch (state & 3)
        {
            case 0: return "00 stop";
            case 1: return "01 start";
            case 2: return "10 reserved";
            default: return "11 no change";
        }
    }

    // ─── Drivers and the adapter choice ───

    /// <summary>A simulator driver, by the same test as DriverChoice.IsSimulation.</summary>
    public static bool IsFlaggedDriver(ConnectionSettings driver)
    {
        return driver != null && (string.Equals(driver.Api, Resources.UiText.bS(), StringComparison.OrdinalIgnoreCase)
            || driver.Name.IndexOf(Resources.UiText.bs(), StringComparison.OrdinalIgnoreCase) >= 0
            || driver.Name.IndexOf(Resources.UiText.bT(), StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>A driver whose devices are channels of one multi-channel adapter (MultiJ1939Channels above 1).</summary>
    public static bool IsVendorDriver(ConnectionSettings driver)
    {
        return driver != null && driver.Devices.Exists(d => d.J1939Channels > 1);
    }

    public static string FormatChannelNumber(int number)
    {
        return Localization.Translate("Kênh " + number.ToString(CultureInfo.InvariantCulture), "Channel " + number.ToString(CultureInfo.InvariantCulture));
    }

    public static ConnectionSettings FindDriver(List<ConnectionSettings> drivers, string api)
    {
        return drivers == null || string.IsNullOrEmpty(api) ? null
            : drivers.Find(d => string.Equals(d.Api, api, StringComparison.OrdinalIgnoreCase))
              ?? drivers.Find(d => string.Equals(d.Name, api, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One row per device of every driver.</summary>
    public static List<DeviceRow> BuildDeviceList(List<ConnectionSettings> drivers)
    {
        var rows = new List<DeviceRow>();
        foreach (ConnectionSettings d in drivers ?? new List<ConnectionSettings>())
            foreach (DeviceInfo dev in d.Devices)
                rows.Add(new DeviceRow { Api = d.Api, TenDriver = d.Name, Dev = dev.Id, Description = dev.Description, Link = IsVendorDriver(d), IsSimulated = IsFlaggedDriver(d) });
        return rows;
    }

    /// <summary>The adapter's status text: the wording (Vietnamese, English) with the last adapter used.</summary>
    public static string BuildConnectionLabel(string vi, string en)
    {
        string text = Localization.Translate(vi, en);
        return TryReadLastAdapter(out string api, out int dev, out string label) ? text + " (" + (string.IsNullOrEmpty(label) ? api + " " + dev.ToString(CultureInfo.InvariantCulture) : label) + ")" : text;
    }

    public static bool SaveSelectedAdapter(string api, int dev)
    {
        return WriteSetting(new Dictionary<string, string> { { "Api", api ?? string.Empty }, { "Dev", dev.ToString(CultureInfo.InvariantCulture) } });
    }

    public static bool TryReadSelectedAdapter(out string api, out int dev)
    {
        var s = ReadSettings();
        api = s.TryGetValue("Api", out string a) ? a : null;
        dev = s.TryGetValue("Dev", out string d) && int.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;
        return !string.IsNullOrEmpty(api);
    }

    /// <summary>Kept by the session runner when it connects, read back by the status table.</summary>
    public static bool SaveLastAdapter(string api, int dev, string label)
    {
        return WriteSetting(new Dictionary<string, string> { { "LastApi", api ?? string.Empty }, { "LastDev", dev.ToString(CultureInfo.InvariantCulture) }, { "LastText", label ?? string.Empty } });
    }

    public static bool TryReadLastAdapter(out string api, out int dev, out string label)
    {
        var s = ReadSettings();
        api = s.TryGetValue("LastApi", out string a) ? a : null;
        label = s.TryGetValue("LastText", out string t) ? t : null;
        dev = s.TryGetValue("LastDev", out string d) && int.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : -1;
        return !string.IsNullOrEmpty(api);
    }

    private static Dictionary<string, string> ReadSettings()
    {
        var s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(SelectionFile)) return s;
            foreach (string line in File.ReadAllLines(SelectionFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) s[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return s;
    }

    private static bool WriteSetting(Dictionary<string, string> values)
    {
        var s = ReadSettings();
        foreach (var v in values) s[v.Key] = v.Value;
        try
        {
            File.WriteAllLines(SelectionFile, s.Select(v => v.Key + "=" + v.Value).ToArray());
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>One device of one driver, as the adapter menu lists it.</summary>
    public sealed class DeviceRow
    {
        public string Api;
        public string TenDriver;
        public int Dev;
        public string Description;
        public bool Link;
        public bool IsSimulated;

        public string Nhan
        {
            get
            {
                string device = Link ? FormatChannelNumber(Dev) : (string.IsNullOrEmpty(Description) ? Dev.ToString(CultureInfo.InvariantCulture) : Description);
                return TenDriver + " - " + device;
            }
        }
    }

    /// <summary>
    /// Counts the frames seen from each source address on each channel, so a module is asked on
    /// the channel it talks on.
    /// </summary>
    public sealed class ChannelTracker
    {
        private readonly Dictionary<int, Dictionary<int, long>> _seen = new Dictionary<int, Dictionary<int, long>>();

        public void Record(int channel, int sourceAddress)
        {
            if (!_seen.TryGetValue(sourceAddress, out var byChannel)) _seen[sourceAddress] = byChannel = new Dictionary<int, long>();
            byChannel.TryGetValue(channel, out long n);
            byChannel[channel] = n + 1;
        }

        /// <summary>The channel with the most frames from the address (the lower on a tie); 1 when unseen.</summary>
        public int GetDominantChannel(int sourceAddress)
        {
            int best = 1; long most = 0;
            if (_seen.TryGetValue(sourceAddress, out var byChannel))
                foreach (var c in byChannel.OrderBy(c => c.Key))
                    if (c.Value > most) { most = c.Value; best = c.Key; }
            return best;
        }

        /// <summary>Every channel the address was seen on, in order; empty when unseen.</summary>
        public List<int> GetChannelsForPgn(int sourceAddress)
        {
            return _seen.TryGetValue(sourceAddress, out var byChannel) ? byChannel.Keys.OrderBy(c => c).ToList() : new List<int>();
        }
    }
}

/// <summary>
/// The J1587 PID 254 (proprietary) messages seen in a session. They are decoded only while
/// Enabled is set.
/// </summary>
internal sealed class EntryLog
{
    public static bool Enabled;

    public readonly List<KeyValuePair<int, byte[]>> Entries = new List<KeyValuePair<int, byte[]>>();

    public void Record(int mid, int sourceAddress, byte[] data, int offset, int length)
    {
        if (!Enabled || data == null || length < 0) return;
        var copy = new byte[Math.Min(length, Math.Max(0, data.Length - offset))];
        Buffer.BlockCopy(data, offset, copy, 0, copy.Length);
        Entries.Add(new KeyValuePair<int, byte[]>(sourceAddress, copy));
    }
}
