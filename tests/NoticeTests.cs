/*
 * Checks that StartNotice downloads only the configured notice file, turns CRLF into LF, cuts the
 * text to 700 characters and leaves version.txt alone. It also checks that with no notice name, no
 * request is made at all.
 */
using System.IO;
using System.Text;
using Xunit;

namespace EltaVik.Tests
{
    public class NoticeTests
    {
        [Fact]
        public void StartNotice_FetchesOnlyTheNotice_WithLfAndCutAt700()
        {
            using (TestServer server = new TestServer())
            {
                // The body is 2+2+5+2+800 = 811 characters, or 809 once each CRLF becomes LF. A
                // length of 700 therefore shows the text was truncated, not just converted.
                server.Files["notice.txt"] = Encoding.UTF8.GetBytes("公告\r\nline2\r\n" + new string('x', 800));
                string game = TestServer.TempDir();
                AppConfig cfg = new AppConfig { PatchUrl = server.Url, NoticeName = "notice.txt", GameRoot = game };
                Updater updater = new Updater(cfg);
                updater.StartNotice();
                TestServer.Wait(updater);

                Assert.Equal(700, updater.State.NoticeText.Length);
                Assert.StartsWith("公告\nline2\nxxx", updater.State.NoticeText);
                // Only notice.txt is requested and no patchlist, so notice mode never touches the
                // update path.
                Assert.Equal(new[] { "notice.txt" }, server.Requests.ToArray());
                Assert.False(File.Exists(cfg.VersionFilePath));
            }
        }

        [Fact]
        public void StartNotice_WithoutNoticeName_FetchesNothing()
        {
            using (TestServer server = new TestServer())
            {
                AppConfig cfg = new AppConfig { PatchUrl = server.Url, NoticeName = "", GameRoot = TestServer.TempDir() };
                Updater updater = new Updater(cfg);
                updater.StartNotice();
                TestServer.Wait(updater);

                Assert.Equal("", updater.State.NoticeText);
                // An empty NoticeName means no request at all, rather than a fetch of the bare
                // server root.
                Assert.Empty(server.Requests);
            }
        }
    }
}
