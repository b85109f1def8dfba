/*
 * Parses command-line arguments into a case-insensitive key/value table once, in the constructor,
 * then answers lookups by key with caller-supplied defaults for absent, zero-length or non-numeric
 * values.
 */
namespace FlashTool
{
    /// <summary>
    /// Tham số dòng lệnh dạng <c>/flag</c>, <c>-flag</c> và <c>/key:value</c>.
    /// </summary>
    internal class CommandLineArgs
    {
        /// <summary>
        /// Bảng key→value, so sánh key không phân biệt chữ hoa/thường.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _d = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public CommandLineArgs(string[] args)
        {
            foreach (string arg in args)
            {
                string item = arg.Trim();
                if (item.Length == 0)
                {
                    continue;
                }
                // Only one leading '/' or '-' is removed, so "//x" gives the key "/x", and an
                // argument that is just "/" becomes zero length and is dropped.
                if (item[0] == '/' || item[0] == '-')
                {
                    item = item.Substring(1);
                }
                int colon = item.IndexOf(':');
                // Splits at the first colon only, so "/path:C:\tmp" gives key "path" and value
                // "C:\tmp". A colon at position 0 keeps the whole text as a flag key, and a
                // repeated key overwrites the earlier value.
                if (colon > 0)
                {
                    _d[item.Substring(0, colon)] = item.Substring(colon + 1);
                }
                else if (item.Length > 0)
                {
                    _d[item] = Resources.UiText.Empty2();
                }
            }
        }

        public bool HasArgument(string key)
        {
            return _d.ContainsKey(key);
        }

        public string GetString(string key, string defaultValue)
        {
            string value;
            if (_d.TryGetValue(key, out value) && value.Length > 0)
            {
                return value;
            }
            return defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            // Passing null as the default separates a missing or zero-length value from a present
            // one. A value that int.TryParse rejects, such as "abc", also yields defaultValue.
            string value = GetString(key, (string)null);
            if (value == null)
            {
                return defaultValue;
            }
            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }
            return defaultValue;
        }
    }
}
