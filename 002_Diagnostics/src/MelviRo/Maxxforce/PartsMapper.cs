using System.Collections.Generic;
using System.Windows.Forms;
using FlashTool;

namespace MelviRo.Maxxforce.Navkal;

/// <summary>
/// Builds the parts the Flash panel lays out in classic mode from the hosted program: local
/// controls whose clicks and edits go to the program as "click"/"set" lines, and readers of what
/// the program last reported.
/// </summary>
internal static class PartsMapper
{
    public static FlashViewModel BuildPartsFromHost(MiroviaMaxxforceHost host)
    {
        var m = new FlashViewModel();
        Button Button(string name) { var b = new Button { Name = name, Text = name, AutoSize = true }; b.Click += (_, _) => host.Send("click " + name); return b; }
        T Edit<T>(T c, string name) where T : Control { c.Name = name; c.TextChanged += (_, _) => host.Send("set " + name + " " + c.Text.Replace('\n', ' ')); return c; }
        CheckBox Check(string name) { var c = new CheckBox { Name = name, Text = name, AutoSize = true }; c.CheckedChanged += (_, _) => host.Send("set " + name + " " + (c.Checked ? "1" : "0")); return c; }
        m.Adapter = Edit(new ComboBox(), nameof(m.Adapter)); m.Protocol = Edit(new ComboBox(), nameof(m.Protocol)); m.EcmType = Edit(new ComboBox(), nameof(m.EcmType));
        m.Rescan = Button(nameof(m.Rescan)); m.CheckAdapter = Button(nameof(m.CheckAdapter)); m.LoadFile = Button(nameof(m.LoadFile));
        m.OpenZip = Button(nameof(m.OpenZip)); m.Identify = Button(nameof(m.Identify)); m.Flash = Button(nameof(m.Flash));
        m.File = Edit(new TextBox(), nameof(m.File)); m.ZipPassword = Edit(new TextBox { UseSystemPasswordChar = true }, nameof(m.ZipPassword));
        m.Log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        m.PaccarVariantBox = Check(nameof(m.PaccarVariantBox)); m.Str = Check(nameof(m.Str)); m.CalibrationCheck = Check(nameof(m.CalibrationCheck));
        m.Recovery = Check(nameof(m.Recovery)); m.Ready = Check(nameof(m.Ready)); m.Parse = Check(nameof(m.Parse));
        m.State = new Label { AutoSize = true };
        host.StatusChanged += s => m.State.Text = s;
        host.LogLine += s => m.Log.AppendText(s + System.Environment.NewLine);
        m.Progress = () => 0; m.MessageTone = () => 0; m.StatusTone = () => host.Busy ? 1 : 0;
        m.Message = () => host.Status; m.FlashStatus = () => host.Status; m.StatusText = () => host.Status;
        m.PlanNote = () => ""; m.EcmEmpty = () => ""; m.FileMeta = () => m.File.Text;
        m.Busy = () => host.Busy; m.ShowRecovery = () => m.Recovery.Checked; m.CanCorrect = () => false; m.CanExport = () => false;
        m.Ecm = () => new List<KeyValuePair<string, string>>(); m.Plan = () => new List<KeyValuePair<string, string>>();
        m.CorrectChecksum = () => host.Send("click CorrectChecksum"); m.ExportLogs = () => host.Send("click ExportLogs");
        m.ShowModules = () => host.Send("click ShowModules"); m.ShowCodeLibrary = () => host.Send("click ShowCodeLibrary");
        return m;
    }
}
