/*
 * Runs the setup program itself through ProcessRun with its verify, extract and
 * uninstaller-inspect switches, then calls Package directly to check extraction and folder
 * ownership. PackageTests points XDG_DATA_HOME at a temporary folder for each instance, so
 * Package.InstallPath follows it and the folder is deleted afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class SetupCommandTests
{
    /// <summary>
    /// The assembly that defines Package is the setup program, so its path is what ProcessRun
    /// starts.
    /// </summary>
    static readonly string Setup = typeof(Package).Assembly.Location;

    [Fact]
    public void VerifyPackageReportsTheEmbeddedHashAndThirteenFiles()
    {
        using (var run = new ProcessRun())
        {
            var report = Path.Combine(run.Home, "report.txt");
            Assert.Equal(0, run.Run(Setup, "--verify-package", report));
            var text = File.ReadAllText(report);
            Assert.Matches("^[0-9a-f]{64}$", PayloadIntegrity.Sha256);
            Assert.Contains("Payload SHA-256: " + PayloadIntegrity.Sha256, text);
            // Thirteen is the twelve installed files plus the install marker, which the
            // uninstaller script leaves out.
            Assert.Contains("Files: 13", text);
        }
    }

    [Fact]
    public void ExtractToCopiesThePayloadIntoAnEmptyFolderAndNeverOverAFile()
    {
        using (var run = new ProcessRun())
        {
            var target = Path.Combine(run.Home, "copy");
            Assert.Equal(0, run.Run(Setup, "--extract-to", target));
            Assert.Equal(Package.Files.OrderBy(f => f, StringComparer.Ordinal), Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal("NorvoDor.Windows/1", File.ReadAllText(Path.Combine(target, ".norvodor-install")).Trim());
            // A second extract into the now non-empty folder exits with 1 and writes its message
            // to standard error, which ProcessRun keeps in Error.
            Assert.Equal(1, run.Run(Setup, "--extract-to", target));
            Assert.Contains("검증용 추출 폴더는 비어 있어야 합니다.", run.Error);
        }
    }

    [Fact]
    public void InspectUninstallerWritesAScriptForTheTwelveInstalledFiles()
    {
        using (var run = new ProcessRun())
        {
            var file = Path.Combine(run.Home, "uninstall.ps1");
            Assert.Equal(0, run.Run(Setup, "--inspect-uninstaller", file));
            var script = File.ReadAllText(file);
            var names = Regex.Match(script, @"\$names = @\((.*)\)").Groups[1].Value.Split(',');
            // Order matters here: the names must follow Package.Files in sequence, without the
            // marker.
            Assert.Equal(Package.Files.Where(f => f != ".norvodor-install").Select(f => "'" + f + "'"), names);
            Assert.Equal(12, names.Length);
            Assert.Contains(@"'Programs\NorvoDor'", script);
        }
    }
}

// The install folder follows XDG_DATA_HOME here, so these tests point it at a temporary folder.
public class PackageTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "norvodor-test-" + Guid.NewGuid().ToString("N"));

    public PackageTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }

    public void Dispose()
    {
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    static byte[] Zip(params string[] names)
    {
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps memory usable after the archive is disposed. Disposing the archive
            // first writes the zip's central directory, so ToArray reads a complete zip.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var name in names)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("new " + name);
            return memory.ToArray();
        }
    }

    [Fact]
    public void InstallExtractsOnlyIntoTheInstallPathAndOverwritesAnOwnedFolder()
    {
        var payload = Zip("NorvoDor.exe", ".norvodor-install");
        // In install mode the target must be Package.InstallPath. A folder holding files but no
        // marker is also refused, and the overwrite goes ahead only once the marker is written.
        Assert.Throws<IOException>(() => Package.Extract(payload, Path.Combine(data, "elsewhere"), true));
        Directory.CreateDirectory(Package.InstallPath);
        File.WriteAllText(Path.Combine(Package.InstallPath, "NorvoDor.exe"), "old");
        Assert.Throws<IOException>(() => Package.Extract(payload, Package.InstallPath, true));
        File.WriteAllText(Path.Combine(Package.InstallPath, ".norvodor-install"), "NorvoDor.Windows/1");
        Package.Extract(payload, Package.InstallPath, true);
        Assert.Equal("new NorvoDor.exe", File.ReadAllText(Path.Combine(Package.InstallPath, "NorvoDor.exe")));
    }

    [Fact]
    public void ExtractRefusesEntriesOutsideTheFolderOrInASubfolder()
    {
        Assert.Throws<IOException>(() => Package.Extract(Zip("../outside.txt"), Path.Combine(data, "a"), false));
        // The refused entry leaves no file outside the target.
        Assert.False(File.Exists(Path.Combine(data, "outside.txt")));
        Assert.Throws<IOException>(() => Package.Extract(Zip("sub/inside.txt"), Path.Combine(data, "b"), false));
    }

    [Fact]
    public void EnsureOwnedRefusesAMissingOrWrongMarker()
    {
        Directory.CreateDirectory(Package.InstallPath);
        Assert.Throws<IOException>(() => Package.EnsureOwned());
        File.WriteAllText(Path.Combine(Package.InstallPath, ".norvodor-install"), "HyperObjectivePro.Windows/1");
        Assert.Throws<IOException>(() => Package.EnsureOwned());
        File.WriteAllText(Path.Combine(Package.InstallPath, ".norvodor-install"), "NorvoDor.Windows/1\r\n");
        // The marker text is compared after trimming, so a trailing CRLF still passes while
        // another product's marker fails.
        Package.EnsureOwned();
    }
}
