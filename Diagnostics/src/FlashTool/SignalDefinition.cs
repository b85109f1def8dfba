namespace FlashTool
{
    /// <summary>Một tín hiệu: SPN, tên, vị trí, độ dài, hệ số, bù trừ, đơn vị, giới hạn dưới/trên.</summary>
    internal class SignalDefinition
    {
        public int SpnNumber;
        public string Name;
        public int StartBit;
        public int BitLength;
        public double Scale;   // hệ số
        public double Offset;  // bù trừ
        public string Unit;
        public double MinValue;
        public double MaxValue;
        /// <summary>
        /// The constructor copies the arguments as given and checks none of them. MinValue and
        /// MaxValue are not enforced here, and all fields stay public and writable.
        /// </summary>
        public SignalDefinition(int spnNumber, string name, int startBit, int bitLength, double scale, double offset, string unit, double minValue, double maxValue)
        {
            this.SpnNumber = spnNumber;
            this.Name = name;
            this.StartBit = startBit;
            this.BitLength = bitLength;
            this.Scale = scale;
            this.Offset = offset;
            this.Unit = unit;
            this.MinValue = minValue;
            this.MaxValue = maxValue;
        }
    }
}
