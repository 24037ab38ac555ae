/*
 * Feeds ParsePatchList a mix of valid, comment, section, blank and malformed lines, then checks
 * which ones become entries.
 */
using System.Collections.Generic;
using Xunit;

namespace EltaVik.Tests
{
    public class PatchListTests
    {
        [Fact]
        public void ParsePatchList_SkipsCommentsBlankAndMalformedLines()
        {
            // Lines starting with ';', '#' or '[' are dropped, as are blank lines. "abc|x.zip|0"
            // has no numeric version, "5" has no file name and "6| |1" has a blank one. The
            // survivors show trimmed fields, a missing or non-numeric flag becoming 0, and extra
            // fields being ignored. Lines may end in CRLF, LF or a lone CR.
            string text = "; 註解\r\n# comment\r\n[section]\r\n\r\n   \r\nabc|x.zip|0\r\n5\r\n6| |1\r\n"
                        + " 1 | p1.zip | 3 \r\n2|p2.zip\n3|p3.zip|x\r4|p4.zip|1|extra";
            List<PatchEntry> list = Updater.ParsePatchList(text);

            Assert.Equal(4, list.Count);
            Assert.Equal(1, list[0].Version);
            Assert.Equal("p1.zip", list[0].FileName);
            Assert.Equal(3, list[0].Flag);
            Assert.Equal("p2.zip", list[1].FileName);
            Assert.Equal(0, list[1].Flag);
            Assert.Equal("p3.zip", list[2].FileName);
            Assert.Equal(0, list[2].Flag);
            Assert.Equal(4, list[3].Version);
            Assert.Equal(1, list[3].Flag);
            // Null text yields an empty list rather than an exception.
            Assert.Empty(Updater.ParsePatchList(null));
        }
    }
}
