/*
 * Checks the play button and the choice of client folder. Choose answers the launcher's folder
 * dialog from a Windows Forms timer, whose ticks run on the UI thread's message loop. The other
 * tests change the client copy and read Status and Detail to see the outcome.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MivaBex.Tests
{
    public class PlayTests
    {
        /// <summary>Posts choose from the page and answers the folder dialog with OK on the folder it offers.</summary>
        private static async Task Choose(Harness h)
        {
            // Every 50 ms the timer looks for any visible form other than the launcher, takes it
            // for the dialog and closes it with OK, keeping the folder the dialog offers. It stops
            // after the first hit.
            var answer = new Timer { Interval = 50 };
            answer.Tick += (sender, args) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != h.Launcher && f.Visible);
                if (dialog == null) return;
                answer.Stop();
                dialog.DialogResult = DialogResult.OK;
            };
            answer.Start();
            h.View.PostMessageFromPage("choose");
            // If no dialog ever appears, the timer keeps running and Until times out after 30
            // seconds.
            await Harness.Until(() => !answer.Enabled && !h.Busy);
        }

        [Fact]
        public void PlayStartsTheStarterInTheClientFolder()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    Assert.False(h.Play.Enabled);
                    await h.SignIn();
                    h.Play.PerformClick();
                    // The starter writes started.log in its working folder, listing its arguments,
                    // which here are none.
                    await Harness.Until(() => h.Status == "Game starting");
                    await Harness.Until(() => File.Exists(Path.Combine(h.Client, "started.log")));
                    Assert.Contains("started in " + h.Client + " with []", File.ReadAllText(Path.Combine(h.Client, "started.log")));
                });
        }

        [Fact]
        public void PlayWithoutAStarterSaysSo()
        {
            using (var h = new Harness())
            {
                // The starter is removed before Run, so the launcher's startup already finds it
                // missing.
                File.Delete(Path.Combine(h.Client, "1 - Start Game.exe"));
                h.Run(async () =>
                {
                    await h.SignIn();
                    h.View.PostMessageFromPage("play");
                    await Harness.Until(() => h.Status == "Update paused");
                    Assert.Equal("Game starter is missing. Restore the complete client first.", h.Detail);
                });
            }
        }

        [Fact]
        public void ChoosingAFolderWithoutTheGameIsRefused()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    File.Delete(Path.Combine(h.Client, "main.exe"));
                    await Choose(h);
                    Assert.Equal("Select the full game client folder containing Data and main.exe.", h.Detail);
                });
        }

        [Fact]
        public void ChoosingAFullClientKeepsTheRealmSettingsAndChecksIt()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    // Choosing the folder runs a check, and that check restores the deleted patch
                    // file.
                    File.Delete(Path.Combine(h.Client, "Data", "Patch", "file-3.txt"));
                    await Choose(h);
                    Assert.Equal("Ready to play", h.Status);
                    Assert.True(File.Exists(Path.Combine(h.Client, "Data", "Patch", "file-3.txt")));
                    var saved = File.ReadAllText(Path.Combine(h.Local, "settings.json"));
                    Assert.Contains(h.Realm.Origin, saved);
                    Assert.Contains("UpdateKey\":\"\\u003cRSAKeyValue", saved);
                });
        }
    }
}
