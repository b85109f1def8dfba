internal static class Program
{
    [System.STAThread]
    private static int Main(string[] args) => Diagnostics.Launcher.Run(args);
}
