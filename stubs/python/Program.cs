// Stand-in for the portable Python's python.exe and pythonw.exe, which can't be had here: it hands
// its arguments on to the machine's python3 by becoming it (execvp), so that, as with the real
// python.exe, one process does the work and its exit code is returned. The same build serves as
// both names; Mono runs it as a managed .exe.
using System.Linq;
using System.Runtime.InteropServices;

internal static class Program
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        execvp("python3", new[] { "python3" }.Concat(args).Append(null).ToArray());
        return 127;
    }
}
