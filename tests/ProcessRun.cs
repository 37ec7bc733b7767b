using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Runs a built program of the distribution as its user does, with its home and data folders in
/// a temporary folder: the exe itself on Windows, through mono elsewhere.
/// </summary>
internal sealed class ProcessRun : IDisposable
{
    internal readonly string Home = Path.Combine(Path.GetTempPath(), "distribution-test-" + Guid.NewGuid().ToString("N"));
    internal string Error;

    internal ProcessRun() { Directory.CreateDirectory(Home); }

    internal int Run(string exe, params string[] args)
    {
        var arguments = string.Join(" ", args.Select(a => "\"" + a + "\"").ToArray());
        var mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
        { UseShellExecute = false, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        using (var process = Process.Start(start))
        {
            Error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public void Dispose() { Directory.Delete(Home, true); }
}
