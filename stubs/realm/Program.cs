// Starts the realm stand-in (RealmServer) until it is stopped, and writes its address and public
// signing key as {"Origin": ..., "UpdateKey": ...} to the --info file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace MivaBex.Realm
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "--revision", "1" } };
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            using (var realm = new RealmServer(options["--accounts"], options["--patch"], options["--models"], long.Parse(options["--revision"])))
            {
                string info = options["--info"];
                File.WriteAllText(info + ".tmp", new JavaScriptSerializer().Serialize(new { realm.Origin, UpdateKey = realm.PublicKey }));
                File.Copy(info + ".tmp", info, true);
                File.Delete(info + ".tmp");
                Console.WriteLine("Realm stand-in listening at " + realm.Origin);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
