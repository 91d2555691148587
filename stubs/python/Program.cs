// Stand-in for the portable Python's python.exe and pythonw.exe, which can't be had here: it hands
// its arguments on to the machine's python3 and returns its exit code. The same build serves as
// both names; Mono runs it as a managed .exe.
using System.Diagnostics;
using System.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        var psi = new ProcessStartInfo("python3", string.Join(" ", args.Select(Quote))) { UseShellExecute = false };
        using var process = Process.Start(psi);
        process.WaitForExit();
        return process.ExitCode;
    }

    private static string Quote(string arg)
    {
        return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
    }
}
