// Stand-in for the outside library `pro_tuning.rp1210`: the RP1210 driver wrapper (RP121032), which
// loads the vendor driver named in the standard RP1210 ini files and calls its exported functions,
// and the ini reader (LoadDeviceParameters). Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace pro_tuning.rp1210
{
    /// <summary>RP1210 return codes (RP1210C section 21); 0 is success, 128 and up are errors.</summary>
    public enum RP1210_Returns : short
    {
        NO_ERRORS = 0,
        ERR_DLL_NOT_INITIALIZED = 128,
        ERR_INVALID_CLIENT_ID = 129,
        ERR_CLIENT_ALREADY_CONNECTED = 130,
        ERR_INVALID_DEVICE = 134,
        ERR_INVALID_PROTOCOL = 136,
        ERR_TX_QUEUE_FULL = 137,
        ERR_MESSAGE_TOO_LONG = 141,
        ERR_HARDWARE_NOT_RESPONDING = 142,
        ERR_COMMAND_NOT_SUPPORTED = 143,
        ERR_INVALID_COMMAND = 144,
        ERR_ADDRESS_CLAIM_FAILED = 146,
        ERR_CLIENT_DISCONNECTED = 148,
        ERR_MESSAGE_NOT_SENT = 159,
    }

    /// <summary>RP1210_SendCommand numbers (RP1210C section 20).</summary>
    public enum RP1210_Commands : short
    {
        Reset_Device = 0,
        Set_All_Filters_States_to_Pass = 3,
        Echo_Transmitted_Messages = 11,
        Protect_J1939_Address = 14,
        Set_Message_Filtering_For_ISO15765 = 29,
    }

    public sealed class ProtocolInfo
    {
        public string ProtocolString { get; set; }
        public string ProtocolDescription { get; set; }
        public string ProtocolSpeed { get; set; }
    }

    public sealed class DeviceInfo
    {
        public short DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceDescription { get; set; }
        public List<ProtocolInfo> SupportedProtocols { get; } = new List<ProtocolInfo>();
    }

    public sealed class RP1210BDriverInfo
    {
        public string VendorName { get; set; }
        public string DriverVersion { get; set; }
        public List<DeviceInfo> RP1210Devices { get; } = new List<DeviceInfo>();
    }

    /// <summary>RP1210 driver wrapper: one client connection to one device of one vendor driver.</summary>
    public class RP121032 : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate short ConnectFn(IntPtr hwnd, short device, StringBuilder protocol, int tx, int rx, short packetizing);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate short DisconnectFn(short client);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate short SendFn(short client, byte[] data, short size, short notify, short blocking);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate short ReadFn(short client, byte[] buffer, short size, short blocking);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate short CommandFn(short command, short client, byte[] data, short size);

        readonly IntPtr library;
        readonly ConnectFn connect;
        readonly DisconnectFn disconnect;
        readonly SendFn send;
        readonly ReadFn read;
        readonly CommandFn command;
        bool connected;

        public short nClientID { get; private set; } = -1;
        public short MaxBufferSize { get; set; } = 4096;

        /// <summary>Loads the driver named by its API name (as listed in RP121032.ini), from the path
        /// given, the folder WINDIR names, the Windows folder or the program folder.</summary>
        public RP121032(string NameOfRP1210DLL)
        {
            library = Native.Load(NameOfRP1210DLL);
            connect = Native.Get<ConnectFn>(library, "RP1210_ClientConnect");
            disconnect = Native.Get<DisconnectFn>(library, "RP1210_ClientDisconnect");
            send = Native.Get<SendFn>(library, "RP1210_SendMessage");
            read = Native.Get<ReadFn>(library, "RP1210_ReadMessage");
            command = Native.Get<CommandFn>(library, "RP1210_SendCommand");
        }

        public void RP1210_ClientConnect(short nDeviceId, StringBuilder fpchProtocol, int lSendBuffer, int lReceiveBuffer, short nIsAppPacketizingIncomingMsgs)
        {
            short result = connect(IntPtr.Zero, nDeviceId, fpchProtocol, lSendBuffer, lReceiveBuffer, nIsAppPacketizingIncomingMsgs);
            // Client ids run 0..127; anything above is an RP1210 error code.
            if (result < 0 || result > 127) throw new Exception("RP1210_ClientConnect failed: " + (RP1210_Returns)result);
            nClientID = result;
            connected = true;
        }

        public RP1210_Returns RP1210_ClientDisconnect()
        {
            if (!connected) return RP1210_Returns.ERR_INVALID_CLIENT_ID;
            connected = false;
            return (RP1210_Returns)disconnect(nClientID);
        }

        public RP1210_Returns RP1210_SendMessage(byte[] fpchClientMessage, short nMessageSize, short nNotifyStatusOnTx, short nBlockOnSend)
            => (RP1210_Returns)send(nClientID, fpchClientMessage, nMessageSize, nNotifyStatusOnTx, nBlockOnSend);

        /// <summary>Returns the message read (timestamp first), an empty array when none waits; throws on a driver error.</summary>
        public byte[] RP1210_ReadMessage(short nBlockOnRead) => RP1210_ReadMessage_Vin(nBlockOnRead, new byte[MaxBufferSize], MaxBufferSize);

        /// <summary>Reads into the caller's buffer of the given size and returns the bytes read.</summary>
        public byte[] RP1210_ReadMessage_Vin(short nBlockOnRead, byte[] buffer, short size)
        {
            short n = read(nClientID, buffer, size, nBlockOnRead);
            if (n < 0) throw new Exception("RP1210_ReadMessage failed: " + (RP1210_Returns)(-n));
            var data = new byte[n];
            Array.Copy(buffer, data, n);
            return data;
        }

        public void RP1210_SendCommand(RP1210_Commands nCommandNumber, byte[] fpchClientCommand, short nMessageSize)
        {
            short result = command((short)nCommandNumber, nClientID, fpchClientCommand ?? new byte[0], nMessageSize);
            if (result != 0) throw new Exception("RP1210_SendCommand " + nCommandNumber + " failed: " + (RP1210_Returns)result);
        }

        public void Dispose()
        {
            if (connected) RP1210_ClientDisconnect();
            Native.Free(library);
        }

        /// <summary>Reads an API's ini file ([VendorInformation], [DeviceInformationN], [ProtocolInformationN]).</summary>
        public static RP1210BDriverInfo LoadDeviceParameters(string iniPath)
        {
            var sections = ReadIni(iniPath);
            if (!sections.TryGetValue("VendorInformation", out var vendor))
                throw new InvalidDataException("missing [VendorInformation] in " + Path.GetFileName(iniPath));
            var info = new RP1210BDriverInfo { VendorName = Value(vendor, "Name"), DriverVersion = Value(vendor, "Version") };
            var devices = new Dictionary<short, DeviceInfo>();
            foreach (var id in List(vendor, "Devices"))
            {
                if (!sections.TryGetValue("DeviceInformation" + id, out var d)) continue;
                var device = new DeviceInfo { DeviceId = short.Parse(Value(d, "DeviceID") ?? id), DeviceName = Value(d, "DeviceName"), DeviceDescription = Value(d, "DeviceDescription") };
                devices[device.DeviceId] = device;
                info.RP1210Devices.Add(device);
            }
            foreach (var id in List(vendor, "Protocols"))
            {
                if (!sections.TryGetValue("ProtocolInformation" + id, out var p)) continue;
                var protocol = new ProtocolInfo { ProtocolString = Value(p, "ProtocolString"), ProtocolDescription = Value(p, "ProtocolDescription"), ProtocolSpeed = Value(p, "ProtocolSpeed") };
                foreach (var dev in List(p, "Devices"))
                    if (short.TryParse(dev, out var n) && devices.TryGetValue(n, out var device)) device.SupportedProtocols.Add(protocol);
            }
            return info;
        }

        static string Value(Dictionary<string, string> section, string key) => section.TryGetValue(key, out var v) ? v : null;
        static IEnumerable<string> List(Dictionary<string, string> section, string key)
            => (Value(section, key) ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                    sections[line.Substring(1, line.Length - 2).Trim()] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (current != null && line.IndexOf('=') > 0)
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return sections;
        }
    }

    /// <summary>Loads a driver library: LoadLibrary on Windows, dlopen elsewhere.</summary>
    static class Native
    {
        static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32", EntryPoint = "FreeLibrary")] static extern bool FreeLibrary(IntPtr module);
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")] static extern int dlclose(IntPtr handle);

        internal static IntPtr Load(string name)
        {
            var folders = new[] { "", Environment.GetEnvironmentVariable("WINDIR"), Environment.GetFolderPath(Environment.SpecialFolder.Windows), AppDomain.CurrentDomain.BaseDirectory };
            var files = Windows ? new[] { name, name + ".dll" } : new[] { name, name + ".so", "lib" + name + ".so", name + ".dll" };
            foreach (var folder in folders)
            {
                if (folder == null) continue;
                foreach (var file in files)
                {
                    string path = folder.Length == 0 ? file : Path.Combine(folder, file);
                    if (folder.Length > 0 && !File.Exists(path)) continue;
                    IntPtr handle = Windows ? LoadLibrary(path) : dlopen(path, 2 /* RTLD_NOW */);
                    if (handle != IntPtr.Zero) return handle;
                }
            }
            throw new DllNotFoundException("RP1210 driver not found: " + name);
        }

        internal static T Get<T>(IntPtr library, string name) where T : class
        {
            IntPtr f = Windows ? GetProcAddress(library, name) : dlsym(library, name);
            if (f == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(f, typeof(T));
        }

        internal static void Free(IntPtr library) { if (Windows) FreeLibrary(library); else dlclose(library); }
    }
}
