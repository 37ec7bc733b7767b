using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The process at the other end of an import pipe, proven to be the packaged Hako app. The process
/// handle is held until Dispose, so its id cannot be reused by another process meanwhile.
/// </summary>
internal sealed class HakoPeer : IDisposable {
    private const string FamilyName = "Hako_4sdaedqydyjdm";
    private const uint ProcessQueryLimitedInformation = 0x1000;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(SafeProcessHandle process, ref uint length, StringBuilder name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFullName(SafeProcessHandle process, ref uint length, StringBuilder name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagePathByFullName(string fullName, ref uint length, StringBuilder path);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder path, ref uint length);

    private readonly SafeProcessHandle process;
    private HakoPeer(SafeProcessHandle process) { this.process = process; }

    /// <summary>
    /// Only the Hako package's own executable qualifies. The path is compared as given, joined
    /// with '\', so "..\" segments never match.
    /// </summary>
    internal static bool ExpectedIdentity(string packageFamilyName, string installLocation, string imagePath) {
        return string.Equals(packageFamilyName, FamilyName, StringComparison.Ordinal) && !string.IsNullOrEmpty(installLocation) && imagePath != null &&
            string.Equals(imagePath, installLocation.TrimEnd('\\') + "\\Hako\\Hako.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null when the client cannot be identified, has no package, or is not the Hako app.
    /// </summary>
    internal static HakoPeer Authenticate(SafePipeHandle pipe) {
        SafeProcessHandle handle = null;
        try {
            uint id;
            if (!GetNamedPipeClientProcessId(pipe, out id)) return null;
            handle = OpenProcess(ProcessQueryLimitedInformation, false, id);
            if (handle == null || handle.IsInvalid) return null;
            // Every call returns 0 on success; APPMODEL_ERROR_NO_PACKAGE or any other code refuses.
            uint familyLength = 256, fullNameLength = 256, pathLength = 1024, imageLength = 1024;
            var family = new StringBuilder((int)familyLength);
            if (GetPackageFamilyName(handle, ref familyLength, family) != 0) return null;
            var fullName = new StringBuilder((int)fullNameLength);
            if (GetPackageFullName(handle, ref fullNameLength, fullName) != 0) return null;
            var path = new StringBuilder((int)pathLength);
            if (GetPackagePathByFullName(fullName.ToString(), ref pathLength, path) != 0) return null;
            var image = new StringBuilder((int)imageLength);
            if (!QueryFullProcessImageName(handle, 0, image, ref imageLength)) return null;
            if (!ExpectedIdentity(family.ToString(), path.ToString(), image.ToString())) return null;
            var peer = new HakoPeer(handle);
            handle = null;
            return peer;
        } catch {
            return null;
        } finally {
            if (handle != null) handle.Dispose();
        }
    }

    public void Dispose() { process.Dispose(); }
}
