using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MivaBex.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Casts the list stored under name in a panel to dictionaries. A missing key throws
        /// KeyNotFoundException, and a list entry that is not a Dictionary&lt;string, object&gt;
        /// throws InvalidCastException.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> panel, string name)
        {
            return ((IEnumerable)panel[name]).Cast<Dictionary<string, object>>();
        }

        [Fact]
        public void SignInShowsTheAccountMenuAndPanel()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    Assert.True(h.Field<Control>("accountMenu").Visible);
                    Assert.False(h.Field<Panel>("loginPane").Visible);
                    Assert.Equal("account", h.Panel["section"]);
                    Assert.Equal("Your realm", h.Panel["title"]);
                    // The realm builds this row from the game account whose active flag is set.
                    // After the default sign-in, that account must be frostfang.
                    Assert.Contains(Items(h.Panel, "rows"), row => (string)row["label"] == "Active game account" && (string)row["value"] == "frostfang");
                    // The page announcing "panelready:" must make the launcher post exactly one
                    // more message to the page, and the panel must keep its title, so the current
                    // panel is sent again rather than another one loaded.
                    int posted = h.View.PostedMessages.Count;
                    h.View.PostMessageFromPage("panelready:");
                    Assert.Equal(posted + 1, h.View.PostedMessages.Count);
                    Assert.Equal("Your realm", h.Panel["title"]);
                });
        }

        [Fact]
        public void SignInRefusalsKeepThePane()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn("frostfang", "wrong1");
                    Assert.Equal("Wrong account or password.", h.Notice);
                    Assert.True(h.Field<Panel>("loginPane").Visible);
                    // The notice is not the realm's refusal text. The launcher produces it for the
                    // three-letter name, and the account stays signed out.
                    await h.SignIn("fro", "winter1");
                    Assert.Equal("Enter your account and password.", h.Notice);
                    Assert.False(h.Field<bool>("signedIn"));
                });
        }

        [Fact]
        public void EveryMenuSectionAndPageSectionLoadsItsPanelFromTheRealm()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    // A closed group opens to its 36 px header plus 42 px per item when its header is clicked.
                    var navigation = h.Field<Dictionary<string, FrostButton>>("navigation");
                    Control group = navigation["rewards"].Parent;
                    Assert.Equal(36, group.Height);
                    ((FrostButton)group.Controls[0]).PerformClick();
                    // For the rewards group, 36 + 4 × 42 = 204 px, so it opens to show four items.
                    await Harness.Until(() => group.Height == 36 + 4 * 42, 5);
                    // The rewards button must lie fully inside the expanded group, so it is not
                    // clipped.
                    Assert.True(navigation["rewards"].Bottom <= group.Height);
                    navigation["rewards"].PerformClick();
                    // The wait passes only once the rewards panel has arrived and carries no
                    // "empty" key.
                    await Harness.Until(() => h.Panel != null && (string)h.Panel["section"] == "rewards" && !h.Panel.ContainsKey("empty"));
                    // account, gameaccounts, characters and rewards are built by the realm's Panel
                    // switch. The other seven sections come from the realm data's "sections" map,
                    // and a name missing from that map would get a 404 and an "error" key in the
                    // panel.
                    foreach (string section in new[] { "account", "gameaccounts", "characters", "store", "adventure", "rewards", "treasure", "donatequests", "systems", "guides", "rankings" })
                    {
                        navigation[section].PerformClick();
                        await Harness.Until(() => h.Panel != null && (string)h.Panel["section"] == section && !h.Panel.ContainsKey("empty"));
                        Assert.False(h.Panel.ContainsKey("error"), section);
                        Assert.True(navigation[section].Selected);
                    }
                    // A page message that is only a section name loads that section, and "home"
                    // returns to the account panel titled "Your realm".
                    h.View.PostMessageFromPage("rankings");
                    await Harness.Until(() => (string)h.Panel["title"] == "Rankings");
                    h.View.PostMessageFromPage("home");
                    await Harness.Until(() => (string)h.Panel["title"] == "Your realm");
                });
        }

        [Fact]
        public void SwitchAndAddGameAccountsReachTheRealm()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    h.View.PostMessageFromPage("gameaccounts");
                    await Harness.Until(() => (string)h.Panel["section"] == "gameaccounts" && h.Panel.ContainsKey("gameAccounts"));
                    // The realm puts a switchCsrf token into this panel, yet h.Panel must not
                    // contain it.
                    Assert.False(h.Panel.ContainsKey("switchCsrf"));
                    // The realm compares the target to each game account id as a string, so "2"
                    // must select icealt and clear the active flag of every other game account.
                    h.View.PostMessageFromPage("switch:2");
                    await Harness.Until(() => h.Panel.ContainsKey("gameAccounts") && Items(h.Panel, "gameAccounts").Any(g => (string)g["name"] == "icealt" && (bool)g["active"]));
                    h.View.PostMessageFromPage("addaccount:{\"username\":\"newhero\",\"password\":\"pass1\",\"confirmation\":\"pass1\",\"primaryPassword\":\"winter1\"}");
                    await Harness.Until(() => h.Panel.ContainsKey("gameAccounts") && Items(h.Panel, "gameAccounts").Any(g => (string)g["name"] == "newhero"));
                    // "waytoolongname" has 14 characters and fails the realm's 4-to-10 rule, yet
                    // the notice expected here is the launcher's own text, not the realm's
                    // message.
                    h.View.PostMessageFromPage("addaccount:{\"username\":\"waytoolongname\",\"password\":\"pass1\",\"confirmation\":\"pass1\",\"primaryPassword\":\"winter1\"}");
                    await Harness.Until(() => h.Panel.ContainsKey("notice"));
                    Assert.Equal("Check your account fields.", h.Panel["notice"]);
                    // A wrong primary password brings the realm's 403 message to the page
                    // unchanged.
                    h.View.PostMessageFromPage("addaccount:{\"username\":\"other1\",\"password\":\"pass1\",\"confirmation\":\"pass1\",\"primaryPassword\":\"wrong1\"}");
                    await Harness.Until(() => (string)h.Panel["notice"] == "Your current password is wrong.");
                });
        }

        [Fact]
        public void ClaimMarksTheRewardClaimed()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    h.View.PostMessageFromPage("rewards");
                    await Harness.Until(() => (string)h.Panel["section"] == "rewards" && h.Panel.ContainsKey("rewards"));
                    Assert.False((bool)Items(h.Panel, "rewards").First()["claimed"]);
                    // The first claim sets the reward's claimed flag. Repeating it gets the
                    // realm's 409 "already claimed" refusal, and the page must then show a notice
                    // starting with "Check delivery status".
                    h.View.PostMessageFromPage("claim:5f0c7a52-2d7e-4f7b-9a1e-3c4d5e6f7a80");
                    await Harness.Until(() => h.Panel.ContainsKey("rewards") && (bool)Items(h.Panel, "rewards").First()["claimed"]);
                    h.View.PostMessageFromPage("claim:5f0c7a52-2d7e-4f7b-9a1e-3c4d5e6f7a80");
                    await Harness.Until(() => h.Panel.ContainsKey("notice"));
                    Assert.StartsWith("Check delivery status", (string)h.Panel["notice"]);
                });
        }

        [Fact]
        public void LogoutLocksTheLauncherAndEndsTheRealmSession()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    h.View.PostMessageFromPage("logout:");
                    await Harness.Until(() => h.Field<Panel>("loginPane").Visible);
                    Assert.False(h.Field<Control>("accountMenu").Visible);
                    // SessionRequest is invoked with a null argument, and "authenticated" being
                    // false shows that the realm session ended, not just the launcher's panes.
                    var session = await (Task<Dictionary<string, object>>)h.Call("SessionRequest", new object[] { null });
                    Assert.False((bool)session["authenticated"]);
                });
        }

        [Fact]
        public void AnExpiredRealmSessionLocksTheAccountOnTheNextPanel()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    var http = h.Field<HttpClient>("sessionHttp");
                    // This posts the logout on the launcher's own sessionHttp client with its
                    // current csrf, so the realm ends the session without the launcher seeing it.
                    // The next panel request then gets a 401 "Sign in first.", and the launcher
                    // must lock.
                    var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "action", "logout" }, { "mivabex_csrf", h.Field<string>("sessionCsrf") } });
                    (await http.PostAsync(h.Realm.Origin + "api/launcher-session.php", form)).EnsureSuccessStatusCode();
                    h.Field<Dictionary<string, FrostButton>>("navigation")["characters"].PerformClick();
                    await Harness.Until(() => h.Field<Panel>("loginPane").Visible);
                    Assert.False(h.Field<bool>("signedIn"));
                });
        }
    }
}
