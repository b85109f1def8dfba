namespace MelviRo
{
    /// <summary>
    /// Numbered texts of the flash engine. Like Resources.UiText, the texts are hidden: each number
    /// returns its own key ("Tr" and the number); those used as format strings carry the placeholders
    /// their callers fill.
    /// </summary>
    internal static class Localization
    {
        internal static string Tr(int id)
        {
            switch (id)
            {
                case 82: return "Tr82 {0} {1} {2} {3}";
                case 5206: return "Tr5206 {0} {1}";
                default: return "Tr" + id;
            }
        }
    }
}
