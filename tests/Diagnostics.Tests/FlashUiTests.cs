using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MelviRo.FlashUi;
using Xunit;

namespace Diagnostics.Tests;

public class FlashUiTests
{
    [Fact]
    public void PaletteForFollowsTheBackgroundBrightness()
    {
        Palette light = Palette.For(Color.FromArgb(237, 242, 248)), dark = Palette.For(Color.FromArgb(14, 18, 23));
        // Dark text on a light background and light text on a dark one; the owner's background is kept.
        Assert.True(light.Text.GetBrightness() < 0.5f && light.Card.GetBrightness() > 0.5f);
        Assert.True(dark.Text.GetBrightness() > 0.5f && dark.Card.GetBrightness() < 0.5f);
        Assert.Equal(Color.FromArgb(14, 18, 23).ToArgb(), dark.Background.ToArgb());
    }

    [Fact]
    public void WorkspaceFontsSnapToHalfPixelsWithAFloor()
    {
        using var ui = new Workspace(Palette.Dark) { Scale = 1.25f, TextScale = 1.1f };
        // 13 px × 1.1 × 1.25 = 17.875, which snaps to 18; 6 px would be 8.25 and is held at 11 × 1.25.
        Assert.Equal(18f, ui.Font(13f).Size);
        Assert.Equal(13.75f, ui.Font(6f, true).Size);
        Assert.Same(ui.Font(13f), ui.Font(13f));
    }

    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    private static (Form, FlashTool.FlashPanel) OpenPanel()
    {
        var form = new Form { ClientSize = new Size(1500, 950) };
        // As MaxxforceHostView builds it: no licence bar, host colours, embedded layout.
        var panel = new FlashTool.FlashPanel { Dock = DockStyle.Fill, ShowLicenceBar = false };
        panel.ApplyTheme(Color.FromArgb(14, 18, 23), Color.FromArgb(24, 31, 39), Color.FromArgb(10, 13, 17), Color.FromArgb(233, 238, 243), Color.FromArgb(147, 165, 182), Color.FromArgb(53, 192, 160), Color.FromArgb(30, 39, 49), Color.FromArgb(42, 53, 64), Color.FromArgb(229, 185, 60));
        panel.EnterEmbeddedMode();
        form.Controls.Add(panel);
        form.Show();
        for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
        return (form, panel);
    }

    [Fact]
    public void PanelOpensEmbeddedAndSelectBrandRefreshesTheLists()
    {
        var (form, panel) = OpenPanel();
        using (form)
        {
            Assert.False(Field<TableLayoutPanel>(panel, "shell").Visible);
            Assert.True(Field<Panel>(panel, "rWorkspace").Visible);
            Assert.Equal(Color.FromArgb(14, 18, 23).ToArgb(), panel.BackColor.ToArgb());
            // Behind the licence the panel says so and offers no flash.
            Assert.Equal(Resources.UiText.Gf(), panel.GetStatusText());
            Assert.False(Field<Button>(panel, "flash").Enabled);

            panel.SelectBrand(Resources.UiText.BY());
            var profiles = Field<ComboBox>(panel, "profile").Items.Cast<MelviRo.Standalone.ProfileChoice>().ToList();
            // The PACCAR list hides the legacy variant until the legacy method is chosen.
            Assert.NotEmpty(profiles);
            Assert.All(profiles, p => Assert.True(p.Family == Resources.UiText.BY() && p.PaccarVariant != Resources.UiText.BZ()));
            Application.DoEvents();
            var methods = Field<ComboBox>(panel, "rMethod").Items.Cast<string>().ToArray();
            Assert.Equal(new[] { Resources.UiText.gz(), Resources.UiText.HA() }, methods);
        }
    }

    [Fact]
    public void ChosenFileShowsInTheTile()
    {
        var (form, panel) = OpenPanel();
        using (form)
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine.bin");
            System.IO.File.WriteAllBytes(path, new byte[64]);
            Field<TextBox>(panel, "file").Text = path;
            var tile = Field<FileTile>(panel, "rFileTile");
            Assert.Equal("engine.bin", tile.NameText);
            Assert.False(tile.Empty);
        }
    }
}
