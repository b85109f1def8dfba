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
        var model = new FlashViewModel();
        Button Button(string name) { var button = new Button { Name = name, Text = name, AutoSize = true }; button.Click += (_, _) => host.Send("click " + name); return button; }
        T Edit<T>(T control, string name) where T : Control { control.Name = name; control.TextChanged += (_, _) => host.Send("set " + name + " " + control.Text.Replace('\n', ' ')); return control; }
        CheckBox Check(string name) { var box = new CheckBox { Name = name, Text = name, AutoSize = true }; box.CheckedChanged += (_, _) => host.Send("set " + name + " " + (box.Checked ? "1" : "0")); return box; }
        model.Adapter = Edit(new ComboBox(), nameof(model.Adapter)); model.Protocol = Edit(new ComboBox(), nameof(model.Protocol)); model.EcmType = Edit(new ComboBox(), nameof(model.EcmType));
        model.Rescan = Button(nameof(model.Rescan)); model.CheckAdapter = Button(nameof(model.CheckAdapter)); model.LoadFile = Button(nameof(model.LoadFile));
        model.OpenZip = Button(nameof(model.OpenZip)); model.Identify = Button(nameof(model.Identify)); model.Flash = Button(nameof(model.Flash));
        model.File = Edit(new TextBox(), nameof(model.File)); model.ZipPassword = Edit(new TextBox { UseSystemPasswordChar = true }, nameof(model.ZipPassword));
        model.Log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        model.PaccarVariantBox = Check(nameof(model.PaccarVariantBox)); model.Str = Check(nameof(model.Str)); model.CalibrationCheck = Check(nameof(model.CalibrationCheck));
        model.Recovery = Check(nameof(model.Recovery)); model.Ready = Check(nameof(model.Ready)); model.Parse = Check(nameof(model.Parse));
        model.State = new Label { AutoSize = true };
        host.StatusChanged += s => model.State.Text = s;
        host.LogLine += s => model.Log.AppendText(s + System.Environment.NewLine);
        model.Progress = () => 0; model.MessageTone = () => 0; model.StatusTone = () => host.Busy ? 1 : 0;
        model.Message = () => host.Status; model.FlashStatus = () => host.Status; model.StatusText = () => host.Status;
        model.PlanNote = () => ""; model.EcmEmpty = () => ""; model.FileMeta = () => model.File.Text;
        model.Busy = () => host.Busy; model.ShowRecovery = () => model.Recovery.Checked; model.CanCorrect = () => false; model.CanExport = () => false;
        model.Ecm = () => new List<KeyValuePair<string, string>>(); model.Plan = () => new List<KeyValuePair<string, string>>();
        model.CorrectChecksum = () => host.Send("click CorrectChecksum"); model.ExportLogs = () => host.Send("click ExportLogs");
        model.ShowModules = () => host.Send("click ShowModules"); model.ShowCodeLibrary = () => host.Send("click ShowCodeLibrary");
        return model;
    }
}
