/*
 * Checks the hero resources the launcher serves to its page: the appearance API, the model
 * addresses it rewrites onto the local host, the model cache and the refusal rules. Each test
 * signs in as needed through the harness and reads responses with Harness.Get, so status, headers
 * and body come back as the page would see them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace MivaBex.Tests
{
    public class HeroTests
    {
        /// <summary>
        /// A model address on the launcher's local host, naming a file in the realm's copied models
        /// folder.
        /// </summary>
        private const string Model = "https://launcher.mivabex.local/templates/mivabex/roster-models/models/0a1b2c3d4e5f60718293a4b5.glb";

        [Fact]
        public void TheHeroPageGetsItsAppearanceWithModelsRewrittenToTheLocalHost()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    // The page's hero:101 message navigates to hero.html; the test waits for that
                    // page before it queries the API.
                    h.View.PostMessageFromPage("hero:101");
                    await Harness.Until(() => h.View.Source.Contains("hero.html") && h.View.Document != null);
                    var answer = await h.Get("/api/appearance.php?character=101");
                    Assert.Equal(200, answer.Item1);
                    // JavaScriptSerializer returns the items array as an ArrayList of
                    // dictionaries, hence the IEnumerable cast.
                    var items = ((IEnumerable)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Item3)["items"]).Cast<Dictionary<string, object>>().ToList();
                    // Two items carry a model rewritten onto the local host; the third has none
                    // and yields null.
                    Assert.Equal(new object[] { Model, "https://launcher.mivabex.local/templates/mivabex/roster-models/models/c6d7e8f90a1b2c3d4e5f6071.glb", null }, items.Select(i => i["model"]));
                });
        }

        [Fact]
        public void AModelIsFetchedOnceThenServedFromTheCache()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    await h.SignIn();
                    var first = await h.Get(Model);
                    Assert.Equal(200, first.Item1);
                    // A binary glTF file begins with the ASCII bytes glTF.
                    Assert.StartsWith("glTF", first.Item3);
                    Assert.True(File.Exists(Path.Combine(h.Local, "models-v1", "0a1b2c3d4e5f60718293a4b5.glb")));
                    // Once the realm's copy is removed, the cache file under models-v1 is the only
                    // place the second request can be served from.
                    File.Delete(Path.Combine(h.Work, "models", "models", "0a1b2c3d4e5f60718293a4b5.glb"));
                    var second = await h.Get(Model);
                    Assert.Equal(200, second.Item1);
                    Assert.Equal(first.Item3, second.Item3);
                });
        }

        [Fact]
        public void HeroResourcesAreRefusedWhileSignedOutOrWithABadQuery()
        {
            using (var h = new Harness())
                h.Run(async () =>
                {
                    var signedOut = await h.Get("/api/appearance.php?character=101");
                    Assert.Equal(403, signedOut.Item1);
                    Assert.Equal("{\"error\":\"Resource unavailable\"}", signedOut.Item3);
                    await h.SignIn();
                    // After sign-in, a leading zero in the character number and an extra query on
                    // a model address are still refused while the plain query succeeds, so the
                    // earlier 403 came from being signed out.
                    Assert.Equal(403, (await h.Get("/api/appearance.php?character=0101")).Item1);
                    Assert.Equal(403, (await h.Get(Model + "?v=2")).Item1);
                    Assert.Equal(200, (await h.Get("/api/appearance.php?character=101")).Item1);
                });
        }

        [Fact]
        public void LocalPageFilesAreServedWithTheirTypesAndNothingOutsideTheRules()
        {
            // A file type outside the page rules is put in the served ui folder; the finally block
            // removes it even when the test fails.
            string stray = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "notes.txt");
            File.WriteAllText(stray, "not a page file");
            try
            {
                using (var h = new Harness())
                    h.Run(async () =>
                    {
                        var page = await h.Get("/hero.html");
                        Assert.Equal(200, page.Item1);
                        Assert.StartsWith("Content-Type: text/html; charset=utf-8", page.Item2);
                        Assert.StartsWith("Content-Type: image/png", (await h.Get("/assets/j-frost-frame.png")).Item2);
                        // An encoded traversal, the stray text file and a missing page all get the
                        // same 404 with an empty body.
                        foreach (string refused in new[] { "/assets/..%2Faccount.html", "/notes.txt", "/missing.html" })
                        {
                            var answer = await h.Get(refused);
                            Assert.Equal(404, answer.Item1);
                            Assert.Equal("", answer.Item3);
                        }
                    });
            }
            finally { File.Delete(stray); }
        }
    }
}
