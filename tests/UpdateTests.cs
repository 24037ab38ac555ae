/*
 * End-to-end tests of Updater.Start against TestServer. Patches are applied from the lowest
 * version up, whatever their order in the list, and version.txt records the last one applied. A
 * second run with nothing new downloads no patch. A broken patch stops the run with the earlier
 * version still recorded.
 */
using System.IO;
using System.Text;
using Xunit;

namespace EltaVik.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void Start_AppliesPatchesOldToNew_ThenIsUpToDate()
        {
            using (TestServer server = new TestServer())
            {
                // The list gives version 2 before version 1; game.ini ending as "v2" shows that p1
                // was applied first.
                server.Files["patchlist.txt"] = Encoding.UTF8.GetBytes("; list\r\n2|p2.zip|0\r\n1|p1.zip|0\r\n");
                // "sub/deep/a.txt" requires nested folders to be created under GameRoot.
                server.Files["p1.zip"] = TestServer.Zip(null, "sub/deep/a.txt", "a1", "game.ini", "v1");
                server.Files["p2.zip"] = TestServer.Zip(null, "game.ini", "v2");
                string game = TestServer.TempDir();
                AppConfig cfg = new AppConfig { PatchUrl = server.Url, NoticeName = "notice.txt", GameRoot = game };

                Updater updater = new Updater(cfg);
                updater.Start();
                TestServer.Wait(updater);

                Assert.False(updater.State.Failed, updater.State.FailureDetail);
                Assert.True(updater.State.Finished);
                Assert.Equal(100, updater.State.Percent);
                Assert.Equal(2, updater.State.LocalVersion);
                // version.txt under GameRoot/Launcher holds the last applied version as plain
                // text.
                Assert.Equal("2", File.ReadAllText(cfg.VersionFilePath));
                Assert.Equal("v2", File.ReadAllText(Path.Combine(game, "game.ini")));
                Assert.Equal("a1", File.ReadAllText(Path.Combine(game, "sub", "deep", "a.txt")));

                // Cleared so the second run's requests can be checked on their own.
                server.Requests.Clear();
                Updater again = new Updater(cfg);
                again.Start();
                TestServer.Wait(again);

                // With the same cfg and GameRoot, the new Updater reads version 2 and is expected
                // to find nothing to download.
                Assert.True(again.State.UpToDate);
                Assert.False(again.State.Failed);
                Assert.DoesNotContain("p1.zip", server.Requests);
                Assert.DoesNotContain("p2.zip", server.Requests);
            }
        }

        [Fact]
        public void Start_PatchThatIsNotAZip_FailsAndKeepsTheLastAppliedVersion()
        {
            using (TestServer server = new TestServer())
            {
                server.Files["patchlist.txt"] = Encoding.UTF8.GetBytes("1|p1.zip|0\n2|p2.zip|0\n");
                server.Files["p1.zip"] = TestServer.Zip(null, "game.ini", "v1");
                // p2.zip exists but is not a ZIP. The expected status is the failure prefix plus
                // the "no update file on the server" message, so this case reports that text
                // rather than a separate bad-archive message.
                server.Files["p2.zip"] = Encoding.UTF8.GetBytes("not a zip");
                AppConfig cfg = new AppConfig { PatchUrl = server.Url, GameRoot = TestServer.TempDir() };

                Updater updater = new Updater(cfg);
                updater.Start();
                TestServer.Wait(updater);

                Assert.True(updater.State.Failed);
                // Version 1 is still recorded, so the failed patch did not advance version.txt.
                Assert.Equal("1", File.ReadAllText(cfg.VersionFilePath));
                Assert.Equal(L10n.T("更新失敗：", "Update failed: ") + L10n.T("伺服器上沒有更新檔", "No update file on the server"),
                             updater.State.Status);
            }
        }
    }
}
