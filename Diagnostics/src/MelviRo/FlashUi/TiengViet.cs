using System.Text;

namespace MelviRo.FlashUi;

public static class TiengViet
{
    /// <summary>
    /// Chữ hiển thị ở dạng dựng sẵn (NFC): dấu tách rời được ghép vào chữ cái, để ô chọn vẽ và đo
    /// đúng một ký tự cho mỗi chữ có dấu. Null trả về chuỗi rỗng.
    /// </summary>
    public static string là(string text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : text.Normalize(NormalizationForm.FormC);
    }
}
