/*
 * Checks the options screen and the preference file helpers behind it. The screen tests sign in,
 * open the pane, read and change its controls and press SAVE OPTIONS. They then compare the
 * client's LauncherOption.if and option.ini exactly, look for the backup-* folder under Local and
 * check the compatibility entry in the current user's registry. The last test calls the private
 * static ReadPreferences and PatchPreferences directly through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MivaBex.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Private static helpers, invoked below with a null target.
        /// </summary>
        private static readonly MethodInfo Patch = typeof(Launcher).GetMethod("PatchPreferences", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo Read = typeof(Launcher).GetMethod("ReadPreferences", BindingFlags.Static | BindingFlags.NonPublic);

        private static List<Control> Screen(Harness h) { return Harness.Controls(h.Field<Panel>("optionsPane")).ToList(); }

        [Fact]
        public void TheOptionsScreenShowsTheSavedPreferencesAndSavesTheChanges()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    h.Field<Dictionary<string, FrostButton>>("navigation")["options"].PerformClick();
                    Assert.True(h.Field<Panel>("optionsPane").Visible);
                    var combos = Screen(h).OfType<ComboBox>().ToList();
                    var windowed = Screen(h).OfType<CheckBox>().Single();
                    var login = Screen(h).OfType<TextBox>().Single();
                    // The controls start from the client's saved files: resolution, windowed mode,
                    // effect level, language list and choice, and the login.
                    Assert.Equal("1024 × 768", combos[0].Text);
                    Assert.True(windowed.Checked);
                    Assert.Equal(2, combos[1].SelectedIndex);
                    Assert.Equal(new[] { "English", "Portuguese", "Russian" }, combos[2].Items.Cast<string>());
                    Assert.Equal("Russian", combos[2].Text);
                    Assert.Equal("frostfang", login.Text);
                    combos[0].SelectedIndex = 4;
                    windowed.Checked = false;
                    combos[1].SelectedIndex = 3;
                    combos[2].SelectedIndex = 0;
                    login.Text = "Ice.Walker";
                    Screen(h).OfType<FrostButton>().Single(b => b.Text == "SAVE OPTIONS").PerformClick();
                    // Resolution index 4 is saved as DevModeIndex:5, the unchecked box as
                    // WindowMode:0, the login lowercased and language index 0 as Language:0. The
                    // heading comment and ColorDepth stay, and lines end in CRLF.
                    Assert.Equal("// Stand-in game client launcher options\r\nDevModeIndex:5\r\nWindowMode:0\r\nID:ice.walker\r\nLanguage:0\r\nColorDepth:1\r\n", File.ReadAllText(Path.Combine(h.Client, "LauncherOption.if")));
                    // Effect index 3 is saved as Effect=3, and the other lines of option.ini are
                    // kept.
                    Assert.Equal("; Stand-in game client option file\r\n[OPTION]\r\nEffect=3\r\nWindowed=1\r\nSound=1\r\n", File.ReadAllText(Path.Combine(h.Client, "option.ini")));
                    // Exactly one backup folder holds both files as they were before the save.
                    string backup = Directory.GetDirectories(h.Local, "backup-*").Single();
                    Assert.Contains("ID:frostfang", File.ReadAllText(Path.Combine(backup, "LauncherOption.if")));
                    Assert.Contains("Effect=2", File.ReadAllText(Path.Combine(backup, "option.ini")));
                    using (var layers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true))
                    {
                        // The save marks main.exe for the high-DPI compatibility layer; the value
                        // is deleted here so it does not stay in the registry after a passing run.
                        Assert.Equal("~ HIGHDPIAWARE", layers.GetValue(Path.Combine(h.Client, "main.exe")));
                        layers.DeleteValue(Path.Combine(h.Client, "main.exe"));
                    }
                });
        }

        [Fact]
        public void ALoginWithASpaceIsRefusedAndNothingIsWritten()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    string before = File.ReadAllText(Path.Combine(h.Client, "LauncherOption.if"));
                    await h.SignIn();
                    h.View.PostMessageFromPage("options");
                    Screen(h).OfType<TextBox>().Single().Text = "ice walker";
                    Screen(h).OfType<FrostButton>().Single(b => b.Text == "SAVE OPTIONS").PerformClick();
                    // Validation fails before anything is backed up or written, so the file is
                    // unchanged and no backup folder exists.
                    Assert.Contains(Screen(h).OfType<Label>(), label => label.Text == "Login must be 3-32 characters and may not contain spaces.");
                    Assert.Equal(before, File.ReadAllText(Path.Combine(h.Client, "LauncherOption.if")));
                    Assert.Empty(Directory.GetDirectories(h.Local, "backup-*"));
                });
        }

        [Fact]
        public void SignedOutOptionsShowsTheSignInPane()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    h.Field<Dictionary<string, FrostButton>>("navigation")["options"].PerformClick();
                    // While signed out, the options button leads to the sign-in pane.
                    Assert.True(h.Field<Panel>("loginPane").Visible);
                    Assert.False(h.Field<Panel>("optionsPane").Visible);
                });
        }

        [Fact]
        public void PreferencesKeepEveryOtherLineAndFollowTheirRules()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "Path:C:\\Game:1\nid:first\nID:second\n");
            // Splitting happens at the first colon only, key lookup ignores case and a later
            // duplicate key wins: path gives C:\Game:1 and Id gives second.
            var read = (Dictionary<string, string>)Read.Invoke(null, new object[] { file, ':' });
            File.Delete(file);
            Assert.Equal("C:\\Game:1", read["path"]);
            Assert.Equal("second", read["Id"]);
            var changes = new Dictionary<string, string> { { "ID", "new" }, { "Language", "2" } };
            // Patching keeps the first matching line's own key spelling with the new value, drops
            // the later duplicate Id:older and the empty lines, appends Language at the end
            // because it had no line, and writes CRLF endings.
            Assert.Equal("# note\r\nid:new\r\nPath:C:\\Game:1\r\nLanguage:2\r\n", Patch.Invoke(null, new object[] { "# note\nid:old\nPath:C:\\Game:1\nId:older\n\n\n", changes, ':' }));
        }
    }
}
