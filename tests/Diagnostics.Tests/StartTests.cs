using System.Diagnostics;
using Resources;
using Xunit;

namespace Diagnostics.Tests;

/// <summary>The program's start and its command-line options.</summary>
public class StartTests
{
    [Fact]
    public void UnsignedBuildExitsWith23()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Diagnostics.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        using Process p = Process.Start(start);
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(23, p.ExitCode);
    }

    [Fact]
    public void OptionsTakeTheirValueUnlessAnotherOptionFollows()
    {
        string o(string key) => UiText.BFe() + key;
        var args = new CommandLineArgs(new[] { o("Size"), "800x600", o("Theme"), o("Trace"), "a.txt", o("trace"), "b.txt", "stray" });
        Assert.Equal("800x600", args.GetOption("Size", "none"));
        Assert.True(args.HasOption("THEME"));
        Assert.Equal("default", args.GetOption("Theme", "default"));
        Assert.Equal("b.txt", args.GetOption("TRACE", "none"));
        Assert.False(args.HasOption("stray"));
        Assert.Equal("none", args.GetOption("Missing", "none"));
    }
}
