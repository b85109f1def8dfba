namespace FlashTool;

/// <summary>Picks the Vietnamese or the English text of a pair; English while Bilingual is set.</summary>
internal static class Localization
{
    public static bool Bilingual { get; set; }

    public static string Translate(string vi, string en) => Bilingual ? en : vi;
}
