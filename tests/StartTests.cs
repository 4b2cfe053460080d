/*
 * Checks the launcher's first screen and that the page's close message ends it: sign-in pane
 * shown, account menu hidden, the local account page loaded with its page bridge, and closed set
 * after close.
 */
using System.Windows.Forms;
using Xunit;

namespace MivaBex.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpensToTheSignInPaneWithTheLocalPageAndClosesOnItsCommand()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    Assert.True(h.Field<Panel>("loginPane").Visible);
                    Assert.False(h.Field<Control>("accountMenu").Visible);
                    Assert.Equal("https://launcher.mivabex.local/account.html", h.View.Source);
                    Assert.Contains("chrome.webview.postMessage", h.View.Document);
                    h.View.PostMessageFromPage("close");
                    await Harness.Until(() => h.Field<bool>("closed"));
                });
        }
    }
}
