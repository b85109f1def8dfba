using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelviRo.Maxxforce.Navkal;

/// <summary>
/// Starts the classic Maxxforce program (MelviRo.Flash.exe) and talks to it one line at a time
/// over its standard input and output. Host to program: "palette c1,c2,…", "activate",
/// "click &lt;part&gt;", "set &lt;part&gt; &lt;value&gt;", "leave". Program to host: "window &lt;id&gt;"
/// (its window, which the host takes in as a child), "busy 0|1", "status &lt;text&gt;",
/// "log &lt;text&gt;", and "left" or "stay" in answer to "leave".
/// </summary>
internal sealed class MiroviaMaxxforceHost : UserControl
{
    /// <summary>Colours (ARGB) sent to the program when it starts, so it paints like the host.</summary>
    public static Color[] HostPalette = new Color[0];
    private readonly string exePath, configPath;
    private readonly Func<bool> permission;
    private Process process;
    private string answer;
    private readonly object gate = new object();

    public event Action<bool> BusyChanged;
    public event Action<string> StatusChanged, LogLine;
    public bool Busy { get; private set; }
    public string Status { get; private set; } = "";

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    public MiroviaMaxxforceHost(string exePath, string configPath, Func<bool> permission)
    {
        this.exePath = exePath; this.configPath = configPath; this.permission = permission;
    }

    public bool Running => process != null && !process.HasExited;

    /// <summary>
    /// Refused unless the permission (licence, open flash session, server flag) allows it. Starts
    /// the program on first use and tells it to open its session.
    /// </summary>
    public void ActivateSession()
    {
        if (permission == null || !permission()) throw new UnauthorizedAccessException();
        if (!Running)
        {
            if (!System.IO.File.Exists(exePath)) throw new System.IO.FileNotFoundException(exePath);
            var mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exePath, (mono ? Quote(exePath) + " " : "") + Quote(configPath ?? ""))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true };
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Receive(e.Data); };
            process.BeginOutputReadLine();
            Send("palette " + string.Join(",", HostPalette.Select(c => c.ToArgb().ToString())));
        }
        Send("activate");
    }

    /// <summary>Sends a command to the program; false when it is not running.</summary>
    public bool Send(string line)
    {
        if (!Running) return false;
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
        return true;
    }

    /// <summary>
    /// True when no program runs or it agreed to leave and exited within five seconds; false while
    /// it is busy or stays.
    /// </summary>
    public bool TryLeave()
    {
        if (!Running) return true;
        if (Busy) return false;
        lock (gate)
        {
            answer = null;
            Send("leave");
            var until = DateTime.UtcNow.AddSeconds(5);
            while (answer == null && DateTime.UtcNow < until) System.Threading.Monitor.Wait(gate, 100);
        }
        if (answer != "left" || !process.WaitForExit(5000)) return false;
        process.Dispose(); process = null;
        return true;
    }

    private void Receive(string line)
    {
        int space = line.IndexOf(' ');
        string word = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1);
        switch (word)
        {
            case "left": case "stay": lock (gate) { answer = word; System.Threading.Monitor.PulseAll(gate); } break;
            case "busy": Busy = rest == "1"; OnUi(() => BusyChanged?.Invoke(Busy)); break;
            case "status": Status = rest; OnUi(() => StatusChanged?.Invoke(rest)); break;
            case "log": OnUi(() => LogLine?.Invoke(rest)); break;
            case "window":
                long id;
                if (long.TryParse(rest, out id)) OnUi(() => { try { SetParent(new IntPtr(id), Handle); } catch (Exception) { } });
                break;
        }
    }

    private void OnUi(Action action)
    {
        if (IsHandleCreated && InvokeRequired) BeginInvoke(action); else action();
    }

    private static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";

    protected override void Dispose(bool disposing)
    {
        if (disposing && Running) { try { process.Kill(); } catch (Exception) { } }
        base.Dispose(disposing);
    }
}
