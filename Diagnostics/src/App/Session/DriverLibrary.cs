using System.Runtime.InteropServices;
using System.Text;

namespace App.Session;

/// <summary>
/// One RP1210 driver DLL, loaded by its API name (as listed in RP121032.ini) with LoadLibrary,
/// and its RP1210_* exports bound with GetProcAddress. An export the DLL lacks leaves its
/// delegate null and its name in Missing. Dispose frees the library.
/// </summary>
internal sealed class DriverLibrary : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
    public delegate short ClientConnectFn(IntPtr hwnd, short deviceId, string protocol, int txBufferSize, int rxBufferSize, short appPacketizing);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate short ClientDisconnectFn(short clientId);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate short SendMessageFn(short clientId, byte[] message, short size, short notifyStatusOnTx, short blockOnSend);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate short ReadMessageFn(short clientId, byte[] buffer, short size, short blockOnRead);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate short SendCommandFn(short command, short clientId, byte[] data, short size);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void ReadVersionFn(byte[] dllMajor, byte[] dllMinor, byte[] apiMajor, byte[] apiMinor);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate short GetErrorMsgFn(short errorCode, byte[] description);

    [DllImport("kernel32", EntryPoint = "LoadLibraryA", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr LoadLibrary(string fileName);
    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string procName);
    [DllImport("kernel32")]
    private static extern bool FreeLibrary(IntPtr module);

    public readonly ClientConnectFn ClientConnect;
    public readonly ClientDisconnectFn ClientDisconnect;
    public readonly SendMessageFn SendMessage;
    public readonly ReadMessageFn ReadMessage;
    public readonly SendCommandFn SendCommand;
    public readonly ReadVersionFn ReadVersion;
    public readonly GetErrorMsgFn GetErrorMsg;
    public readonly List<string> Missing = new List<string>();
    private IntPtr _module;

    public DriverLibrary(string api)
    {
        _module = LoadLibrary(api + ".dll");
        if (_module == IntPtr.Zero) throw new DllNotFoundException(api + ".dll");
        ClientConnect = Bind<ClientConnectFn>("RP1210_ClientConnect");
        ClientDisconnect = Bind<ClientDisconnectFn>("RP1210_ClientDisconnect");
        SendMessage = Bind<SendMessageFn>("RP1210_SendMessage");
        ReadMessage = Bind<ReadMessageFn>("RP1210_ReadMessage");
        SendCommand = Bind<SendCommandFn>("RP1210_SendCommand");
        ReadVersion = Bind<ReadVersionFn>("RP1210_ReadVersion");
        GetErrorMsg = Bind<GetErrorMsgFn>("RP1210_GetErrorMsg");
    }

    private T Bind<T>(string name) where T : class
    {
        IntPtr p = GetProcAddress(_module, name);
        if (p == IntPtr.Zero) { Missing.Add(name); return null; }
        return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
    }

    /// <summary>
    /// Client ids are 0–127; RP1210 error codes are 128 and up, and a read returns the negated
    /// code, so anything outside 0–127 is an error.
    /// </summary>
    public static bool IsOutOfRange(short value)
    {
        return value < 0 || value > 127;
    }

    /// <summary>The driver's text for an error code (a read's negated code is accepted too).</summary>
    public string GetErrorText(short code)
    {
        short c = code < 0 ? (short)-code : code;
        if (GetErrorMsg == null) return c.ToString();
        var text = new byte[256];
        return GetErrorMsg(c, text) == 0 ? BytesToString(text) : c.ToString();
    }

    /// <summary>An ANSI C string from a driver buffer: up to the first NUL, trimmed.</summary>
    public static string BytesToString(byte[] bytes)
    {
        if (bytes == null) return string.Empty;
        int n = Array.IndexOf(bytes, (byte)0);
        return Encoding.ASCII.GetString(bytes, 0, n < 0 ? bytes.Length : n).Trim();
    }

    /// <summary>
    /// Reads RP121032.ini in the Windows folder (the empty path, i.e. the working directory, under
    /// Mono) and each listed API's own ini. iniPath is the master file's path; apiList the raw
    /// list it holds. An API whose ini is missing or unreadable is left out.
    /// </summary>
    public static List<ConnectionSettings> LoadDriverConfigs(out string iniPath, out string apiList)
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        iniPath = Path.Combine(folder, "RP121032.ini");
        apiList = string.Empty;
        var result = new List<ConnectionSettings>();
        if (!File.Exists(iniPath)) return result;
        string list;
        if (!ConnectionSettings.ReadIni(iniPath).TryGetValue("RP1210Support", out var support) || !support.TryGetValue("APIImplementations", out list)) return result;
        apiList = list;
        foreach (string raw in list.Split(','))
        {
            string api = raw.Trim();
            if (api.Length == 0) continue;
            try { result.Add(ConnectionSettings.Load(api, Path.Combine(folder, api + ".ini"))); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return result;
    }

    public void Dispose()
    {
        if (_module == IntPtr.Zero) return;
        FreeLibrary(_module);
        _module = IntPtr.Zero;
    }
}
