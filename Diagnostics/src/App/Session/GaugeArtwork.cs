/*
 * Builds the drawing list for each gauge tile: BuildLabels picks entries by SystemKind, using the
 * private helpers Label and Title to create GaugeLabel objects and ArcPath and FormatNumber to
 * compose path strings from coordinates. Each call returns a new list, and kinds not named in the
 * switch get an empty one. GetIconName gives an icon name for three kinds instead and returns null
 * for all others.
 */
using System.Collections.Generic;

namespace App.Session
{
    /// <summary>
    /// Tín hiệu điều khiển trong ô: nhãn và nét vẽ cho từng hệ thống.
    /// </summary>
    internal static class GaugeArtwork
    {
        /// <summary>
        /// Path data in SVG path syntax: Vong is a circle of radius 15 around (32, 32), drawn as
        /// two half arcs between x 17 and x 47.
        /// </summary>
        private const string Vong = "M17 32 A15 15 0 1 1 47 32 A15 15 0 1 1 17 32 Z";
        /// <summary>
        /// Arcs of radius 23 whose endpoints lie 23 from (32, 32): (14.38, 17.22) is 17.62 left of
        /// and 14.78 above that point, so the pair sits on a circle of radius 23 around it, one arc
        /// on each side.
        /// </summary>
        private const string NgoacTrai = "M14.38 17.22 A23 23 0 0 0 14.38 46.78";
        private const string NgoacPhai = "M49.62 17.22 A23 23 0 0 1 49.62 46.78";
        private const string MayThan = "M18.5 20 H43 V25.5 H48 V21.5 H55.5 V46.5 H48 V42.5 H43 L37.5 50 H24.5 L18.5 44 Z";
        private const string MayQuat = "M9 27 V43 M9 35 H18.5";
        private const string MayNap = "M24.5 14 H39.5 M32 14 V20";

        public static string GetIconName(SystemKind kind) => kind switch
        {
            SystemKind.DungMay => Resources.UiText.aOi(),
            SystemKind.CanhBao => Resources.UiText.aNb(),
            SystemKind.BaoVe => Resources.UiText.aOJ(),
            _ => null,
        };

        public static bool IsAbsCategory(SystemKind kind) => kind == SystemKind.Abs;

        /// <summary>
        /// roundEnd defaults to true; Scale and Offset keep their field defaults of 1 and 0.
        /// </summary>
        private static GaugeLabel Label(string text, float width, bool roundEnd = true) => new() { Text = text, Day = width, DauTron = roundEnd };
        /// <summary>
        /// Title entries leave Day at 0 and DauTron false, since only Text and IsTitle are set.
        /// </summary>
        private static GaugeLabel Title(string text) => new() { Text = text, IsTitle = true };

        /// <summary>
        /// Goes from (centerX+radius, centerY) to (centerX-radius, centerY) and back, radius on both axes: two halves of a circle
        /// around (centerX, centerY). Example: (32, 41.3, 2.7) passes x 34.7 and 29.3.
        /// </summary>
        private static string ArcPath(float centerX, float centerY, float radius) => Resources.UiText.aOj() + FormatNumber(centerX + radius) + Resources.UiText.aL() + FormatNumber(centerY) + Resources.UiText.aOK() + FormatNumber(radius) + Resources.UiText.aL() + FormatNumber(radius) + Resources.UiText.aOk()
            + FormatNumber(centerX - radius) + Resources.UiText.aL() + FormatNumber(centerY) + Resources.UiText.aOK() + FormatNumber(radius) + Resources.UiText.aL() + FormatNumber(radius) + Resources.UiText.aOk() + FormatNumber(centerX + radius) + Resources.UiText.aL() + FormatNumber(centerY) + Resources.UiText.aOL();
        /// <summary>
        /// The invariant culture keeps the decimal point a period whatever the machine's locale, so
        /// 2.7 never turns into 2,7 inside a path.
        /// </summary>
        private static string FormatNumber(float value) => value.ToString(Resources.UiText.uL(), System.Globalization.CultureInfo.InvariantCulture);

        private static void AddBase(List<GaugeLabel> labels)
        {
            labels.Add(Label(Resources.UiText.aOl(), 4.2f, true));
            labels.Add(Label(Resources.UiText.aOM(), 4.2f, true));
            labels.Add(Label(Resources.UiText.aOm(), 4.2f, true));
        }

