/*
 * Checks that a new MainWindow starts at NativePolicy.Home and that its "홈" menu item sets the
 * private lastUrl field back to Home from another trusted page.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests {
    [Fact]
    public void TheWindowStartsAtAndReturnsToTheHomeItsPolicyKeepsInTheApp() {
        var lastUrl = typeof(MainWindow).GetField("lastUrl", BindingFlags.NonPublic | BindingFlags.Instance);
        using (var window = new MainWindow()) {
            Assert.Equal(NativePolicy.Home, lastUrl.GetValue(window));
            lastUrl.SetValue(window, "https://mirror.vendor.example/pro");
            window.MainMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "홈").PerformClick();
            Assert.Equal(NativePolicy.Home, lastUrl.GetValue(window));
        }
    }
}
