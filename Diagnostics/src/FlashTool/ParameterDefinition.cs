/*
 * Holds one parameter's id, name, enabled flag, default, step, unit and min/max bounds; the
 * constructor assigns its arguments in that order without checking ranges.
 */
namespace FlashTool
{
    class ParameterDefinition
    {
        public int Pid;
        public string Name;
        public bool IsEnabled;
        public double DefaultValue, Step;
        public string Unit;
        public double MinValue, MaxValue;
        public ParameterDefinition(int aa, string ab, bool ac, double ad, double ae, string af, double ag, double ah) { Pid = aa; Name = ab; IsEnabled = ac; DefaultValue = ad; Step = ae; Unit = af; MinValue = ag; MaxValue = ah; }
    }
}
