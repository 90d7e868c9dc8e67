namespace Tests
{
    using System;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using sbcp.Classes;
    using Xunit;

    /// <summary>The import through SbcpConsoleCore, as sbcp.exe joins it, on the SQL Server stand-in.</summary>
    public class ImportTests
    {
        /// <summary>
        /// Constructing SbcpConsoleCore runs the whole import, so the object is never kept.
        /// Console.Out is put back in finally, so a throw does not leave later tests writing into
        /// this capture. "Oops!" is what sbcp prints on a failure, so its absence means the import
        /// succeeded.
        /// </summary>
        private static string Import(string file, string table, params string[] switches)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                new SbcpConsoleCore(TestSupport.ImportArgs(file, table, switches));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.DoesNotContain("Oops!", output.ToString());
            return output.ToString();
        }

        [Fact]
        public void ImportsTheRowsOneColumnAField()
        {
            var file = TestSupport.NewFile("orders.txt", "1\tpen\t2.5\n2\tink\t3\n");

            var output = Import(file, "Orders");

            // The completion summary must count both rows.
            Assert.Matches(@"\[Completed at \d+ RPS, 2 Rows, .+ Read \(.+\), .+ Written \(.+\)\]", output);
            Assert.Equal("1|pen|2.5\n2|ink|3", TestSupport.Rows(TestSupport.Select("Orders")));
        }

        [Fact]
        public void GuessesTheDelimitersAndDetectsTheHeaderRow()
        {
            // The file has a byte-order mark, semicolons and CRLF endings, and its first line must
            // become the column names, not a row.
            var file = TestSupport.NewFile("guess.csv", "\uFEFFId;Name;Price\r\n1;pen;2.5\r\n2;ink;3\r\n");

            Import(file, "Guessed", "/InputAutoGuessDelimiters:true", "/InputAutoDetectHeaders:true");

            var table = TestSupport.Select("Guessed");
            Assert.Equal("Id|Name|Price", string.Join("|", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            Assert.Equal("1|pen|2.5\n2|ink|3", TestSupport.Rows(table));
        }

        [Fact]
        public void RowsAndCharactersCutAtAChunkEdgeGoOnIntoTheNextChunk()
        {
            var file = TestSupport.NewFile("accents.txt", "Zoë\tGenève\nJosé\tMálaga\nÅsa\tÖrebro\n");

            // A buffer of 5 splits nearly every row across reads. The expected rows show that no
            // row or accented character is lost or garbled. The pattern takes either decimal
            // separator and an optional space, as cultures format percentages differently.
            var output = Import(file, "Chunked", "/InputBufferSize:5", "/AllowAsyncDataWrite:true");

            Assert.Equal("Zoë|Genève\nJosé|Málaga\nÅsa|Örebro", TestSupport.Rows(TestSupport.Select("Chunked")));
            Assert.Matches(@"Completed .+ Read \(100[.,]00 ?%\)", output);
        }

        [Fact]
        public void StopsAtTheMaximumReadBytes()
        {
            var file = TestSupport.NewFile("long.txt", "a\tb\nc\td\ne\tf\n");

            // Each row is 4 bytes, so 10 bytes hold two whole rows and "e\t" of the third. Only
            // two rows are expected, so a row cut off at the limit is dropped.
            Import(file, "Limited", "/InputMaximumReadBytes:10");

            Assert.Equal("a|b\nc|d", TestSupport.Rows(TestSupport.Select("Limited")));
        }

        [Fact]
        public void OptimizesEachColumnToTheNarrowestTypeOfAllItsValues()
        {
            // Column 2 holds 5000000000, above the int maximum of 2147483647, so it becomes
            // BIGINT. Column 3 mixes 1 and 2.5, so it becomes double. Column 4 mixes "x" and "3",
            // so it becomes text. Column 5 holds true and false, so it becomes bool.
            var file = TestSupport.NewFile("types.txt", "1\t1\t1\tx\ttrue\n2\t5000000000\t2.5\t3\tfalse\n");

            var output = Import(file, "Typed", "/OutputOptimizeDataTypes:true");

            Assert.Contains("[Optimizing [Typed].[Column2] BIGINT - (", output);
            var types = TestSupport.Select("Typed").Columns.Cast<DataColumn>().Select(c => c.DataType);
            Assert.Equal(new[] { typeof(int), typeof(long), typeof(double), typeof(string), typeof(bool) }, types);
        }

        [Fact]
        public void AddsTheInputFilenameAndDirectoryToEveryRow()
        {
            var file = TestSupport.NewFile("custom.txt", "a\nb\n");

            Import(file, "Custom", "/OutputCustomFieldInputFilename:true", "/OutputCustomFieldInputDirectory:true");

            var folder = Path.GetDirectoryName(file);
            // Two columns follow each line's own field: the file's name, then the folder holding
            // it.
            Assert.Equal($"a|custom.txt|{folder}\nb|custom.txt|{folder}", TestSupport.Rows(TestSupport.Select("Custom")));
        }
    }
}
