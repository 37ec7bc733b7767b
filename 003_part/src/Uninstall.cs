/*
 * Removes the install through a hidden PowerShell process, so the uninstaller's own files can be
 * deleted after it exits. Uninstall checks ownership and that the app is closed, then asks for
 * confirmation. It then builds the script with its own process id and launches it without waiting.
 * The script waits for that process to exit before deleting anything and reports the result in a
 * message box.
 */
using System;
using System.Text;
using System.Windows.Forms;

static partial class Package
{
    internal static string UninstallScript(int parentId)
    {
        // Builds the body of a PowerShell array such as
        // 'HyperObjective.exe','HyperObjective.exe.config',... from every shipped name except the
        // marker. The script deletes the marker separately after the loop, so a failure midway
        // leaves it in place and a later ownership check still passes.
        string files = string.Join(",", Array.ConvertAll(Array.FindAll(Files, f => f != ".hyperobjective-install"), f => "'" + f + "'"));
        // The script repeats the reparse and marker checks just before deleting. Each existing
        // entry must be a plain file, not a link or directory, before it is removed. Folders are
        // deleted non-recursively and only once empty. The registry key is removed only when its
        // InstallLocation equals the computed root.
        return @"$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Windows.Forms
try {
  Wait-Process -Id " + parentId + @" -ErrorAction SilentlyContinue
  $root = [IO.Path]::GetFullPath((Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs\HyperObjectivePro'))
  $cursor = [IO.DirectoryInfo]::new($root)
  while ($null -ne $cursor) { if ($cursor.Exists -and ($cursor.Attributes -band [IO.FileAttributes]::ReparsePoint)) { throw 'Linked installation directory is unsafe.' }; $cursor = $cursor.Parent }
  $marker = Join-Path $root '.hyperobjective-install'
  if (!(Test-Path -LiteralPath $marker -PathType Leaf) -or ((Get-Item -LiteralPath $marker -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -or ([IO.File]::ReadAllText($marker).Trim() -ne 'HyperObjectivePro.Windows/1')) { throw 'Installation ownership check failed.' }
  $names = @(" + files + @")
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
  $menu = Join-Path ([Environment]::GetFolderPath('Programs')) 'HyperObjectivePro'
  if ((Test-Path -LiteralPath $menu) -and !((Get-Item -LiteralPath $menu -Force).Attributes -band [IO.FileAttributes]::ReparsePoint)) {
    foreach ($name in @('Hyper Objective Pro.lnk','제거.lnk')) { $link = Join-Path $menu $name; if (Test-Path -LiteralPath $link -PathType Leaf) { Remove-Item -LiteralPath $link -Force } }
    if ([IO.Directory]::GetFileSystemEntries($menu).Length -eq 0) { [IO.Directory]::Delete($menu, $false) }
  }
  $desktop = Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'Hyper Objective Pro.lnk'
  if (Test-Path -LiteralPath $desktop -PathType Leaf) { Remove-Item -LiteralPath $desktop -Force }
  $reg = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\HyperObjectivePro'
  if ((Test-Path -LiteralPath $reg) -and ((Get-ItemProperty -LiteralPath $reg).InstallLocation -eq $root)) { Remove-Item -LiteralPath $reg }
  [void][Windows.Forms.MessageBox]::Show('Hyper Objective Pro가 제거되었습니다. 로그인 정보와 웹 프로필은 보존됩니다.','Hyper Objective Pro')
} catch { [void][Windows.Forms.MessageBox]::Show(('제거를 완료하지 못했습니다. ' + $_.Exception.Message),'Hyper Objective Pro') }
";
    }

    internal static void Uninstall()
    {
        EnsureOwned(); EnsureAppClosed();
        if (MessageBox.Show("Hyper Objective Pro를 제거하시겠습니까?\n로그인 정보와 웹 프로필은 보존됩니다.", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Encoding.Unicode gives the UTF-16LE bytes that -EncodedCommand expects, so the script's
        // many quotes need no escaping on the command line.
        string script = Convert.ToBase64String(Encoding.Unicode.GetBytes(UninstallScript(System.Diagnostics.Process.GetCurrentProcess().Id)));
        string shell = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(shell, "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + script) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
    }
}

static class UninstallProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 2 && args[0] == "--inspect-uninstaller")
            {
                // Writes the generated script, built with process id 12345, to the given path as
                // UTF-8 and exits 0 without checking or touching the install.
                System.IO.File.WriteAllText(args[1], Package.UninstallScript(12345), Encoding.UTF8); return 0;
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Package.Uninstall(); return 0;
        }
        catch (Exception ex)
        {
            // With one of these flags, the full exception goes to standard error for a console
            // caller. Otherwise only the message is shown in a dialog. Both paths return 1.
            if (args.Length > 0 && (args[0] == "--verify-package" || args[0] == "--extract-to" || args[0] == "--inspect-uninstaller")) { Console.Error.WriteLine(ex); return 1; }
            MessageBox.Show(ex.Message, Package.Product, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1;
        }
    }
}
