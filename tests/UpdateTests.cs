/*
 * Checks the update check end to end against the realm, and one private step on its own. Tests
 * read Status and Detail, the client files, the backups folder inside the client and the
 * launcher's state. Some prepare files, settings or a recovery journal before Run so that the
 * startup check meets them. The last test signs its own manifests and passes them to the private
 * DecodeFeed through Harness.Call to pin each refusal message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace MivaBex.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Backup folders live inside the client under .mivabex-player.
        /// </summary>
        private static string Backups(Harness h) { return Path.Combine(h.Client, ".mivabex-player", "backups"); }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, the hash form the journal's Before and After
        /// hold.
        /// </summary>
        private static string Sha(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

        [Fact]
        public void TheFirstCheckAppliesTheManifestAndTheNextDownloadsNothing()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    Assert.Equal("Ready to play", h.Status);
                    Assert.Equal("MivaBex patch file 120", File.ReadAllText(Path.Combine(h.Client, "Data", "Patch", "file-120.txt")));
                    // The startup check has already applied revision 1 and written the 120 patch
                    // files.
                    Assert.Equal(1L, h.Field<State>("state").Revision);
                    Assert.False(h.Play.Enabled);
                    await h.SignIn();
                    Assert.True(h.Play.Enabled);
                    h.Field<FrostButton>("nativeUpdate").PerformClick();
                    await Harness.Until(() => h.Status == "Checking game files");
                    await Harness.Until(() => !h.Busy);
                    Assert.Equal("Ready to play", h.Status);
                    // After both checks, only one backup folder exists.
                    Assert.Single(Directory.GetDirectories(Backups(h)));
                });
        }

        [Fact]
        public void TheMinuteTimerRepairsAChangedFileAndKeepsItsEdit()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    string file = Path.Combine(h.Client, "Data", "Patch", "file-7.txt");
                    File.WriteAllText(file, "edited by hand");
                    // Shortening the interval fires the periodic check almost at once; stopping
                    // the timer once it has started keeps further checks from running.
                    h.Field<System.Windows.Forms.Timer>("timer").Interval = 50;
                    await Harness.Until(() => h.Status == "Checking game files");
                    h.Field<System.Windows.Forms.Timer>("timer").Stop();
                    await Harness.Until(() => !h.Busy);
                    Assert.Equal("Ready to play", h.Status);
                    Assert.Equal("MivaBex patch file 7", File.ReadAllText(file));
                    // Before the file is repaired, the hand edit is kept under original in one of
                    // the backup folders.
                    Assert.Contains(Directory.GetDirectories(Backups(h)), folder => File.Exists(Path.Combine(folder, "original", "Data", "Patch", "file-7.txt")) && File.ReadAllText(Path.Combine(folder, "original", "Data", "Patch", "file-7.txt")) == "edited by hand");
                });
        }

        [Fact]
        public void AManifestSignedByAnotherKeyPausesTheUpdate()
        {
            using (var h = new Harness())
            {
                // A freshly generated key did not sign the realm's manifest, so verification
                // fails.
                h.Settings(new { h.Client, h.Realm.Origin, UpdateKey = new RSACryptoServiceProvider(2048).ToXmlString(false) });
                h.Run(async () =>
                {
                    Assert.Equal("Update paused", h.Status);
                    Assert.Equal("Update signature is invalid.", h.Detail);
                    // The missing Data/Patch folder shows that none of the new files was written.
                    Assert.False(Directory.Exists(Path.Combine(h.Client, "Data", "Patch")));
                });
            }
        }

        [Fact]
        public void AnObjectThatDoesNotMatchItsSignedHashChangesNoClientFile()
        {
            using (var h = new Harness())
            {
                // The patch copy of Text.txt is rewritten after the realm was created, so what the
                // realm serves no longer matches the signed hash. The client copy carries an edit
                // that must survive.
                File.WriteAllText(Path.Combine(h.Patch, "Data", "Local", "Text.txt"), "Stand-in game text tablX\n");
                File.WriteAllText(Path.Combine(h.Client, "Data", "Local", "Text.txt"), "a local edit\n");
                h.Run(async () =>
                {
                    Assert.Equal("Update paused", h.Status);
                    Assert.StartsWith("File integrity mismatch", h.Detail);
                    // The mismatch stops the update before any client file is touched.
                    Assert.Equal("a local edit\n", File.ReadAllText(Path.Combine(h.Client, "Data", "Local", "Text.txt")));
                    Assert.False(Directory.Exists(Path.Combine(h.Client, "Data", "Patch")));
                });
            }
        }

        [Fact]
        public void AnUpdateInterruptedWhileApplyingIsRestoredAtTheNextCheck()
        {
            using (var h = new Harness())
            {
                // Sets up an update cut off partway: the backup keeps Text.txt's original, the
                // client holds a half-applied Text.txt and an added file, and the journal lists
                // one more change that was never attempted.
                string folder = Path.Combine(Backups(h), "20260101-000000-0a1b2c3d"), text = Path.Combine(h.Client, "Data", "Local", "Text.txt"), added = Path.Combine(h.Client, "Data", "Local", "Added.txt");
                string original = File.ReadAllText(text);
                Directory.CreateDirectory(Path.Combine(folder, "original", "Data", "Local"));
                File.WriteAllText(Path.Combine(folder, "original", "Data", "Local", "Text.txt"), original);
                File.WriteAllText(text, "half-applied text");
                File.WriteAllText(added, "added by the update");
                var journal = new Journal { Root = h.Client, Folder = folder };
                journal.Changes.Add(new Change { Path = "Data/Local/Text.txt", Existed = true, Before = Sha(original), After = Sha("half-applied text"), Attempted = true });
                journal.Changes.Add(new Change { Path = "Data/Local/Added.txt", Existed = false, After = Sha("added by the update"), Attempted = true });
                journal.Changes.Add(new Change { Path = "Data/Local/Later.txt", Existed = false, After = Sha("never written"), Attempted = false });
                // The journal in Local is picked up by the startup check.
                File.WriteAllText(Path.Combine(h.Local, "transaction.json"), new JavaScriptSerializer().Serialize(journal));
                h.Run(async () =>
                {
                    Assert.Equal("Ready to play", h.Status);
                    // Recovery restores the changed file from the backup, deletes the file that
                    // did not exist before and renames the journal to
                    // transaction.json.recovered-*.
                    Assert.Equal(original, File.ReadAllText(text));
                    Assert.False(File.Exists(added));
                    Assert.False(File.Exists(Path.Combine(h.Local, "transaction.json")));
                    Assert.Single(Directory.GetFiles(h.Local, "transaction.json.recovered-*"));
                });
            }
        }

        [Fact]
        public void DecodeFeedRefusesManifestsThatBreakItsRules()
        {
            var key = new RSACryptoServiceProvider(2048);
            // The envelope holds the base64 JSON payload and an RSA SHA-256 signature over exactly
            // those payload bytes.
            Func<long, IEnumerable<object>, byte[]> signed = (revision, files) =>
            {
                var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { Format = 1, Policy = 1, Revision = revision, Files = files }));
                return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) }));
            };
            // Builds 100 files, Data/File1.bmd to Data/File100.bmd, each with hash i as 64 hex
            // digits (1 gives 63 zeros then 1) and size 10.
            var valid = Enumerable.Range(1, 100).Select(i => new { Path = "Data/File" + i + ".bmd", Hash = i.ToString("x64"), Size = 10L }).ToList<object>();
            // Each key is the expected message for its manifest: the first file missing, a path
            // equal to File1 except for case, a path outside Data, hash 1 reused with size 11, and
            // a file under File1.bmd as if it were a folder.
            var cases = new Dictionary<string, byte[]>
            {
                { "Invalid or older update manifest.", signed(3, valid.Skip(1)) },
                { "Invalid file metadata.", signed(3, valid.Concat(new[] { new { Path = "data/FILE1.bmd", Hash = 999.ToString("x64"), Size = 10L } })) },
                { "Patch outside game files.", signed(3, valid.Concat(new[] { new { Path = "Config/launcher.ini", Hash = 999.ToString("x64"), Size = 10L } })) },
                { "Conflicting signed object sizes.", signed(3, valid.Concat(new[] { new { Path = "Data/Copy.bmd", Hash = 1.ToString("x64"), Size = 11L } })) },
                { "A patch file conflicts with a patch folder.", signed(3, valid.Concat(new[] { new { Path = "Data/File1.bmd/inner.bmd", Hash = 999.ToString("x64"), Size = 10L } })) },
            };
            using (var h = new Harness())
                h.Run(async () =>
                {
                    var state = h.Field<State>("state");
                    // Pointing the state at the test's key makes these signatures verify.
                    state.UpdateKey = key.ToXmlString(false);
                    state.Revision = 3;
                    // With revision 3 stored, a full revision-3 manifest is accepted.
                    Assert.Equal(100, ((Feed)h.Call("DecodeFeed", signed(3, valid))).Files.Length);
                    foreach (var rule in cases) Assert.Equal(rule.Key, Assert.ThrowsAny<Exception>(() => h.Call("DecodeFeed", rule.Value)).Message);
                    // With revision 4 stored, the same manifest counts as older and is refused.
                    state.Revision = 4;
                    Assert.Equal("Invalid or older update manifest.", Assert.ThrowsAny<Exception>(() => h.Call("DecodeFeed", signed(3, valid))).Message);
                });
        }
    }
}
