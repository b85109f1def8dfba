using System.Globalization;

namespace App.Session;

/// <summary>
/// One RP1210 driver as its &lt;API&gt;.ini describes it: [VendorInformation], its
/// [DeviceInformationN] devices and [ProtocolInformationN] protocols.
/// </summary>
internal sealed class ConnectionSettings
{
    public string Api = string.Empty;
    public string Name = string.Empty;
    /// <summary>Microseconds per timestamp tick (TimeStampWeight; 1000 when the ini gives none).</summary>
    public int TimestampWeightUs = 1000;
    public List<DeviceInfo> Devices = new List<DeviceInfo>();
    public List<ProtocolInfo> Protocols = new List<ProtocolInfo>();

    /// <summary>True when the driver lists the protocol (its ProtocolString, any case).</summary>
    public bool ListsProtocol(string protocol)
    {
        return Protocols.Exists(p => string.Equals(p.Str, protocol, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The driver's own ProtocolString of a protocol family ("J1939", "ISO15765"), as its ini
    /// lists it; the family name itself when the ini lists none.</summary>
    public string ProtocolString(string family)
    {
        return Protocols.Find(p => p.Str.StartsWith(family, StringComparison.OrdinalIgnoreCase))?.Str ?? family;
    }

    public static ConnectionSettings Load(string api, string iniPath)
    {
        var ini = ReadIni(iniPath);
        var c = new ConnectionSettings { Api = api, Name = api };
        if (ini.TryGetValue("VendorInformation", out var vendor))
        {
            if (vendor.TryGetValue("Name", out string name) && name.Length > 0) c.Name = name;
            if (vendor.TryGetValue("TimeStampWeight", out string w) && int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out int us) && us > 0) c.TimestampWeightUs = us;
        }
        foreach (var section in ini)
        {
            var s = section.Value;
            if (section.Key.StartsWith("DeviceInformation", StringComparison.OrdinalIgnoreCase) && s.TryGetValue("DeviceID", out string id) && int.TryParse(id, out int n))
                c.Devices.Add(new DeviceInfo { Id = n, Name = Get(s, "DeviceName"), Description = Get(s, "DeviceDescription"), J1939Channels = int.TryParse(Get(s, "MultiJ1939Channels"), out int ch) ? ch : 1 });
            else if (section.Key.StartsWith("ProtocolInformation", StringComparison.OrdinalIgnoreCase) && s.TryGetValue("ProtocolString", out string str))
                c.Protocols.Add(new ProtocolInfo { Str = str, Description = Get(s, "ProtocolDescription") });
        }
        return c;
    }

    private static string Get(Dictionary<string, string> section, string key)
    {
        return section.TryGetValue(key, out string v) ? v : string.Empty;
    }

    /// <summary>Sections and keys of an ini file, both matched in any case; ';' starts a comment line.</summary>
    internal static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
    {
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> current = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            if (line[0] == '[' && line.EndsWith("]"))
            {
                string name = line.Substring(1, line.Length - 2).Trim();
                if (!ini.TryGetValue(name, out current)) ini[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            int eq = line.IndexOf('=');
            if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return ini;
    }
}

/// <summary>One [DeviceInformationN] section of a driver's ini.</summary>
internal sealed class DeviceInfo
{
    public int Id;
    public string Name = string.Empty;
    public string Description = string.Empty;
    public int J1939Channels = 1;
}

/// <summary>One [ProtocolInformationN] section of a driver's ini.</summary>
internal sealed class ProtocolInfo
{
    public string Str = string.Empty;
    public string Description = string.Empty;
}
