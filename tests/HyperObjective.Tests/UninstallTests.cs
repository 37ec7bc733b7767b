/*
 * Runs the built Uninstall.exe beside the test assembly with --inspect-uninstaller and checks the
 * PowerShell script it writes. The script must list twelve names with the main exe first and no
 * install marker, and must name the HyperObjectivePro Programs folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class UninstallCommandTests
{
    [Fact]
    public void InspectUninstallerWritesTheScriptForTheTwelveInstalledFiles()
    {
        using (var run = new ProcessRun())
        {
            var file = Path.Combine(run.Home, "uninstall.ps1");
            Assert.Equal(0, run.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe"), "--inspect-uninstaller", file));
            var script = File.ReadAllText(file);
            // Takes the comma list inside the $names = @(...) line, so each name keeps its single
            // quotes.
            var names = Regex.Match(script, @"\$names = @\((.*)\)").Groups[1].Value.Split(',');
            Assert.Equal(12, names.Length);
            Assert.Equal("'HyperObjective.exe'", names[0]);
            Assert.DoesNotContain("'.hyperobjective-install'", names);
            Assert.Contains(@"'Programs\HyperObjectivePro'", script);
        }
    }
}