        /// <summary>
        /// Adds the same three texts on every call, all with the given width, scale and offset;
        /// KiemTraMay passes scale 1 and offset 0, Derate 0.78 and 7.
        /// </summary>
        private static void AddRows(List<GaugeLabel> labels, float width, float scale, float offset)
        {
            foreach (string text in new[] { Resources.UiText.aON(), Resources.UiText.aOn(), Resources.UiText.aOO() })
            { var label = Label(text, width, true); label.Scale = scale; label.Offset = offset; labels.Add(label); }
        }

        public static List<GaugeLabel> BuildLabels(SystemKind kind)
        {
            var ds = new List<GaugeLabel>();
            switch (kind)
            {
                case SystemKind.KiemTraMay:
                    AddRows(ds, 4.4f, 1f, 0f);
                    break;
                case SystemKind.Derate:
                    AddRows(ds, 4.2f, 0.78f, 7f);
                    ds.Add(Label(Resources.UiText.aOo(), 4.4f, true));
                    ds.Add(Label(Resources.UiText.aOP(), 4.4f, true));
                    break;
                case SystemKind.PhanhTay:
                    AddBase(ds);
                    // This last label is the only one here added with DauTron false.
                    ds.Add(Label(Resources.UiText.aOp(), 4.2f, false));
                    break;
                case SystemKind.Abs:
                    AddBase(ds);
                    break;
                case SystemKind.KhiNen:
                    AddBase(ds);
                    ds.Add(Label(Resources.UiText.aOQ(), 4.6f, true));
                    // One circle of radius 2.7 around (32, 41.3), added as a title entry.
                    ds.Add(Title(ArcPath(32f, 41.3f, 2.7f)));
                    break;
                case SystemKind.TaiSinh:
                    ds.Add(Label(Resources.UiText.aOq(), 4.2f, true));
                    ds.Add(Label(Resources.UiText.aOR(), 4.2f, true));
                    // The centres form a grid 6.5 apart across and 7 apart down, so circles of
                    // radius 2.25 leave a gap of at least 2 between neighbours.
                    foreach (float y in new[] { 25f, 32f, 39f })   // 9 đoạn = 3 nút × 3 phần
                        foreach (float x in new[] { 25.5f, 32f, 38.5f })
                            ds.Add(Title(ArcPath(x, y, 2.25f)));
                    break;
                case SystemKind.Hest:
                    ds.Add(Label(Resources.UiText.aOr(), 5f, true));
                    ds.Add(Title(ArcPath(16f, 40.5f, 6.2f)));
                    ds.Add(Label(Resources.UiText.aOS(), 3.6f, true));
                    ds.Add(Label(Resources.UiText.aOs(), 4.8f, true));
                    // Each x yields one path built from x and x ± 3.5, so x 41 also places points
                    // at 37.5 and 44.5; the three entries step 7.5 apart.
                    foreach (float x in new[] { 41f, 48.5f, 56f })
                        ds.Add(Label(Resources.UiText.aOj() + FormatNumber(x) + Resources.UiText.aOT() + FormatNumber(x - 3.5f) + Resources.UiText.aOt() + FormatNumber(x + 3.5f) + Resources.UiText.aOU()
                            + FormatNumber(x) + Resources.UiText.aOu() + FormatNumber(x - 3.5f) + Resources.UiText.aOV() + FormatNumber(x + 3.5f) + Resources.UiText.aOv() + FormatNumber(x) + Resources.UiText.aOW(), 4f, true));
                    break;
                case SystemKind.Def:
                    ds.Add(Label(Resources.UiText.aOw(), 4.4f, true));
                    ds.Add(Label(Resources.UiText.aOX(), 4.4f, false));
                    ds.Add(Title(Resources.UiText.aOx()));
                    break;
            }
            return ds;
        }
    }

    /// <summary>
    /// Một nét vẽ hoặc dòng chữ trong ô.
    /// </summary>
    internal sealed class GaugeLabel
    {
        public string Text;      // d thuộc tính vẽ
        public float Day;
        public bool IsTitle;     // dòng lớn
        public bool DauTron;
        /// <summary>
        /// Only AddRows changes Scale and Offset; every other entry keeps 1 and 0.
        /// </summary>
        public float Scale = 1f;
        public float Offset = 0f;
    }
}
