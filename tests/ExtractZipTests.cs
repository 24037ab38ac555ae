/*
 * Tests Updater.ExtractZip against ZIP files written into a fresh temp folder. The cases are entry
 * names that are not UTF-8, an entry that climbs out of the target folder, and a target file that
 * cannot be overwritten.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace EltaVik.Tests
{
    public class ExtractZipTests
    {
        private static string WriteZip(string dir, byte[] bytes)
        {
            string path = Path.Combine(dir, "patch.zip");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void ExtractZip_DecodesGbkNamesWithoutUtf8Flag()
        {
            string dir = TestServer.TempDir();
            // The names are encoded with the code page the test name calls GBK and carry no UTF-8
            // flag, so the test passes only if ExtractZip decodes them with that code page.
            string zip = WriteZip(dir, TestServer.Zip(Encoding.GetEncoding(936), "資料/地圖.txt", "map"));
            string dest = Path.Combine(dir, "game");

            // ExtractZip returns the number of entries written, which is one here.
            Assert.Equal(1, Updater.ExtractZip(zip, dest));
            Assert.Equal("map", File.ReadAllText(Path.Combine(dest, "資料", "地圖.txt")));
        }

        [Fact]
        public void ExtractZip_RejectsEntriesOutsideTheFolder()
        {
            string dir = TestServer.TempDir();
            string zip = WriteZip(dir, TestServer.Zip(null, "../evil.txt", "x"));

            // "../evil.txt" would land in dir itself; the test expects an exception and no file
            // there.
            Assert.ThrowsAny<Exception>(delegate { Updater.ExtractZip(zip, Path.Combine(dir, "game")); });
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void ExtractZip_FileThatCannotBeReplaced_ThrowsAfterWritingTheOthers()
        {
            string dir = TestServer.TempDir();
            string zip = WriteZip(dir, TestServer.Zip(null, "blocked.txt", "x", "other.txt", "y"));
            string dest = Path.Combine(dir, "game");
            // A directory with the entry's name blocks that file. The test expects the IOException
            // to name it and other.txt to be written anyway, so extraction carries on past the
            // failed entry and throws at the end.
            Directory.CreateDirectory(Path.Combine(dest, "blocked.txt"));

            IOException ex = Assert.Throws<IOException>(delegate { Updater.ExtractZip(zip, dest); });
            Assert.Contains("blocked.txt", ex.Message);
            Assert.Equal("y", File.ReadAllText(Path.Combine(dest, "other.txt")));
        }
    }
}
