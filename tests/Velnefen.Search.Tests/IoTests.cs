/*
 * Checks the two IO helpers. Ini reads the shipped setting.ini and gives an empty string for any
 * missing key, section or file. CSV accepts rows from many threads at once and writes all of them
 * on flush, quoting fields and padding short rows.
 */
using System;
using System.IO;
using System.Linq;
using Velnefen.IO;
using Xunit;

namespace Velnefen.Search.Tests
{
    public class IoTests
    {
        [Fact]
        public void IniReadsShippedSettingsAndGivesEmptyForWhatIsMissing()
        {
            Ini ini = new Ini("./setting.ini");
            Assert.Equal("64", ini["HttpRequest", "Max"]);
            Assert.Equal("False", ini["rakuten", "Xml"]);
            Assert.Equal("", ini["rakuten", "Nothing"]);
            Assert.Equal("", ini["Nothing", "Xml"]);
            // A file that does not exist reads as empty for every key rather than throwing.
            Assert.Equal("", new Ini("./no-such.ini")["HttpRequest", "Max"]);
        }

        [Fact]
        public void CsvWritesEveryRowAddedAcrossThreadsWithQuotedFields()
        {
            string file = Path.GetTempFileName();
            // Every written line ends up with three fields, matching the 3 passed here; a
            // one-field row is padded with two empty fields.
            CSV csv = new CSV(file, 3, 0);
            csv.Add(new[] { "url", "name", "price" });
            csv.flush();
            // Fifty Adds run concurrently, and all fifty must reach the file; their order among
            // themselves is not checked.
            System.Threading.Tasks.Parallel.For(0, 50, i => csv.Add(new[] { "u" + i, "a, \"b\"", "1" }));
            csv.Add(new[] { "short" });
            csv.flush();

            string[] lines = File.ReadAllLines(file);
            // 52 lines is the header, plus the fifty parallel rows, plus the short row.
            Assert.Equal(52, lines.Length);
            Assert.Equal("url,name,price", lines[0]);
            // A field holding a comma and quotes is wrapped in quotes with the inner quotes
            // doubled, so a, "b" is written as "a, ""b""".
            Assert.Equal(50, lines.Count(l => l.EndsWith(",\"a, \"\"b\"\"\",1")));
            // The short row is last, so rows keep the order in which they were added around each
            // flush.
            Assert.Equal("short,,", lines[51]);
            File.Delete(file);
        }
    }
}
