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
        /// True only when c is non-null, DangChay is set and ChayThu is not; a null recorder never
        /// counts as live.
        /// </summary>
        public static bool IsLiveRun(SessionRecorder c)
        {
            return c != null && c.DangChay && !c.ChayThu;
        }

        /// <summary>
        /// A null recorder counts as not running.
        /// </summary>
        public static bool IsRunning(SessionRecorder c)
        {
            return c != null && c.DangChay;
        }

        public static AdapterSelection BuildDeviceState()
        {
            string api0, dev0;
            List<ConnectionSettings> arr;
            try
            {
                // The api0 and dev0 outputs are discarded. Any exception leaves an empty driver
                // list, so the device list is still built.
                arr = DriverLibrary.LoadDriverConfigs(out api0, out dev0);
            }
            catch
            {
                arr = new List<ConnectionSettings>();
            }
            AdapterSelection k = new AdapterSelection { Items = AdapterTools.BuildDeviceList(arr) };

            string api;
            int dev;
            if (AdapterTools.TryReadSelectedAdapter(out api, out dev))
            {
                // Api matches case-insensitively, Dev must match exactly.
                k.Chon = k.Items.FindIndex(v => string.Equals(v.Api, api, StringComparison.OrdinalIgnoreCase) && v.Dev == dev);
                if (k.Chon < 0)
                {
                    // The saved adapter has no installed driver, so a placeholder row is appended
                    // and the selection points at it, with ThieuDriver set.
                    k.Items.Add(new AdapterTools.DeviceRow { Api = api, TenDriver = api, Dev = dev, Description = Localization.Translate(UiText.MissingDriverVi(), UiText.MissingDriverEn()) });
                    k.Chon = k.Items.Count - 1;
                    k.ThieuDriver = true;
                }
            }
            return k;
        }

        public static bool IsSameDevice(AdapterTools.DeviceRow row)
        {
            // A null row saves a null Api with Dev -1.
            return AdapterTools.SaveSelectedAdapter(row != null ? row.Api : null, row != null ? row.Dev : -1);
        }
    }
}
