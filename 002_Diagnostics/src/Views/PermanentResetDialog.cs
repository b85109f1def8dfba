using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using App.Session;
using FlashTool;
using UiText = global::Resources.UiText;

namespace Views;

/// <summary>
/// Finds the adapter device the Flash panel chose, before the reset dialog opens.
/// </summary>
internal static class DeviceLocator
{
    /// <summary>
    /// Opens and closes one J1939 client on the device, so a missing driver or device fails here.
    /// Returns the driver name as the NUL-terminated bytes DriverLibrary.BytesToString reads back.
    /// </summary>
    public static byte[] GetDeviceOrThrow(string api, int deviceId)
    {
        using var lib = new DriverLibrary(api);
        short client = lib.ClientConnect(IntPtr.Zero, (short)deviceId, UiText.bi(), 0, 0, 0);
        if (DriverLibrary.IsOutOfRange(client)) throw new InvalidOperationException(lib.GetErrorText(client));
        lib.ClientDisconnect(client);
        return Encoding.ASCII.GetBytes(api + "\0");
    }
}

/// <summary>
/// Sends the ECU reset (UDS 0x11, hard reset) to the chosen module over the diagnostic PGN 0xDA00
/// and shows the module's answer: 0x51 accepted, 0x7F refused with its code.
/// </summary>
internal sealed class PermanentResetDialog : Form
{
    internal const int DiagnosticPgn = 0xDA00;
    private readonly string api;
    private readonly int deviceId;
    private readonly byte target;
    private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

    public PermanentResetDialog(byte[] driver, int deviceId, byte target)
    {
        api = DriverLibrary.BytesToString(driver);
        this.deviceId = deviceId;
        this.target = target;
        Text = UiText.PermanentReset();
        ClientSize = new Size(520, 300);
        StartPosition = FormStartPosition.CenterParent;
        var send = new Button { Text = UiText.PermanentReset(), AutoSize = true, Dock = DockStyle.Bottom };
        send.Click += (_, _) => { send.Enabled = false; try { log.AppendText(Send() + Environment.NewLine); } catch (Exception ex) { log.AppendText(ex.Message + Environment.NewLine); } finally { send.Enabled = true; } };
        Controls.Add(log);
        Controls.Add(send);
        log.Text = api + " / " + deviceId + " -> 0x" + target.ToString("X2") + Environment.NewLine;
    }

    /// <summary>The single frame of the request: length 2, service 0x11, sub-function 0x01.</summary>
    internal static byte[] BuildRequest() => RecordFormatter.BuildPacket(0x11, 0x01);

    /// <summary>
    /// Sends the request and waits up to two seconds for the target's answer on the same PGN.
    /// Returns the answer bytes in hex; throws when the adapter refuses or nothing answers.
    /// </summary>
    internal string Send()
    {
        using var lib = new DriverLibrary(api);
        short client = lib.ClientConnect(IntPtr.Zero, (short)deviceId, UiText.bi(), 0, 0, 0);
        if (DriverLibrary.IsOutOfRange(client)) throw new InvalidOperationException(lib.GetErrorText(client));
        try
        {
            byte source = AdapterTools.FindFreeAddress(lib, client, Text);
            if (!AdapterTools.SendFrameData(lib, client, DiagnosticPgn, target, source, BuildRequest())) throw new InvalidOperationException(UiText.PermanentReset());
            var buffer = new byte[2048];
            var clock = new TimestampUnwrapper();
            var until = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < until)
            {
                short n = lib.ReadMessage(client, buffer, (short)buffer.Length, 0);
                if (n <= 0) { System.Threading.Thread.Sleep(10); continue; }
                var frame = AdapterTools.ParseFrameWithClock(buffer, n, false, true, 1, clock);
                if (!frame.IsValid || frame.ParameterGroupNumber != DiagnosticPgn || frame.SourceAddress != target || frame.Len < 2) continue;
                int service = buffer[frame.Off + 1];
                if (service != 0x51 && service != 0x7F) continue;
                return BitConverter.ToString(buffer, frame.Off, frame.Len);
            }
            throw new TimeoutException(UiText.PermanentReset());
        }
        finally { lib.ClientDisconnect(client); }
    }
}
