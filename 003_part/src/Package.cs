/*
 * Holds the per-user install layout that install and uninstall share: the folder, Start menu and
 * desktop paths, the uninstall registry key, the list of shipped files and the marker text.
 * EnsureOwned first rejects reparse points on the install path and every existing ancestor. It
 * then requires a marker file that holds exactly Marker. EnsureAppClosed aborts while the
 * installed executable is running.
 */
using System;
using System.IO;

static partial class Package
{
    internal const string Product = "Hyper Objective Pro";
    internal const string Marker = "HyperObjectivePro.Windows/1";
    internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HyperObjectivePro";

    internal static string InstallPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "HyperObjectivePro"); }
    }

    internal static string StartMenuPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "HyperObjectivePro"); }
    }

    internal static string DesktopLink
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Hyper Objective Pro.lnk"); }
    }

    /// <summary>
    /// The last entry is the marker file that EnsureOwned reads. The uninstall script removes it
    /// from this list so that it is deleted only after every other file.
    /// </summary>
    internal static readonly string[] Files = new[] {
        "HyperObjective.exe", "HyperObjective.exe.config", "Uninstall.exe", "Uninstall.exe.config",
        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll",
        "app.ico", "WEBVIEW2-LICENSE.txt", "WEBVIEW2-NOTICE.txt", "README.txt", "AUTHENTICITY.txt", ".hyperobjective-install"
    };

    internal static void EnsureNoReparse(string path)
    {
        string full = Path.GetFullPath(path);
        // Walks up to the drive root, so a junction or symlink at any existing level stops the
        // operation, not just one at the leaf.
        for (var d = new DirectoryInfo(full); d != null; d = d.Parent)
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("바로 가기 또는 연결된 폴더에는 설치하거나 삭제할 수 없습니다: " + d.FullName);
    }

    internal static void EnsureOwned()
    {
        EnsureNoReparse(InstallPath);
        var marker = Path.Combine(InstallPath, ".hyperobjective-install");
        if (!File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 || File.ReadAllText(marker).Trim() != Marker)
            throw new IOException("설치 소유권을 확인할 수 없어 작업을 중단했습니다.");
    }

    internal static void EnsureAppClosed()
    {
        var expected = Path.Combine(InstallPath, "HyperObjective.exe");
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("HyperObjective")) using (p)
        {
            string path = null;
            // Reading MainModule can throw for processes this one cannot inspect. Their path stays
            // null, the comparison fails, and they are ignored.
            try { path = p.MainModule.FileName; } catch {}
            if (string.Equals(path, expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("실행 중인 Hyper Objective Pro를 닫은 후 다시 시도해 주세요.");
        }
    }
}
