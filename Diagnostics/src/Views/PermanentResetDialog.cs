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
    /// Opens and closes one ISO 15765 client on the device, so a missing driver or device fails here.
    /// Returns the driver name as the NUL-terminated bytes DriverLibrary.BytesToString reads back.
    /// </summary>
    public static byte[] GetDeviceOrThrow(string api, int deviceId)
    {
        using var lib = new DriverLibrary(api);
        short client = lib.ClientConnect(IntPtr.Zero, (short)deviceId, Protocol(api), 0, 0, 0);
        if (DriverLibrary.IsOutOfRange(client)) throw new InvalidOperationException(lib.GetErrorText(client));
        lib.ClientDisconnect(client);
        return Encoding.ASCII.GetBytes(api + "\0");
    }

    /// <summary>The driver's own ISO 15765 ProtocolString, as its ini lists it (the Detroit flash session's channel).</summary>
    internal static string Protocol(string api) => AdapterTools.FindDriver(DriverLibrary.LoadDriverConfigs(out _, out _), api)?.ProtocolString("ISO15765") ?? "ISO15765";
}

/// <summary>
/// Sends the ECU reset (UDS 0x11, hard reset) to the chosen module (01 MCM, 3D ACM) over ISO 15765,
/// as the Detroit flash session talks to it, and shows the module's answer: 0x51 accepted, 0x7F
/// refused with its code.
/// </summary>
internal sealed class PermanentResetDialog : Form
{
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

    /// <summary>The request in the RP1210 ISO 15765 send format, as the flash session sends it: UDS 11 01.</summary>
    internal static byte[] BuildRequest(byte target) => MelviRo.Standalone.FlashSession.Iso15765Message(target, new byte[] { 0x11, 0x01 });

    /// <summary>
    /// Sends the request and waits up to two seconds (renewed by a "response pending") for the
    /// target's answer. Returns the answer bytes in hex; throws when the adapter refuses or nothing answers.
    /// </summary>
    internal string Send()
    {
        using var lib = new DriverLibrary(api);
        short client = lib.ClientConnect(IntPtr.Zero, (short)deviceId, DeviceLocator.Protocol(api), 0, 0, 0);
        if (DriverLibrary.IsOutOfRange(client)) throw new InvalidOperationException(lib.GetErrorText(client));
        try
        {
            lib.SendCommand(3, client, new byte[0], 0);   // Set_All_Filters_States_to_Pass
            byte[] request = BuildRequest(target);
            short sent = lib.SendMessage(client, request, (short)request.Length, 0, 1);
            if (DriverLibrary.IsOutOfRange(sent)) throw new InvalidOperationException(lib.GetErrorText(sent));
            var buffer = new byte[2048];
            var until = DateTime.UtcNow.AddSeconds(2);
            while (DateTime.UtcNow < until)
            {
                short n = lib.ReadMessage(client, buffer, (short)buffer.Length, 0);
                if (n < 13) { System.Threading.Thread.Sleep(10); continue; }
                if (!MelviRo.Standalone.FlashSession.IsFromTarget(buffer, target)) continue;
                if (buffer[11] == 0x7F && n >= 14 && buffer[12] == 0x11 && buffer[13] == 0x78) { until = DateTime.UtcNow.AddSeconds(2); continue; }
                if (buffer[11] == 0x51 || buffer[11] == 0x7F && buffer[12] == 0x11) return BitConverter.ToString(buffer, 11, n - 11);
            }
            throw new TimeoutException(UiText.PermanentReset());
        }
        finally { lib.ClientDisconnect(client); }
    }
}
