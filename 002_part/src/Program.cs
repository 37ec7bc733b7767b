/*
 * Runs a Windows Forms desktop shell that shows one web app in a WebView2 control and keeps
 * navigation inside an allow-list of two HTTPS hosts. NativePolicy holds the URL rules, and
 * MainWindow checks them on every navigation, popup, permission request and web message; login
 * pages, download pages, the site root and any other URL go to the default browser instead.
 * Program allows one instance per user, and with --self-test it runs the policy checks and reports
 * on the WebView2 runtime instead of opening a window. MainWindow creates a HakoImportReceiver
 * once it is shown. It invalidates the receiver when the page, session or power state changes, and
 * lets it claim web messages before the login handler sees them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// URL rules shared by the window's event handlers and the self-test. Every predicate fails on
/// anything that is not an absolute URI, so a null or relative value is never accepted.
/// </summary>
internal static class NativePolicy {
  internal const string Home =
    "https://app.vendor.example/pro?source=windows&edition=pro";
  internal const string RuntimeDownload =
    "https://developer.microsoft.com/microsoft-edge/webview2/";

  /// <summary>
  /// A looser check than IsTrusted: any host and any port are allowed, but the scheme must be https
  /// and there must be no user info. OpenExternal uses it, so only https links ever reach the
  /// shell.
  /// </summary>
  internal static bool IsHttps(string value) {
    Uri uri;
    return Uri.TryCreate(value, UriKind.Absolute, out uri)
        && uri.Scheme == "https"
        && string.IsNullOrEmpty(uri.UserInfo);
  }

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

  /// <summary>
  /// The path must equal "/native-login" exactly and the query is ignored. So "...?token=example"
  /// matches, but "/native-login/other" does not.
  /// </summary>
  internal static bool IsLogin(string value) {
    return IsTrusted(value) && new Uri(value).AbsolutePath == "/native-login";
  }

  internal static bool IsDownload(string value) {
    return IsTrusted(value)
        && new Uri(value).AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal);
  }

  /// <summary>
  /// Hands the URL to the shell, which opens it in the default browser. Any non-https value is
  /// dropped silently, and a failure to start shows a message box instead of throwing.
  /// </summary>
  internal static void OpenExternal(string value) {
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

  /// <summary>
  /// Throws on the first case that breaks a rule: the trusted hosts, a list of near-miss URLs,
  /// exact login paths and the download prefix. Main turns the throw into exit code 1.
  /// </summary>
  internal static void SelfTest() {
    if (!IsTrusted(Home)
        || !IsTrusted("https://mirror.vendor.example/a")) {
      throw new Exception("Trusted URL test failed");
    }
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
  [DllImport("user32.dll")]
  static extern bool SetProcessDPIAware();
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

  [STAThread]
  static int Main(string[] args) {
    // Self-test mode never creates the window or the mutex. It exits with 0 on pass and 1 on
    // failure.
    if (args.Length > 0 && args[0] == "--self-test") {
      try {
        NativePolicy.SelfTest();
        if (NativePolicy.IsOtherEdition(NativePolicy.Home)
          || !NativePolicy.IsOtherEdition("https://app.vendor.example/")) {
          throw new Exception("Edition navigation policy failed");
        }
        HakoImportPolicy.SelfTest();
        HakoImportReceiver.SelfTest();
        string runtime;
        try {
          // This call throws WebView2RuntimeNotFoundException when no runtime is installed, and
          // that case is reported as text, not treated as a failure.
          runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
        } catch (WebView2RuntimeNotFoundException) {
          runtime = "Not installed: app will offer the official runtime download";
        }
        string ok =
          "PASS: navigation, native login, Hako import protocol and peer identity policy\r\n"
          + "WebView2 runtime: " + runtime
          + "\r\nx64 process: " + Environment.Is64BitProcess;
        // The report is written only when the second argument is a file path, and in that case a
        // failure writes the exception text to the same file.
        if (args.Length == 2) File.WriteAllText(args[1], ok);
        return 0;
      } catch (Exception error) {
        if (args.Length == 2) File.WriteAllText(args[1], error.ToString());
        return 1;
      }
    }
    bool created;
    // The mutex name includes the user's SID and uses the Local namespace, so each user in each
    // session can run one copy. When created is false, another copy already owns the name and this
    // one exits.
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
      if (singleton != null) singleton.Dispose();
    }
    return 0;
  }
}

sealed class MainWindow : Form {
  const uint NotifyForThisSession = 0;

  readonly WebView2 browser = new WebView2();
  readonly Panel offline = new Panel();
  readonly Label offlineText = new Label();
  readonly ToolStripStatusLabel status = new ToolStripStatusLabel("연결 중…");
  readonly ToolStripMenuItem back = new ToolStripMenuItem("뒤로");
  /// <summary>
  /// Records the last navigation that policy allowed. Reload, Home and "open in browser" all reuse
  /// it, and it starts at Home.
  /// </summary>
  string lastUrl = NativePolicy.Home;
  /// <summary>
  /// Guards InitializeBrowser against re-entry, since the Shown handler, the reload menu item and
  /// the retry button can all call it.
  /// </summary>
  bool initializing;
  /// <summary>
  /// Set once the runtime is found to be missing. After that, Retry opens the runtime download page
  /// instead of retrying.
  /// </summary>
  bool runtimeMissing;
  HakoImportReceiver hakoImports;

  internal MainWindow() {
    Text = "Hyper Objective Pro";
    MinimumSize = new Size(760, 600);
    Size = new Size(1280, 900);
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Segoe UI", 10f);
    BackColor = Color.FromArgb(245, 247, 250);
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    var menu = new MenuStrip();
    back.ShortcutKeys = Keys.Alt | Keys.Left;
    // Every browser action checks CoreWebView2 for null, because the menu works before
    // initialization has finished or after it has failed.
    back.Click += (_, __) => { if (browser.CoreWebView2 != null && browser.CanGoBack) browser.GoBack(); };
    var reload = new ToolStripMenuItem("새로고침");
    reload.ShortcutKeys = Keys.Control | Keys.R;
    reload.Click += async (_, __) => await Retry();
    var home = new ToolStripMenuItem("홈");
    home.Click += (_, __) => { lastUrl = NativePolicy.Home; if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(lastUrl); };
    var external = new ToolStripMenuItem("브라우저에서 열기");
    external.Click += (_, __) => NativePolicy.OpenExternal(lastUrl);
    var about = new ToolStripMenuItem("정보");
    about.Click += (_, __) => MessageBox.Show("Hyper Objective Pro 1.3.0 (Windows x64)\nMicrosoft Edge WebView2 기반 데스크톱 앱\n\nGoogle 로그인은 기본 브라우저에서 진행됩니다.\n이 배포본은 코드 서명되지 않았습니다.",
      Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    menu.Items.AddRange(new ToolStripItem[] { back, reload, home, external, about });
    MainMenuStrip = menu;

    var bar = new StatusStrip();
    bar.Items.Add(status);

    browser.Dock = DockStyle.Fill;
    offline.Dock = DockStyle.Fill;
    offline.BackColor = BackColor;
    offline.Visible = false;

    var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(50) };
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
    var title = new Label { Text = "Hyper Objective Pro", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomCenter, Font = new Font("Segoe UI", 22f, FontStyle.Bold) };
    offlineText.Dock = DockStyle.Fill;
    offlineText.TextAlign = ContentAlignment.MiddleCenter;
    var retry = new Button { Text = "다시 시도", AutoSize = true, Anchor = AnchorStyles.Top, Padding = new Padding(20, 8, 20, 8) };
    retry.Click += async (_, __) => await Retry();
    layout.Controls.Add(title, 0, 0);
    layout.Controls.Add(offlineText, 0, 1);
    layout.Controls.Add(retry, 0, 2);
    offline.Controls.Add(layout);

    // The menu and status strip are added last, so they claim the top and bottom edges first, and
    // the two fill controls share what remains. The browser sits in front, and the hidden offline
    // panel is raised by ShowOffline.
    Controls.Add(browser);
    Controls.Add(offline);
    Controls.Add(bar);
    Controls.Add(menu);

    Shown += async (_, __) => {
      // Created in Shown because the window handle must exist. The receiver counts the target as
      // ready only while the current page is trusted, and it replies by posting JSON into that
      // page.
      hakoImports = new HakoImportReceiver(this, () => browser.CoreWebView2 != null && NativePolicy.IsTrusted(browser.CoreWebView2.Source), message => {
        browser.CoreWebView2?.PostWebMessageAsJson(message);
      }, null);
      // Registers the handle so that WndProc receives session-change messages. FormClosed undoes
      // this registration and disposes the receiver.
      WTSRegisterSessionNotification(Handle, NotifyForThisSession);
      hakoImports.Start();
      await InitializeBrowser();
    };
    FormClosed += (_, __) => {
      WTSUnRegisterSessionNotification(Handle);
      hakoImports?.Dispose();
    };
  }

  protected override void WndProc(ref Message message) {
    if (hakoImports != null) {
      const int wmWtsSessionChange = 0x02B1;
      const int wmQueryEndSession = 0x0011;
      const int wmPowerBroadcast = 0x0218;
      const int pbtApmSuspend = 4;
      // Session-change codes 7, 2 and 4, a suspend broadcast, and an end-session query all cancel
      // pending imports. Session code 8 and power codes 7 and 0x12 make the receiver refresh.
      // Nothing happens before the receiver exists.
      if ((message.Msg == wmWtsSessionChange && (message.WParam.ToInt32() == 7 || message.WParam.ToInt32() == 2 || message.WParam.ToInt32() == 4)) ||
          (message.Msg == wmPowerBroadcast && message.WParam.ToInt32() == pbtApmSuspend) ||
          message.Msg == wmQueryEndSession) {
        hakoImports.Invalidate("CANCELLED");
      } else if ((message.Msg == wmWtsSessionChange && message.WParam.ToInt32() == 8) ||
                 (message.Msg == wmPowerBroadcast && (message.WParam.ToInt32() == 7 || message.WParam.ToInt32() == 0x12))) {
        hakoImports.Refresh();
      }
    }
    base.WndProc(ref message);
  }

  [DllImport("wtsapi32.dll")]
  static extern bool WTSRegisterSessionNotification(IntPtr window, uint flags);
  [DllImport("wtsapi32.dll")]
  static extern bool WTSUnRegisterSessionNotification(IntPtr window);
  /// <summary>
  /// Any pending import is invalidated before the panel covers the page, because the page can no
  /// longer answer.
  /// </summary>
  void ShowOffline(string message) {
    hakoImports?.Invalidate("TARGET_NOT_READY");
    offlineText.Text = message;
    offline.Visible = true;
    offline.BringToFront();
    status.Text = "연결되지 않음";
  }

  /// <summary>
  /// If the core exists, Retry navigates back to lastUrl. If initialization never succeeded, it
  /// starts initialization again.
  /// </summary>
  async Task Retry() {
    if (runtimeMissing) {
      NativePolicy.OpenExternal(NativePolicy.RuntimeDownload);
      return;
    }
    offline.Visible = false;
    if (browser.CoreWebView2 == null) await InitializeBrowser();
    else browser.CoreWebView2.Navigate(lastUrl);
  }

  async Task InitializeBrowser() {
    if (initializing) return;
    initializing = true;
    try {
      // Called first so that a missing runtime throws WebView2RuntimeNotFoundException before the
      // environment is created. The version string itself is not used.
      var runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
      // Browser profile data is kept per user under LocalApplicationData.
      var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HyperObjectivePro", "WebView2");
      var environment = await CoreWebView2Environment.CreateAsync(null, data, null);
      await browser.EnsureCoreWebView2Async(environment);
      var core = browser.CoreWebView2;
      core.Settings.UserAgent += " HyperObjectiveNative/1.2 Windows";
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      // Every navigation, including a cancelled one, first invalidates pending imports with
      // TARGET_CHANGED.
      core.NavigationStarting += (_, e) => {
        hakoImports?.Invalidate("TARGET_CHANGED");
        // Untrusted, login, download and root-path URLs are cancelled and passed outward. For
        // example, a trusted "/native-login?token=x" URL opens in the default browser, and a
        // non-https URL is simply dropped by OpenExternal.
        if (!NativePolicy.IsTrusted(e.Uri) || NativePolicy.IsLogin(e.Uri) || NativePolicy.IsDownload(e.Uri) || NativePolicy.IsOtherEdition(e.Uri)) {
          e.Cancel = true;
          NativePolicy.OpenExternal(e.Uri);
        } else {
          lastUrl = e.Uri;
          offline.Visible = false;
          status.Text = "불러오는 중…";
        }
      };
      // Popups never open in the app; every one goes to OpenExternal.
      core.NewWindowRequested += (_, e) => { e.Handled = true; NativePolicy.OpenExternal(e.Uri); };
      // OperationCanceled is skipped, so navigations cancelled by the handler above do not bring
      // up the offline panel.
      core.NavigationCompleted += (_, e) => {
        back.Enabled = core.CanGoBack;
        if (e.IsSuccess) {
          offline.Visible = false;
          status.Text = "Hyper Objective Pro";
        } else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
          ShowOffline("페이지에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.\n" + e.WebErrorStatus);
        }
      };
      core.HistoryChanged += (_, __) => back.Enabled = core.CanGoBack;
      // Only clipboard-read requests are decided here. They are allowed when both the requesting
      // URI and the current page are trusted; other permission kinds keep the default handling.
      core.PermissionRequested += (_, e) => {
        if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead) {
          e.State = NativePolicy.IsTrusted(e.Uri) && NativePolicy.IsTrusted(core.Source)
            ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
          e.Handled = true;
        }
      };
      // Both the message's own source and the page currently shown must be trusted, or the message
      // is ignored.
      core.WebMessageReceived += (_, e) => {
        if (!NativePolicy.IsTrusted(e.Source) || !NativePolicy.IsTrusted(core.Source)) return;
        try {
          // 대용량 JSON 공격으로 앱 UI 스레드를 점유하지 못하게 한다.
          if (e.WebMessageAsJson.Length > 16 * 1024) return;
          // The import receiver gets the parsed envelope first. Only if it declines is the message
          // checked as a login request.
          var envelope = HakoImportPolicy.Parse(e.WebMessageAsJson);
          if (hakoImports != null && hakoImports.OnWebMessage(envelope)) return;
          // This handles the message shape that openLogin in the injected script sends. The URL
          // must pass IsLogin, so it is a trusted "/native-login" address.
          if (envelope != null && envelope.TryGetValue("type", out var type) && (type as string) == "login" &&
              envelope.TryGetValue("url", out var url) && NativePolicy.IsLogin(url as string)) {
            NativePolicy.OpenExternal((string)url);
          }
        } catch (ArgumentException) { } catch (InvalidOperationException) { } catch (InvalidDataException) { }
      };
      // A crashed browser process leaves the page unusable, so the offline panel is shown, which
      // also cancels pending imports.
      core.ProcessFailed += (_, __) => ShowOffline("화면을 불러오는 중 문제가 발생했습니다. 앱을 닫고 다시 실행해 주세요.");
      // The script mirrors IsTrusted: top frame only, https, no explicit port, and one of the two
      // hosts. It defines a frozen, non-writable, non-configurable bridge object, so page scripts
      // cannot replace it.
      await core.AddScriptToExecuteOnDocumentCreatedAsync("(() => { if (window !== window.top || location.protocol !== 'https:' || location.port || !['app.vendor.example','mirror.vendor.example'].includes(location.hostname)) return; Object.defineProperty(window, 'HyperObjectiveNative', { value: Object.freeze({ platform: 'windows', version: '1.2', importTranscript: true, openLogin: function(url) { window.chrome.webview.postMessage({ type: 'login', url: String(url) }); } }), writable: false, configurable: false }); })();");
      core.Navigate(lastUrl);
    } catch (WebView2RuntimeNotFoundException) {
      // The flag makes later Retry clicks open the download page. Only a "Yes" in the dialog opens
      // it right away.
      runtimeMissing = true;
      ShowOffline("Microsoft Edge WebView2 Runtime이 필요합니다.\n아래 버튼을 누르면 Microsoft 공식 다운로드 페이지가 열립니다.");
      if (MessageBox.Show("Microsoft Edge WebView2 Runtime이 필요합니다.\nMicrosoft 공식 다운로드 페이지를 여시겠습니까?\n설치를 마친 뒤 이 앱을 다시 실행해 주세요.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
        NativePolicy.OpenExternal(NativePolicy.RuntimeDownload);
      }
    } catch (Exception e) {
      // Any other startup failure leaves initializing reset by the finally block, so Retry can try
      // again.
      ShowOffline("앱을 시작할 수 없습니다. 다시 시도해 주세요.\n" + e.Message);
    } finally { initializing = false; }
  }
}
