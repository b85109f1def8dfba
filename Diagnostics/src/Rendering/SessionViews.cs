using System;

namespace Rendering
{
    /// <summary>
    /// What TestRunHelper.ReportProgress needs from the view that shows a clear request.
    /// </summary>
    internal interface IScanView
    {
        double CurrentSeconds();
        void PostToUi(Action d);
        string Hint { set; }
        bool HintSet { set; }
        void Dismiss();
    }

    /// <summary>
    /// What TestRunHelper.StartTest and StopTest need from the view that runs a clear.
    /// </summary>
    internal interface ISessionListener
    {
        string Summary { set; }
        bool DeleteEnabled { set; }
        void ConfirmAsync(string chu, Action<bool> tra);
        void PostToUi(Action hanh);
        void StartTimer();
        void RefreshIfVisible();
        void Refresh();
    }
}
