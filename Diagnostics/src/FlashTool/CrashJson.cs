using System.Text.Json;

namespace FlashTool
{
    /// <summary>JSON helpers of the crash reporter: write a report, read the server's bounded answer.</summary>
    internal static class CrashJson
    {
        internal static string Serialize(Dictionary<string, object?> report) => JsonSerializer.Serialize(report);

        /// <summary>Parses a JSON object of at most maxLength characters and maxDepth levels into plain
        /// values (string, bool, double, null, nested dictionaries and lists); null when it is not one.</summary>
        internal static Dictionary<string, object?>? Parse(string json, int maxLength, int maxDepth)
        {
            if (json == null || json.Length > maxLength) return null;
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = maxDepth });
                return doc.RootElement.ValueKind == JsonValueKind.Object ? (Dictionary<string, object?>)Gia(doc.RootElement) : null;
            }
            catch (JsonException) { return null; }
        }

        private static object? Gia(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object: var d = new Dictionary<string, object?>(); foreach (var p in e.EnumerateObject()) d[p.Name] = Gia(p.Value); return d;
                case JsonValueKind.Array: return e.EnumerateArray().Select(Gia).ToList();
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }

    /// <summary>The machine header the crash reporter sends with an upload: this machine's name.</summary>
    internal static class MachineHeader
    {
        internal static string Value() => MelviRo.Lic.MiroviaGui.GetMachineName();
    }
}
