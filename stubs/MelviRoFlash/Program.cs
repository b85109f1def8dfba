// Stand-in for MelviRo.Flash.exe, the classic Maxxforce program that MiroviaMaxxforceHost starts
// and hosts. It opens a window, reports the window id, and answers the host's lines on standard
// input (palette, activate, click, set, leave) on standard output. It flashes nothing.
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var form = new Form { Text = "MelviRo.Flash", ClientSize = new Size(480, 320), ShowInTaskbar = false };
        var status = new Label { Dock = DockStyle.Top, Height = 24 };
        var log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true };
        form.Controls.Add(log); form.Controls.Add(status);
        bool active = false;
        void Say(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        void Handle(string line)
        {
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1);
            log.AppendText(line + Environment.NewLine);
            switch (word)
            {
                case "palette":
                    var colours = rest.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => Color.FromArgb(int.Parse(c))).ToArray();
                    if (colours.Length > 0) form.BackColor = log.BackColor = colours[0];
                    break;
                case "activate": active = true; status.Text = "active " + (args.Length > 0 ? args[0] : ""); Say("status " + status.Text); Say("busy 0"); break;
                case "click": case "set": Say("log " + line); break;
                case "leave": active = false; Say("left"); form.Close(); break;
            }
        }
        form.Shown += (_, _) =>
        {
            Say("window " + form.Handle.ToInt64());
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) { var l = line; form.BeginInvoke(new Action(() => Handle(l))); }
                form.BeginInvoke(new Action(form.Close));
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
    }
}
