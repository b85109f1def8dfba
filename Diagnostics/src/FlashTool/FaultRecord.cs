/*
 * Plain data holder for one fault record with optional detail numbers.
 */
namespace FlashTool
{
    internal class FaultRecord
    {
        public int Code, OccurrenceCount;
        public bool DangLoi;
        public int SuspectParameterNumber = -1, FailureModeIdentifier = -1;
        public string Summary = Resources.UiText.Empty2(), Description = Resources.UiText.Empty2();
    }
}
