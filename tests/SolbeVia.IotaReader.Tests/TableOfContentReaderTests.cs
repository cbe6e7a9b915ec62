/*
 * Checks that TableOfContentReader turns an NCX navMap into a chapter tree with nesting, play
 * order and parent links.
 */
using System.IO;
using System.Linq;
using System.Text;
using SolbeVia.IotaReader.Common;
using Xunit;

namespace SolbeVia.IotaReader.Tests
{
    public class TableOfContentReaderTests
    {
        [Fact]
        public void NavPointsBecomeNestedChaptersNamedByTheirBareFileName()
        {
            // The inner navPoint sits inside the first one, and its src has a folder and a
            // fragment.
            const string ncx = @"<ncx xmlns=""http://www.daisy.org/z3986/2005/ncx/""><navMap>
                <navPoint playOrder=""1""><navLabel><text> One </text></navLabel><content src=""one.html""/>
                  <navPoint playOrder=""2""><navLabel><text>Inner</text></navLabel><content src=""Text/inner.html#p3""/></navPoint>
                </navPoint>
                <navPoint playOrder=""3""><navLabel><text>Two</text></navLabel><content src=""two.html""/></navPoint>
              </navMap></ncx>";

            var chapters = new TableOfContentReader().Parse(new MemoryStream(Encoding.UTF8.GetBytes(ncx))).ToList();

            // Only top-level navPoints are listed here, and " One " comes back trimmed.
            Assert.Equal(new[] { "One", "Two" }, chapters.Select(c => c.Title));
            var inner = Assert.Single(chapters[0].Chapters);
            // "Text/inner.html#p3" loses both its folder and its "#p3" fragment.
            Assert.Equal("inner.html", inner.Source);
            Assert.Equal(2, inner.PlayOrder);
            Assert.Same(chapters[0], inner.Parent);
            Assert.Null(chapters[1].Parent);
        }
    }
}
