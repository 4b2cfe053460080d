/*
 * Brings the installed game client in line with a remote update list. Sync fetches the list and
 * decodes it with DecodeFeed, hashes every listed file, and stages the mismatched objects through
 * Download into a per-run backup folder. It then swaps the files in one at a time under a journal
 * kept at ActiveJournal, so Recover can roll back after a failure or a crash. The fields busy,
 * ready and current are shared: busy blocks overlapping runs, and ready and current are set only
 * after every listed file has been observed again. Serializable wraps a value posted to the page,
 * and PublicKey holds an RSA key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MivaBex
{
    public partial class Launcher : Form
    {
        /// <summary>
        /// Writes one object, named by its hash, to file. The size is checked three times (the
        /// advertised length, the running total and the final total) before the contents are
        /// hashed.
        /// </summary>
        async Task Download(Entry entry, string file)
        {
            // The ten-minute token bounds the request and each body read. The final hash runs
            // after this block, outside that limit.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
            using (var response = await http.GetAsync(Origin + "patch/objects/" + entry.Hash + ".bin", HttpCompletionOption.ResponseHeadersRead, cancel.Token))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length may be absent, so it is checked only when present. The read loop
                // enforces the size either way.
                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != entry.Size) throw new Exception("Unexpected file size: " + entry.Path);
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var destination = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    var buffer = new byte[64 * 1024];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                    {
                        total += read;
                        // With Size 100000 and a 64 KB buffer, the first read brings the total to
                        // 65536 and is written. If a second full read brings it to 131072, the
                        // method throws before that chunk is written.
                        if (total > entry.Size) throw new Exception("File exceeds signed size.");
                        await destination.WriteAsync(buffer, 0, read, cancel.Token);
                    }
                    if (total != entry.Size) throw new Exception("Incomplete download: " + entry.Path);
                    // Flushing to disk before hashing means the hash reads what is actually
                    // stored.
                    destination.Flush(true);
                }
            }
            // Hashing runs on the thread pool. The expected hash is the same value that named the
            // object in the URL.
            if (await Task.Run(() => Hash(file)) != entry.Hash) throw new Exception("File integrity mismatch: " + entry.Path);
        }

        /// <summary>
        /// A forced run passes force to Observe for the first scan only. The final verification
        /// always passes false.
        /// </summary>
        async Task Sync(bool force)
        {
            // A second call while one is running returns at once. The finally block clears busy.
            if (busy) return;
            busy = true; ready = false;
            try
            {
                if (string.IsNullOrEmpty(state.Client)) { Report("Game client not found", "Keep the complete launcher folder inside your game folder, beside Data.", 0, false); return; }
                if (GameRunning()) { Report("Game is running", "Updates will resume after the game closes.", 0, false); return; }
                // A journal left behind by an interrupted run is rolled back before the new list
                // is read.
                if (File.Exists(ActiveJournal)) await Task.Run(Recover);
                Report("Checking the realm", "Reading the signed update list from the shared VPS.", 0, false);
                // The tick count makes each request URL distinct, so a cached copy of the list is
                // not reused.
                byte[] signed = await Fetch(UpdateUrl + "?t=" + DateTime.UtcNow.Ticks, Updater.MaximumManifestSize);
                Feed feed = DecodeFeed(signed);
                // The trace line is written once per revision, not once per check.
                if (loggedRevision != feed.Revision) { Trace("Manifest signature verified; revision=" + feed.Revision + "; files=" + feed.Files.Length); loggedRevision = feed.Revision; }
                // Developer mode records the list as current without touching any file.
                if (Developer) { current = feed; ready = true; ReadyTrace("Developer client protected", feed.Revision); Report("Developer client", "Your existing Shared Client Launcher publishes and merges edits. Public revision " + feed.Revision + " is available.", 100, true); return; }

                Report("Checking game files", "Verifying the installed client. The first scan takes longer.", 0, false);
                // Snapshots cover every listed file, not only changed ones. They hold the
                // pre-download state that later checks compare against.
                var changes = new List<Entry>(); var snapshots = new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase);
                await Task.Run(() =>
                {
                    foreach (var entry in feed.Files)
                    {
                        string file = Target(entry.Path); FileStamp seen = Observe(file, force);
                        snapshots[entry.Path] = new Change { Path = entry.Path, Existed = seen != null, Before = seen == null ? null : seen.Hash, After = entry.Hash };
                        if (seen == null || seen.Size != entry.Size || seen.Hash != entry.Hash) changes.Add(entry);
                    }
                });
                if (changes.Count > 0)
                {
                    // Example: two changes of 10 MB and 30 MB, where only the first exists locally
                    // at 8 MB. That gives download 40 MB and backup 8 MB, plus the largest file
                    // (30 MB) and a 100 MB reserve, so 178 MB must be free.
                    long download = changes.Sum(e => e.Size), backup = changes.Sum(e => { FileInfo i = new FileInfo(Target(e.Path)); return i.Exists ? i.Length : 0; });
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(state.Client));
                    if (drive.AvailableFreeSpace < download + backup + changes.Max(e => e.Size) + 100L * 1024 * 1024) throw new Exception("Not enough free disk space for download and backup.");
                    // A UTC timestamp plus eight hex characters of a GUID keeps folders from
                    // separate runs apart.
                    string folder = Path.Combine(state.Client, ".mivabex-player", "backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    NoLinks(folder); Directory.CreateDirectory(folder);
                    Journal journal = new Journal { Root = state.Client, Folder = folder }; string stage = Path.Combine(folder, "staged"); Directory.CreateDirectory(stage);
                    // Staged files are named by hash, so two paths with identical content are
                    // downloaded only once.
                    int part = 0; var downloaded = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Entry entry in changes)
                    {
                        // Download progress runs up to 85 percent. For example, part 3 of 4 gives
                        // 3*85/4 = 63.
                        Report("Downloading " + (++part) + " / " + changes.Count, entry.Path, (int)(part * 85L / changes.Count), false);
                        if (!downloaded.Add(entry.Hash)) continue;
                        await Download(entry, Path.Combine(stage, entry.Hash));
                    }
                    if (GameRunning()) throw new Exception("Game started during download. Close it and update again.");
                    if (Developer) throw new Exception("Developer sync was enabled. Updates are now owned by Shared Client Launcher.");
                    foreach (Entry entry in changes)
                    {
                        string file = Target(entry.Path); Change saved = snapshots[entry.Path];
                        // A file that existed must still exist with its scanned hash. A file that
                        // was absent must still be absent.
                        if (saved.Existed ? !File.Exists(file) || Hash(file) != saved.Before : File.Exists(file)) throw new Exception("A local file changed during download: " + entry.Path);
                        journal.Changes.Add(saved);
                    }
                    // The journal is saved before the first replacement so a restart finds it and
                    // restores through Recover.
                    AtomicText(ActiveJournal, json.Serialize(journal));
                    // The failure is caught so Recover can run outside the worker. It is then
                    // rethrown with its original stack.
                    Exception failure; try { await Task.Run(() =>
                    {
                        // part doubles as the index into journal.Changes, which was filled in the
                        // same order as changes.
                        part = 0;
                        // A serializer local to the worker, allowing up to 16 MB, rewrites the
                        // journal during the swaps.
                        var json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                        foreach (Entry entry in changes)
                        {
                            if (GameRunning()) throw new Exception("Game started during update. Restoring previous files.");
                            if (Developer) throw new Exception("Developer sync was enabled during update. Restoring previous files.");
                            // The backup path mirrors the entry path under the folder's original
                            // directory, with forward slashes converted.
                            Change saved = journal.Changes[part++]; string file = Target(entry.Path), original = Path.Combine(folder, "original", entry.Path.Replace('/', Path.DirectorySeparatorChar)); NoLinks(original); Directory.CreateDirectory(Path.GetDirectoryName(file));
                            // These checks are repeated per file because the game or user may have
                            // touched it since the pre-swap pass.
                            if (saved.Existed && (!File.Exists(file) || Hash(file) != saved.Before)) throw new Exception("Local file changed during update: " + entry.Path);
                            if (!saved.Existed && File.Exists(file)) throw new Exception("New local file appeared during update.");
                            // The temporary copy sits beside the target, so File.Replace and
                            // File.Move work within one directory.
                            string temp = file + ".mivabex-new-" + Guid.NewGuid().ToString("N");
                            // Attempted and the journal are written before the swap, so a crash
                            // mid-replace leaves enough on disk for Recover to
                            // undo it. If File.Replace moved out a different file than scanned,
                            // the journal is rewritten with that backup's real hash before
                            // failing, so rollback restores what was actually there.
                            try { NoLinks(stage); File.Copy(Path.Combine(stage, entry.Hash), temp); if (Hash(temp) != entry.Hash) throw new Exception("Staged file integrity mismatch: " + entry.Path); saved.Attempted = true; AtomicText(ActiveJournal, json.Serialize(journal)); if (saved.Existed) { Directory.CreateDirectory(Path.GetDirectoryName(original)); File.Replace(temp, file, original); string replacedHash = Hash(original); if (replacedHash != saved.Before) { saved.Before = replacedHash; AtomicText(ActiveJournal, json.Serialize(journal)); throw new Exception("A local file changed during replacement. Restoring its preserved edit: " + entry.Path); } } else File.Move(temp, file); verified.Remove(file); } finally { if (File.Exists(temp)) File.Delete(temp); }
                            // With fewer than 200 changes, every file reports progress. Above
                            // that, every tenth file and the last one report. Progress moves from
                            // 85 toward 99.
                            if (changes.Count < 200 || part % 10 == 0 || part == changes.Count) Report("Applying " + part + " / " + changes.Count, entry.Path, 85 + (int)(part * 14L / changes.Count), false);
                        }
                        // The journal is removed only after every swap succeeds. Any earlier exit
                        // leaves it for Recover.
                        File.Delete(ActiveJournal);
                    }); failure = null; } catch (Exception caught) { failure = caught; }
                    // Any exception from the apply phase, including the game starting, triggers a
                    // rollback before it is reported.
                    if (failure != null) { await Task.Run(Recover); ExceptionDispatchInfo.Capture(failure).Throw(); }
                }
                // Every listed file, changed or not, must match the list before the revision is
                // recorded. Any mismatch fails the run.
                await Task.Run(() =>
                {
                    foreach (Entry entry in feed.Files)
                    {
                        FileStamp seen = Observe(Target(entry.Path), false);
                        if (seen == null || seen.Size != entry.Size || seen.Hash != entry.Hash) throw new Exception("A local file changed while updating. Update again: " + entry.Path);
                    }
                });
                // The revision is persisted only after that verification pass.
                state.Revision = feed.Revision; SaveState(); current = feed; ready = true; ReadyTrace("Ready to play", feed.Revision);
                Report("Ready to play", "Revision " + feed.Revision + " · updates check automatically every minute.", 100, true);
            }
            catch (Exception failure) { Error(failure); }
            finally { busy = false; RefreshNativeControls(); if (view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Serializable<bool>(true))); }
        }
    }

    /// <summary>
    /// One value for the page, posted as {"Value": …}; Sync posts true when a check ends.
    /// </summary>
    public class Serializable<T>
    {
        /// <summary>
        /// Serialized under the name Value, as the page expects.
        /// </summary>
        public T Value;

        public Serializable(T value) { Value = value; }
    }

    /// <summary>
    /// Holds an RSA public key in XML key-value form, with modulus and exponent only and no private
    /// part.
    /// </summary>
    static class PublicKey
    {
        internal const string Value = "<RSAKeyValue><Modulus>4sbiEvCqkxEkqpB2BDWK/Z9pTNb0XkFF4uu1dlBIyRimHHsHatZW6ZLibzBMRgC4l6hQg4DtXEIexI4zqSN239lYYQQl0GF046cCPL1CA/25L6Y9+ZJDNaUU8ATAEvUx0ovIVwlU/2fJgl8t+aFy8f31APB2iOKj6mH3c0EQncBw35ZKpCqh2WRXvvoiETBluoMbIYE2/hBUgcmxHOiQLPhUHiRSr0oDMYWwFWtF8Siw0uVeWnC6nN29XvC4dJOmmTY/U+MeuRkKaLzc3VS5+Qbq47qW2okgZxJy81nebvzsYP8JaGzo59fiLy5kvX8XZ4hvxe1R1vKZHTD7zzpj+/JJ7PGyl0xQLDNsX9bXsgPdpAeHrQp/sR3Zumzub5RDl9I3s5GsTjl+LQn/5+osFVrxNW1HmT5pcgaKawQRQ2p4dq3KgwNIXxuY6tdAEVyYZqwVvS4dHdSLDzmMF00hfFRro49m8pSbSaHw2SDnf6Tn6mMbfUXNZoYghfM8jV3Z</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
