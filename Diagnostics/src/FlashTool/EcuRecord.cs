/*
 * Holds counters and identity data gathered for one ECU, and decodes fields of the 64-bit NAME
 * value with shifts and masks each time a property is read.
 */
namespace FlashTool
{
    /// <summary>ECU thấy trên bus.</summary>
    internal class EcuRecord
    {
        public int SourceAddress;
        public long Khung;
        public long KhungRieng;
        public bool CoName;
        public ulong Name;
        public string Comp;
        public string Soft;
        public string Cal;
        public string Vin;
        public string Dm19;
        public long Dm1Khung;
        public long Dm2Khung;
        public long Dm4Khung;
        public long Dm24Khung;
        public bool Uses1708;
        public long Khung1587;

        /// <summary>Kênh có nhiều khung nhất (1-8).</summary>
        public int Kenh
        {
            // Compares KhungKenh indexes 2 to 8 against index 1. Strict > keeps the lower index on
            // ties, so all-zero counts give 1 and slot 0 is never chosen. Example: KhungKenh[1]=5,
            // [2]=9, [3]=9 gives 2.
            get
            {
                int best = 1;
                for (int i = 2; i < 9; i++)
                {
                    if (KhungKenh[i] > KhungKenh[best])
                    {
                        best = i;
                    }
                }
                return best;
            }
        }

        /// <summary>Nhà sản xuất (NAME bit 21-31).</summary>
        public int Mfr
        {
            // Shift binds tighter than &, so this is (Name >> 21) & 0x7FF, an 11-bit field. For
            // Name 0xA00000 it gives 5.
            get { return (int)(Name >> 21 & 2047ul); }
        }

        /// <summary>Chức năng (NAME bit 40-47).</summary>
        public int ChucNang
        {
            get { return (int)(Name >> 40 & 255ul); }
        }

        public int HeThong
        {
            // Reads the 7-bit field at bits 49-55. NhomNganh below takes bits 60-62 and EcuInst
            // takes bits 32-34, each 3 bits wide.
            get { return (int)(Name >> 49 & 127ul); }
        }

        public int NhomNganh
        {
            get { return (int)(Name >> 60 & 7ul); }
        }

        public int EcuInst
        {
            get { return (int)(Name >> 32 & 7ul); }
        }

        /// <summary>Định danh (NAME bit 0-20).</summary>
        public long DinhDanh
        {
            get { return (long)Name & 2097151L; }
        }

        public System.Collections.Generic.Dictionary<int, long> Pgn = new System.Collections.Generic.Dictionary<int, long>();

        public int Dm1Source = -1;

        public System.Collections.Generic.HashSet<string> Dm1Codes = new System.Collections.Generic.HashSet<string>();

        public System.Collections.Generic.HashSet<string> Dm2Codes = new System.Collections.Generic.HashSet<string>();

        public System.Collections.Generic.Dictionary<int, int> Acknowledgements = new System.Collections.Generic.Dictionary<int, int>();

        public System.Collections.Generic.Dictionary<int, long> Dich = new System.Collections.Generic.Dictionary<int, long>();

        /// <summary>
        /// Nine slots let indexes 1 to 8 match the 1-8 range that Kenh scans, and Kenh never reads
        /// slot 0.
        /// </summary>
        public long[] KhungKenh = new long[9];

        public int Source1587 = -1;

        public System.Collections.Generic.Dictionary<int, long> Pid1587 = new System.Collections.Generic.Dictionary<int, long>();

        public System.Collections.Generic.HashSet<string> Codes1587 = new System.Collections.Generic.HashSet<string>();
    }
}
