/*
 * Answers run-state questions about a SessionRecorder and builds the adapter list shown for
 * selection. BuildDeviceState loads driver configs, turns them into device rows, then looks up the
 * stored adapter by API name (compared case-insensitively) and device number to mark it as chosen.
 * IsSameDevice writes a row back as the stored choice.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FlashTool;
using App.Session;
using Resources;

namespace Rendering
{
    internal static class DriverSelector
    {
        /// <summary>
        /// True only when recorder is non-null, DangChay is set and ChayThu is not; a null recorder never
        /// counts as live.
        /// </summary>
        public static bool IsLiveRun(SessionRecorder recorder)
        {
            return recorder != null && recorder.DangChay && !recorder.ChayThu;
        }

        /// <summary>
        /// Unlike IsLiveRun, a test run with ChayThu set also counts as running here.
        /// </summary>
        public static bool IsRunning(SessionRecorder recorder)
        {
            return recorder != null && recorder.DangChay;
        }

        public static AdapterSelection BuildDeviceState()
        {
            string api0, dev0;
            List<ConnectionSettings> configs;
            // Any exception while loading configs leaves an empty list, so a selection is still
            // returned; api0 and dev0 are not read afterwards.
            try
            {
                configs = DriverLibrary.LoadDriverConfigs(out api0, out dev0);
            }
            catch
            {
                configs = new List<ConnectionSettings>();
            }
            AdapterSelection selection = new AdapterSelection { Items = AdapterTools.BuildDeviceList(configs) };

            string api;
            int dev;
            if (AdapterTools.TryReadSelectedAdapter(out api, out dev))
            {
                selection.Chon = selection.Items.FindIndex(row => string.Equals(row.Api, api, StringComparison.OrdinalIgnoreCase) && row.Dev == dev);
                // A stored adapter with no matching row is appended as a placeholder row with a
                // missing-driver description and selected, with ThieuDriver set. Example: three
                // rows and no match gives the new row index 3, so Chon = 3.
                if (selection.Chon < 0)
                {
                    selection.Items.Add(new AdapterTools.DeviceRow { Api = api, TenDriver = api, Dev = dev, Description = Localization.Translate(UiText.MissingDriverVi(), UiText.MissingDriverEn()) });
                    selection.Chon = selection.Items.Count - 1;
                    selection.ThieuDriver = true;
                }
            }
            return selection;
        }

        /// <summary>
        /// Returns the result of saving the row's Api and Dev as the selected adapter; a null row
        /// saves null and -1.
        /// </summary>
        public static bool IsSameDevice(AdapterTools.DeviceRow row)
        {
            return AdapterTools.SaveSelectedAdapter(row != null ? row.Api : null, row != null ? row.Dev : -1);
        }
    }
}
