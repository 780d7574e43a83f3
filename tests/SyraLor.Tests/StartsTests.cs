using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SyraLor.Tests
{
    /// <summary>The one-shot starts of Program.cs and the end of a --host process.</summary>
    public class StartsTests
    {
        internal const string Shop = "{\"products\":[{\"id\":1,\"barcode\":\"8400000000017\",\"name\":\"Agua\",\"price\":1}],\"sales\":[]}";

        /// <summary>Sends SIGTERM, as a normal end of a Linux process (a kill without -9).</summary>
        internal static void Term(int pid)
        {
            using (Process k = Process.Start("kill", "-TERM " + pid)) k.WaitForExit();
        }

        // --host: a normal end (SIGTERM) stops the host, which removes its host.port.
        [Fact]
        public void Host_stops_cleanly_on_a_normal_end()
        {
            using (var p = new PosProc())
            {
                string pf = Path.Combine(p.Data, "host.port");
                Assert.Equal(p.Port.ToString(), File.ReadAllText(pf));
                Term(p.Proc.Id);
                Assert.True(p.Proc.WaitForExit(20000), p.Output);
                Assert.Equal(0, p.Proc.ExitCode);
                Assert.False(File.Exists(pf));
                Assert.Contains("host-listening", File.ReadAllText(Path.Combine(p.Data, "boot-log.txt")));
            }
        }

        // --upgrade-backup: 0 with the zip in <data>/backups, 3 without a data dir or a shop.json,
        // 1 when the shop file is broken (the zip is not made).
        [Fact]
        public void Upgrade_backup_writes_the_zip_and_answers_its_exit_codes()
        {
            string root = null;
            try
            {
                Assert.Equal(0, PosProc.RunOnce("--upgrade-backup --data=data --from=3.9.1", d => File.WriteAllText(Path.Combine(d, "shop.json"), Shop), out root));
                string zip = Directory.GetFiles(Path.Combine(root, "data", "backups")).Single();
                Assert.StartsWith("TORRELOR-before-upgrade-3.9.1-", Path.GetFileName(zip));
                using (ZipArchive z = ZipFile.OpenRead(zip))
                    Assert.Contains(z.Entries, e => e.FullName == "shop.json");
            }
            finally { try { Directory.Delete(root, true); } catch { } }
            Assert.Equal(3, RunAndDrop("--upgrade-backup --data=nowhere --from=3.9.1", null));
            Assert.Equal(3, RunAndDrop("--upgrade-backup --data=data --from=3.9.1", null));
            Assert.Equal(1, RunAndDrop("--upgrade-backup --data=data --from=3.9.1", d => File.WriteAllText(Path.Combine(d, "shop.json"), "{\"products\":[1,2,3,4,5,6,7,8,9,10,11,12,13]")));
        }

        // --open-lan: no netsh here, so the rule is never seen and the run ends with 1.
        [Fact]
        public void Open_lan_without_a_windows_firewall_ends_with_1()
        {
            Assert.Equal(1, RunAndDrop("--open-lan", null));
        }

        static int RunAndDrop(string args, Action<string> seed)
        {
            string root;
            int rc = PosProc.RunOnce(args, seed, out root);
            try { Directory.Delete(root, true); } catch { }
            return rc;
        }
    }
}
