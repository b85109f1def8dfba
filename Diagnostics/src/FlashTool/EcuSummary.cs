namespace FlashTool
{
    /// <summary>
    /// Một máy ECU trên bus.
    /// </summary>
    internal class EcuSummary
    {
        public int SourceAddress;

        public bool CoName;

        /// <summary>Giá trị thô của NAME (64 bit).</summary>
        public ulong Name;

        public string Comp;

        public string Soft;

        public string Cal;

        public long Khung;

        /// <summary>Số PGN thấy.</summary>
        public int PgnCount;

        public bool Uses1708;

        public string DisplayName = Resources.UiText.Empty2();

        public string Hang = Resources.UiText.Empty2();

        /// <summary>Chức năng (NAME bit 40-47).</summary>
        public int ChucNang = -1;

        /// <summary>Nhà sản xuất (NAME bit 21-31).</summary>
        public int Mfr = -1;

        public int Dm1Source = -1;

        /// <summary>
        /// 1 matches what EcuRecord.Kenh gives when no frames were counted.
        /// </summary>
        public int Kenh = 1;

        public System.Collections.Generic.HashSet<int> PgnSet = new System.Collections.Generic.HashSet<int>();

        public int Source1587 = -1;

        public System.Collections.Generic.Dictionary<int, int> Acknowledgements = new System.Collections.Generic.Dictionary<int, int>();
    }
}
