using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class NativePolicy {
  internal const string Home =
    "https://app.vendor.example/pro?source=windows&edition=pro";
  internal const string RuntimeDownload =
    "https://developer.microsoft.com/microsoft-edge/webview2/";

  internal static bool IsHttps(string value) {
    Uri uri;
    return Uri.TryCreate(value, UriKind.Absolute, out uri)
        && uri.Scheme == "https"
        && string.IsNullOrEmpty(uri.UserInfo);
  }

  /// <summary>
  /// Accepts only https on the default port with no user info, and the host must equal one of two
  /// names exactly, so a lookalike suffix such as "app.vendor.example.evil.test" fails.
  /// </summary>
  internal static bool IsTrusted(string value) {
    Uri uri;
    return Uri.TryCreate(value, UriKind.Absolute, out uri)
        && uri.Scheme == "https"
        && uri.Port == 443
        && string.IsNullOrEmpty(uri.UserInfo)
        && (string.Equals(uri.Host, "app.vendor.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(
              uri.Host,
              "mirror.vendor.example",
              StringComparison.OrdinalIgnoreCase
            ));
  }

  internal static bool IsOtherEdition(string value) {
    return IsTrusted(value)
        && new Uri(value).AbsolutePath.TrimEnd('/') == "";
  }

  internal static bool IsLogin(string value) {
    // Exact path match: "/native-login/other" and a trailing slash are both rejected, while the
    // query string is ignored.
    return IsTrusted(value) && new Uri(value).AbsolutePath == "/native-login";
  }

  internal static bool IsDownload(string value) {
    return IsTrusted(value)
        && new Uri(value).AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal);
  }

  internal static void OpenExternal(string value) {
    // Only https addresses reach the shell, so file:, javascript: and other schemes are never
    // handed to Process.Start.
    if (!IsHttps(value)) return;
    try {
      Process.Start(new ProcessStartInfo(value) { UseShellExecute = true });
    } catch (Exception error) {
      MessageBox.Show(
        "기본 브라우저를 열 수 없습니다.\n" + error.Message,
        "Hyper Objective Pro"
      );
    }
  }

  internal static void SelfTest() {
    if (!IsTrusted(Home)
        || !IsTrusted("https://mirror.vendor.example/a")) {
      throw new Exception("Trusted URL test failed");
    }
    // Each entry must be refused by a different check: scheme, host suffix, port, user info,
    // non-web schemes and a foreign host.
    string[] unsafeUrls = {
      "http://app.vendor.example",
      "https://app.vendor.example.evil.test",
      "https://app.vendor.example:444",
      "https://evil.test@app.vendor.example",
      "file:///C:/Windows", "javascript:alert(1)",
      "https://accounts.google.com"
    };
    foreach (string url in unsafeUrls) {
      if (IsTrusted(url)) throw new Exception("Unsafe trusted URL: " + url);
    }
    if (!IsLogin("https://app.vendor.example/native-login?token=example")
        || IsLogin(Home)
        || IsLogin("https://evil.test/native-login")
        || IsLogin("https://app.vendor.example/native-login/other")) {
      throw new Exception("Login URL test failed");
    }
    if (!IsDownload("https://app.vendor.example/downloads/HyperObjective-Setup-1.3.0-x64.exe")
        || IsDownload(Home)) {
      throw new Exception("Download URL test failed");
    }
  }
}

internal static class Program {
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool SetProcessDPIAware();
  [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

  [STAThread]
  static int Main(string[] args) {
    // Test mode returns 0 on pass and 1 on failure, and writes the report only when a second
    // argument gives the output path.
    if (args.Length > 0 && args[0] == "--self-test") {
      try {
        NativePolicy.SelfTest();
        if (NativePolicy.IsOtherEdition("https://app.vendor.example/pro?source=windows&edition=pro")
          || !NativePolicy.IsOtherEdition("https://app.vendor.example/")) {
          throw new Exception("Edition navigation policy failed");
        }
        HakoImportPolicy.SelfTest();
        HakoImportReceiver.SelfTest();
        string runtime;
        // A missing runtime is reported instead of failing, since the app still offers the runtime
        // download in that case.
        try {
          runtime = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
        } catch (
          Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
        ) {
          runtime = "Not installed: app will offer the official runtime download";
        }
        string ok =
          "PASS: navigation, native login, Hako import protocol and peer identity policy\r\n"
          + "WebView2 runtime: " + runtime
          + "\r\nx64 process: " + Environment.Is64BitProcess;
        if (args.Length == 2) File.WriteAllText(args[1], ok);
        return 0;
      } catch (Exception error) {
        if (args.Length == 2) File.WriteAllText(args[1], error.ToString());
        return 1;
      }
    }
    bool created;
    // The mutex name carries the user's SID in the session-local namespace, so each user gets one
    // copy without blocking other users.
    string sid = WindowsIdentity.GetCurrent().User.Value;
    Mutex singleton = new Mutex(true, "Local\\HyperObjectiveProDesktop-" + sid, out created);
    try {
      if (!created) {
        MessageBox.Show("Hyper Objective Pro가 이미 실행 중입니다.", "Hyper Objective Pro");
        return 0;
      }
      SetProcessDPIAware();
      SetCurrentProcessExplicitAppUserModelID("LorveVel.HyperObjective.Pro");
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainWindow());
    } finally {
      // Disposal happens after Application.Run returns, so the mutex stays held for the whole time
      // the window is open.
      if (singleton != null) singleton.Dispose();
    }
    return 0;
  }
}
