/*
 * Installs a desktop app for the current user from a zip embedded in this executable, or removes
 * it again. Before anything is written, the zip's SHA-256 and its exact list of entries are
 * checked, and the payload is then extracted into a per-user program folder. Start menu shortcuts,
 * an optional desktop shortcut and an uninstall entry under HKCU are created next. Main chooses
 * between verification, extraction to an empty folder, dumping the uninstall script, uninstalling,
 * or showing the setup window when no arguments are given. Install and uninstall share two rules:
 * the install folder must hold a marker file with fixed text, and no existing folder on its path
 * may be a reparse point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class Package
{
    internal const string Product = "NorvoDor Basic";
    /// <summary>
    /// EnsureOwned compares the trimmed marker file text with this value, and the uninstall script
    /// hard-codes the same text, so the two must change together.
    /// </summary>
    internal const string Marker = "NorvoDor.Windows/1";
    /// <summary>
    /// This key is relative to HKEY_CURRENT_USER, and the uninstall script repeats it literally.
    /// </summary>
    internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorvoDor";
    /// <summary>
    /// This is the exact allow-list of 13 names. ReadPayload requires the zip to hold these names
    /// and no others, EstimatedSize sums their installed sizes, and the uninstall script deletes
    /// each one except the marker, which it removes last.
    /// </summary>
    internal static readonly string[] Files = new[]
    {
        "NorvoDor.exe", "NorvoDor.exe.config", "Uninstall.exe", "Uninstall.exe.config",
        "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll",
        "app.ico", "WEBVIEW2-LICENSE.txt", "WEBVIEW2-NOTICE.txt", "README.txt", "AUTHENTICITY.txt", ".norvodor-install"
    };
    /// <summary>
    /// The path is recomputed on every access and lies under the user's local application data, so
    /// no elevation is needed.
    /// </summary>
    internal static string InstallPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NorvoDor"); } }
    internal static string StartMenuPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NorvoDor"); } }
    internal static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NorvoDor Basic.lnk"); } }
    /// <summary>
    /// Throws if the path or any existing ancestor is a junction or symbolic link. Levels that do
    /// not exist yet are skipped, so a folder that has not been created still passes when its
    /// existing parents are plain.
    /// </summary>
    internal static void EnsureNoReparse(string path)
    {
        var chain = Path.GetFullPath(path);
        // The walk goes from the full path up to the drive root through Parent. For example,
        // ...\Local\Programs\X checks X (if it exists), then Programs, Local, and so on up to C:\.
        for (var current = new DirectoryInfo(chain); current != null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("바로 가기 또는 연결된 폴더에는 설치하거나 삭제할 수 없습니다: " + current.FullName);
    }
    /// <summary>
    /// Precondition for overwriting a non-empty install folder and for uninstalling. The marker
    /// must exist as a regular file and its trimmed text must equal Marker, otherwise this throws.
    /// </summary>
    internal static void EnsureOwned()
    {
        EnsureNoReparse(InstallPath);
        var marker = Path.Combine(InstallPath, ".norvodor-install");
        if (!File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0 || File.ReadAllText(marker).Trim() != Marker)
            throw new IOException("설치 소유권을 확인할 수 없어 작업을 중단했습니다.");
    }
    /// <summary>
    /// Processes are matched by name first and then by exact main module path, so a same-named
    /// program elsewhere does not block. Each process handle is disposed through using.
    /// </summary>
    internal static void EnsureAppClosed()
    {
        var target = Path.Combine(InstallPath, "NorvoDor.exe");
        foreach (var process in Process.GetProcessesByName("NorvoDor"))
            using (process)
            {
                string path = null;
                // MainModule can throw for processes this one cannot inspect. The path then stays
                // null and that process is ignored.
                try { path = process.MainModule.FileName; }
                catch { }
                if (string.Equals(path, target, StringComparison.OrdinalIgnoreCase)) throw new IOException("실행 중인 NorvoDor Basic를 닫은 후 다시 시도해 주세요.");
            }
    }
    /// <summary>
    /// Returns the verified bytes so that Extract later works from the same buffer that was hashed,
    /// instead of reading the resource a second time.
    /// </summary>
    internal static byte[] ReadPayload()
    {
        byte[] bytes;
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var memory = new MemoryStream())
        {
            if (source == null) throw new IOException("설치 파일에 패키지가 없습니다.");
            source.CopyTo(memory); bytes = memory.ToArray();
            using (var hash = SHA256.Create())
            {
                // The hash becomes 64 lowercase hex characters without hyphens, and the comparison
                // is ordinal, so PayloadIntegrity.Sha256 must be stored in lowercase.
                var actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (actual != PayloadIntegrity.Sha256) throw new IOException("패키지 무결성 검증에 실패했습니다.");
            }
        }
        using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
        {
            // The equal count, membership in Files and no duplicates together prove the archive is
            // exactly the list. For example, 13 entries with one name repeated would pass the
            // count, but seen.Add rejects the repeat. The declared uncompressed size of each entry
            // is capped at 30,000,000 bytes.
            if (archive.Entries.Count != Files.Length) throw new IOException("패키지 파일 수가 올바르지 않습니다.");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in archive.Entries)
                if (!Files.Contains(entry.FullName, StringComparer.Ordinal) || !seen.Add(entry.FullName) || entry.Length > 30000000)
                    throw new IOException("허용되지 않은 패키지 항목: " + entry.FullName);
        }
        return bytes;
    }
    /// <summary>
    /// With install true, only InstallPath is accepted and existing files are overwritten. With
    /// install false, the folder must be empty or absent, and CreateNew throws on any file that
    /// already exists.
    /// </summary>
    internal static void Extract(byte[] payload, string destination, bool install)
    {
        var full = Path.GetFullPath(destination);
        // A trailing separator is dropped, except on a bare root, so the folder equals the
        // resolved parent of each entry below.
        if (full.Length > Path.GetPathRoot(full).Length) full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        EnsureNoReparse(full);
        if (install && !string.Equals(full, Path.GetFullPath(InstallPath), StringComparison.OrdinalIgnoreCase)) throw new IOException("설치 경로가 올바르지 않습니다.");
        // A non-empty install folder is overwritten only after the marker proves ownership. An
        // empty or absent folder skips the check, so a first install works before any marker
        // exists.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
        {
            if (!install) throw new IOException("검증용 추출 폴더는 비어 있어야 합니다.");
            EnsureOwned();
        }
        Directory.CreateDirectory(full);
        using (var archive = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read))
            foreach (var entry in archive.Entries)
            {
                var output = Path.Combine(full, entry.FullName);
                // The resolved parent of every entry must be the folder itself. For example,
                // "a\b.txt" resolves to a parent of full\a and is rejected, and the same happens
                // to names containing "..".
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(output)), full, StringComparison.OrdinalIgnoreCase)) throw new IOException("안전하지 않은 패키지 경로입니다.");
                // An existing linked file is refused, because writing to it would write to the
                // link's target.
                if (File.Exists(output) && (File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0) throw new IOException("연결된 파일을 덮어쓸 수 없습니다.");
                using (var source = entry.Open()) using (var target = new FileStream(output, install ? FileMode.Create : FileMode.CreateNew, FileAccess.Write)) source.CopyTo(target);
            }
    }
    /// <summary>
    /// Creates a .lnk file through the WScript.Shell COM object using late binding, so no interop
    /// assembly is needed. The working directory and icon always point into InstallPath, whatever
    /// the target is.
    /// </summary>
    internal static void Shortcut(string path, string target, string arguments)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(type);
        var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        var linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallPath });
        linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(InstallPath, "app.ico") + ",0" });
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }
    /// <summary>
    /// Deletes the shortcut only when its target is the installed executable. Linked or missing
    /// files are left alone, and any COM or IO failure is swallowed so that cleanup never aborts an
    /// install.
    /// </summary>
    internal static void RemoveLegacyShortcut(string path)
    {
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
        object shell = null, link = null;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            shell = Activator.CreateInstance(type);
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var target = link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string;
            if (string.Equals(target, Path.Combine(InstallPath, "NorvoDor.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(path);
        }
        catch (Exception) { }
        finally { if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// The steps run in order: running-app check, payload verification, extraction, shortcuts, and
    /// finally the registry. The uninstall entry is therefore written only after files and
    /// shortcuts succeed.
    /// </summary>
    internal static void Install(bool desktop)
    {
        EnsureAppClosed();
        var payload = ReadPayload();
        Extract(payload, InstallPath, true);
        // The Start menu folder is checked for links before it is created and before shortcuts are
        // saved inside it.
        EnsureNoReparse(StartMenuPath);
        Directory.CreateDirectory(StartMenuPath);
        Shortcut(Path.Combine(StartMenuPath, "NorvoDor Basic.lnk"), Path.Combine(InstallPath, "NorvoDor.exe"), "");
        Shortcut(Path.Combine(StartMenuPath, "제거.lnk"), Path.Combine(InstallPath, "Uninstall.exe"), "--uninstall");
        RemoveLegacyShortcut(Path.Combine(StartMenuPath, "하이퍼오브젝티브.lnk"));
        if (desktop)
        {
            Shortcut(DesktopLink, Path.Combine(InstallPath, "NorvoDor.exe"), "");
            RemoveLegacyShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "하이퍼오브젝티브.lnk"));
        }
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", "1.3.0");
            key.SetValue("Publisher", "NorvoDor");
            key.SetValue("InstallLocation", InstallPath);
            key.SetValue("DisplayIcon", Path.Combine(InstallPath, "NorvoDor.exe"));
            // The path is quoted because it may contain spaces. The --uninstall flag is the option
            // Main routes to Package.Uninstall.
            key.SetValue("UninstallString", "\"" + Path.Combine(InstallPath, "Uninstall.exe") + "\" --uninstall");
            key.SetValue("URLInfoAbout", "https://www.product.example/");
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // Installed bytes are summed and divided by 1024 to give kilobytes, for example
            // 3,500,000 bytes becomes 3417. Every listed file was just extracted, so each
            // FileInfo.Length finds its file.
            key.SetValue("EstimatedSize", (int)(Files.Sum(f => new FileInfo(Path.Combine(InstallPath, f)).Length) / 1024), Microsoft.Win32.RegistryValueKind.DWord);
        }
    }
    /// <summary>
    /// Builds the PowerShell removal script with the parent process id embedded. The marker is left
    /// out of the name list and deleted after all listed files, so a run that fails partway still
    /// leaves the marker for a later ownership check.
    /// </summary>
    internal static string UninstallScript(int parentId)
    {
        var names = string.Join(",", Files.Where(f => f != ".norvodor-install").Select(f => "'" + f + "'").ToArray());
        // With ErrorActionPreference Stop, any failing command jumps to the outer catch, which
        // reports the error in a message box. The root and menu folders are deleted
        // non-recursively and only when empty. The registry key is removed only if its
        // InstallLocation equals the resolved root.
        return @"$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Windows.Forms
try {
  Wait-Process -Id " + parentId + @" -ErrorAction SilentlyContinue
  $root = [IO.Path]::GetFullPath((Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs\NorvoDor'))
  $cursor = [IO.DirectoryInfo]::new($root)
  while ($null -ne $cursor) { if ($cursor.Exists -and ($cursor.Attributes -band [IO.FileAttributes]::ReparsePoint)) { throw 'Linked installation directory is unsafe.' }; $cursor = $cursor.Parent }
  $marker = Join-Path $root '.norvodor-install'
  if (!(Test-Path -LiteralPath $marker -PathType Leaf) -or ((Get-Item -LiteralPath $marker -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -or ([IO.File]::ReadAllText($marker).Trim() -ne 'NorvoDor.Windows/1')) { throw 'Installation ownership check failed.' }
  $names = @(" + names + @")
  foreach ($name in $names) {
    $file = Join-Path $root $name
    if (Test-Path -LiteralPath $file) {
      if ((Get-Item -LiteralPath $file -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) { throw 'Linked file is unsafe.' }
      if (!(Test-Path -LiteralPath $file -PathType Leaf)) { throw 'Unexpected directory in installation.' }
      Remove-Item -LiteralPath $file -Force
    }
  }
  Remove-Item -LiteralPath $marker -Force
  if ([IO.Directory]::GetFileSystemEntries($root).Length -eq 0) { [IO.Directory]::Delete($root, $false) }
  $menu = Join-Path ([Environment]::GetFolderPath('Programs')) 'NorvoDor'
  if ((Test-Path -LiteralPath $menu) -and !((Get-Item -LiteralPath $menu -Force).Attributes -band [IO.FileAttributes]::ReparsePoint)) {
    foreach ($name in @('NorvoDor Basic.lnk','제거.lnk')) { $link = Join-Path $menu $name; if (Test-Path -LiteralPath $link -PathType Leaf) { Remove-Item -LiteralPath $link -Force } }
    if ([IO.Directory]::GetFileSystemEntries($menu).Length -eq 0) { [IO.Directory]::Delete($menu, $false) }
  }
  $desktop = Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'NorvoDor Basic.lnk'
  if (Test-Path -LiteralPath $desktop -PathType Leaf) { Remove-Item -LiteralPath $desktop -Force }
  $reg = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\NorvoDor'
  if ((Test-Path -LiteralPath $reg) -and ((Get-ItemProperty -LiteralPath $reg).InstallLocation -eq $root)) { Remove-Item -LiteralPath $reg }
  [void][Windows.Forms.MessageBox]::Show('NorvoDor Basic가 제거되었습니다. 로그인 정보와 웹 프로필은 보존됩니다.','NorvoDor Basic')
} catch { [void][Windows.Forms.MessageBox]::Show(('제거를 완료하지 못했습니다. ' + $_.Exception.Message),'NorvoDor Basic') }
";
    }
    /// <summary>
    /// Ownership and the running-app check are confirmed before the user is asked. The script is
    /// Base64-encoded from UTF-16LE text, as -EncodedCommand expects, and run with the System32
    /// PowerShell by full path. This method returns without waiting, so the process can exit and
    /// the script's Wait-Process lets it delete Uninstall.exe.
    /// </summary>
    internal static void Uninstall()
    {
        EnsureOwned(); EnsureAppClosed();
        if (MessageBox.Show("NorvoDor Basic를 제거하시겠습니까?\n로그인 정보와 웹 프로필은 보존됩니다.", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var script = Convert.ToBase64String(Encoding.Unicode.GetBytes(UninstallScript(Process.GetCurrentProcess().Id)));
        var shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        Process.Start(new ProcessStartInfo(shell, "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + script)
        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }
}

internal static class SetupProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 2 && args[0] == "--inspect-uninstaller")
            {
                // Writes the generated uninstall script to the given path so it can be read
                // without running it.
                File.WriteAllText(args[1], Package.UninstallScript(12345), Encoding.UTF8);
                return 0;
            }
            if (args.Length > 0 && args[0] == "--verify-package")
            {
                Package.ReadPayload();
                // ReadPayload throws on any failed check, so this line is reached only after all
                // checks pass. The report file is written only when a path is given.
                if (args.Length == 2) File.WriteAllText(args[1], "PASS: embedded ZIP SHA-256, exact file allow-list, duplicates, and size limits.\r\nPayload SHA-256: " + PayloadIntegrity.Sha256 + "\r\nFiles: " + Package.Files.Length);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--extract-to")
            {
                // Uses install false, so any empty or absent folder is accepted and nothing
                // outside it is registered.
                Package.Extract(Package.ReadPayload(), args[1], false);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0] == "--uninstall")
            {
                Package.Uninstall();
                return 0;
            }
            // This check follows the four option branches, so any argument they did not handle is
            // refused.
            if (args.Length > 0) throw new ArgumentException("지원되지 않는 설치 옵션입니다.");
            Application.Run(new SetupWindow());
            return 0;
        }
        catch (Exception error)
        {
            // Only the three non-UI options return the full exception text on stderr with exit
            // code 1, which suits scripted use.
            if (args.Length > 0 && (args[0] == "--verify-package" || args[0] == "--extract-to" || args[0] == "--inspect-uninstaller"))
            {
                Console.Error.WriteLine(error.ToString());
                return 1;
            }
            MessageBox.Show(error.Message, "NorvoDor Basic", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/// <summary>
/// The setup dialog passes the desktop checkbox to Package.Install and uses the launch checkbox to
/// decide whether to start the app after a successful install.
/// </summary>
internal sealed class SetupWindow : Form
{
    readonly CheckBox desktop = new CheckBox { Text = "바탕 화면 바로 가기 만들기", Checked = true, AutoSize = true };
    readonly CheckBox launch = new CheckBox { Text = "설치 후 앱 실행", Checked = true, AutoSize = true };
    readonly Button install = new Button { Text = "설치", Width = 110, Height = 34 };
    readonly Label state = new Label { AutoSize = false, Width = 480, Height = 55 };
    internal SetupWindow()
    {
        Text = "NorvoDor Basic 설치";
        ClientSize = new Size(530, 410);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        // The window icon is taken from this executable, and the logo below reuses it as a bitmap.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var logo = new PictureBox { Left = 28, Top = 25, Width = 58, Height = 58, Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom };
        var title = new Label { Text = "NorvoDor Basic", Left = 100, Top = 25, Width = 400, Height = 35, Font = new Font("Segoe UI", 21, FontStyle.Bold) };
        var subtitle = new Label { Text = "Windows 데스크톱 앱 · 1.3.0 · x64", Left = 103, Top = 65, Width = 400, Height = 26 };
        var info = new Label { Text = "현재 사용자 계정에 설치합니다. 관리자 권한이 필요하지 않습니다.\nMicrosoft Edge WebView2 Runtime과 인터넷 연결이 필요합니다.\n이 설치 파일은 코드 서명되지 않았습니다.", Left = 28, Top = 112, Width = 480, Height = 78 };
        var location = new Label { Text = "설치 위치: " + Package.InstallPath, Left = 28, Top = 192, Width = 480, Height = 48, AutoEllipsis = true };
        desktop.Location = new Point(28, 250); launch.Location = new Point(28, 279); state.Location = new Point(28, 318);
        install.Location = new Point(388, 355);
        // Install runs on the UI thread, so Refresh repaints the status text before the blocking
        // call. On failure the button is enabled again so the user can retry. The app is launched
        // only after Install returns without error.
        install.Click += delegate
        {
            install.Enabled = false; state.Text = "설치 중…"; Refresh();
            try
            {
                Package.Install(desktop.Checked);
                if (launch.Checked) Process.Start(new ProcessStartInfo(Path.Combine(Package.InstallPath, "NorvoDor.exe")) { UseShellExecute = true });
                MessageBox.Show("설치가 완료되었습니다.", "NorvoDor Basic", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception error) { state.Text = "설치를 완료하지 못했습니다."; MessageBox.Show(error.Message, "NorvoDor Basic", MessageBoxButtons.OK, MessageBoxIcon.Error); install.Enabled = true; }
        };
        Controls.AddRange(new Control[] { logo, title, subtitle, info, location, desktop, launch, state, install });
        // Pressing Enter starts the install.
        AcceptButton = install;
    }
}
