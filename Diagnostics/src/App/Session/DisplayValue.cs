/*
 * Holds one value ready for display; the three factories set Kind to So, Chu or Khong and fill
 * only the fields that kind uses, leaving the rest at their defaults.
 */
namespace App.Session
{
    /// <summary>
    /// Dạng giá trị hiển thị (không / số / chữ).
    /// </summary>
    internal struct DisplayValue
    {
        public ValueKind Kind;
        public double Number;
        public string Text;
        public bool HasUnit;     // thêm đơn vị
        public bool Mono;
        public bool CanhBao;
        public static DisplayValue FromNumber(double number)
        {
            return new DisplayValue()
            {
                Kind = ValueKind.So,
                Number = number
            };
        }

        /// <summary>
        /// Only this factory sets Mono, and always to true; none of the three factories sets
        /// CanhBao.
        /// </summary>
        public static DisplayValue FromText(string text, bool hasUnit)
        {
            return new DisplayValue()
            {
                Kind = ValueKind.Chu,
                Text = text,
                HasUnit = hasUnit,
                Mono = true
            };
        }

        public static DisplayValue FromPlain(string text)
        {
            return new DisplayValue()
            {
                Kind = ValueKind.Khong,
                Text = text
            };
        }
    }
}
