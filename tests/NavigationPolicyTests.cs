/*
 * Checks NavigationPolicy's address tests directly, without a launcher: only the exact local page
 * addresses count as local, outside links open only when allowed, and only payment hosts count as
 * payment.
 */
using Xunit;

namespace MivaBex.Tests
{
    public class NavigationPolicyTests
    {
        [Fact]
        public void OnlyExactSecureAddressesLoadOpenOutsideOrCountAsPayment()
        {
            Assert.True(NavigationPolicy.IsLocalUiUri("https://launcher.mivabex.local/account.html"));
            Assert.True(NavigationPolicy.IsLocalUiUri("https://launcher.mivabex.local/hero.html?character=101&account=frostfang"));
            // Each refused address differs from an accepted one in one way: an extra or reordered
            // query, a leading zero, a two-letter account, an explicit port, plain http, a leading
            // space, a backslash, another host or another page.
            foreach (string refused in new[] { "https://launcher.mivabex.local/account.html?x=1", "https://launcher.mivabex.local/hero.html?character=0101&account=frostfang",
                "https://launcher.mivabex.local/hero.html?account=frostfang&character=101", "https://launcher.mivabex.local/hero.html?character=101&account=ab",
                "https://launcher.mivabex.local:443/account.html", "http://launcher.mivabex.local/account.html", " https://launcher.mivabex.local/account.html",
                "https://launcher.mivabex.local\\account.html", "https://launcher.game.example/account.html", "https://launcher.mivabex.local/other.html" })
                Assert.False(NavigationPolicy.IsLocalUiUri(refused), refused);
            Assert.True(NavigationPolicy.CanOpenExternal("https://docs.stripe.com/billing", true));
            Assert.False(NavigationPolicy.CanOpenExternal("https://docs.stripe.com/billing", false));
            // User info in the address, or a host that only begins with the allowed name, is
            // refused even when opening is allowed.
            Assert.False(NavigationPolicy.CanOpenExternal("https://user@docs.stripe.com/", true));
            Assert.False(NavigationPolicy.CanOpenExternal("https://stripe.com.example/", true));
            Assert.True(NavigationPolicy.IsPaymentUri("https://www.paypal.com/checkout"));
            Assert.False(NavigationPolicy.IsPaymentUri("https://docs.stripe.com/billing"));
        }
    }
}
