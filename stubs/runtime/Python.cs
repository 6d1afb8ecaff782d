/*
 * Stand-in for the bundled Windows Python runtime (runtime/python.exe in the payload). It runs this
 * machine's python3 with the same arguments, lets stdout and stderr through and exits with python's
 * exit code. It is managed, so that Mono runs it from the extracted folder, where zip extraction
 * has dropped every run bit.
 */
using System.Diagnostics;
using System.Linq;

static class Python
{
    /// <summary>
    /// Mono splits `Arguments` by shell quoting rules, so each argument is quoted again with `"`
    /// and `\` escaped.
    /// </summary>
    static int Main(string[] args)
    {
        string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (Process python = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }))
        {
            python.WaitForExit();
            return python.ExitCode;
        }
    }
}
