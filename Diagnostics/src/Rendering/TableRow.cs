/*
 * Holds one table row: a fault code or device record it refers to, its position and level, and its
 * text columns.
 */
using FlashTool;
using System.Collections.Generic;
using Resources;

namespace Rendering
{
    internal class TableRow
    {
        public FaultCode Link;
        public DeviceRecord OemInfo;
        public int Position;
        public int Level;
        public EngineParameters Footer;
        public string Key
        {
            get
            {
                // Key starts with Position and a separator; OemInfo is checked before Link, so a
                // row with both uses the OEM part. Example: Position 3 with only Link gives "3",
                // separator, J1587 or default prefix, then Link.Key.
                string text = ((Position.ToString()) + UiText.KeySeparator());
                if (OemInfo != null)
                {
                    text += (UiText.OemKeyPrefix() + OemInfo.Source.ToString() + UiText.KeySeparator() + OemInfo.Code);
                }
                else if (Link != null)
                {
                    text = (text + (Link.IsJ1587 ? UiText.J1587KeyPrefix() : UiText.DefaultKeyPrefix()) + Link.Key);
                }
                else
                {
                    text += UiText.Empty2();
                }
                return text;
            }
        }
        public string Hang = UiText.Empty2();
        public string BoxName = UiText.Empty2();
        public List<LookupRow> Items = new List<LookupRow>();
        public string ResponseCode = UiText.Empty2();
        public string NoiDung = UiText.Empty2();
        public string Role = UiText.Empty2();
    }
}
