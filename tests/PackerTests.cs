namespace Tests
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using GalteZa;
    using GalteZa.Common;
    using Xunit;

    public class PackerTests
    {
        private static DLDataTablePacker Packer(string file, string port)
        {
            return new DLDataTablePacker
            {
                Pw = new DLProjectWrapper(new DLLogger(DLLogger.LogDataType_Enum.Text)),
                SqlConnectionSettings = new SQLLibConnectionSettings { Server_Address = "127.0.0.1," + port, Database_Name = "sbcp", User_Name = "sa", User_Password = "sa" },
                OutputFile = file,
            };
        }

        [Fact]
        public async Task BacksUpAQueryRestoresItIntoANewTableAndPreviewsItWithoutAServer()
        {
            var port = Environment.GetEnvironmentVariable("SBCP_SQL_PORT") ?? "1433";
            var sql = new SqlLib { ConnectionString = TestSupport.SqlConnectionString };
            // The drop runs first, so a table left by an earlier run does not make CREATE TABLE
            // fail.
            sql.ExecuteCommand("DROP TABLE [Stock]", true);
            sql.ExecuteCommand("CREATE TABLE [Stock] ([Id] INT NOT NULL, [Name] NVARCHAR(50) NULL, [Price] FLOAT NULL, [InStock] BIT NULL, [Added] DATETIME NULL)", false);
            using (var connection = new SqlConnection(TestSupport.SqlConnectionString))
            {
                connection.Open();
                // Five rows, each with a non-ASCII name, a fractional price, a bit that is true
                // only for even ids, and a date with a time of day.
                for (var id = 1; id <= 5; id++)
                {
                    var insert = new SqlCommand("INSERT INTO [Stock] ([Id], [Name], [Price], [InStock], [Added]) VALUES (@id, @name, @price, @inStock, @added)", connection);
                    insert.Parameters.AddWithValue("@id", id);
                    insert.Parameters.AddWithValue("@name", "Café " + id);
                    insert.Parameters.AddWithValue("@price", id * 1.5);
                    insert.Parameters.AddWithValue("@inStock", id % 2 == 0);
                    insert.Parameters.AddWithValue("@added", new DateTime(2026, 1, id, 10, 30, 0));
                    insert.ExecuteNonQuery();
                }
            }

            var file = TestSupport.NewFile("stock.sbk", "");
            using (var backup = Packer(file, port))
            {
                backup.SqlQuery = "SELECT * FROM [Stock]";
                await backup.SqlToFileAsync();
                // An empty last message is how the async backup reports success.
                Assert.Equal("", backup.SqlToFileLastMessage);
            }

            using (var restore = Packer(file, port))
            {
                restore.OutputTable = "StockRestored";
                Assert.True(restore.FileToSql());
            }

            var original = TestSupport.Select("Stock");
            var restored = TestSupport.Select("StockRestored");
            // Names are joined with their CLR types, so the restore must rebuild each column with
            // the same name and type, not only the same values.
            Assert.Equal(original.Columns.Cast<DataColumn>().Select(c => c.ColumnName + c.DataType), restored.Columns.Cast<DataColumn>().Select(c => c.ColumnName + c.DataType));
            Assert.Equal(TestSupport.Rows(original), TestSupport.Rows(restored));

            using (var preview = Packer(file, "1"))
            {
                preview.PreviewMode = true;
                // A one-byte preview is asked for, yet the test expects all five original rows,
                // and the same packer must give them on a second FileToSql call as well.
                preview.PreviewBytes = 1;
                Assert.True(preview.FileToSql());
                Assert.True(preview.FileToSql());
                Assert.Equal(TestSupport.Rows(original), TestSupport.Rows(preview.PreviewDataTable));
            }
        }

        /// <summary>
        /// Runs once with a compressed backup and once with a plain one.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BinaryValuesAndNullsComeBackFromACompressedOrPlainBackupRestoredTwiceByOnePacker(bool compress)
        {
            var port = Environment.GetEnvironmentVariable("SBCP_SQL_PORT") ?? "1433";
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Data", typeof(byte[]));
            table.Columns.Add("Added", typeof(DateTime));
            // The first row is null in both nullable columns, so nulls must survive the backup and
            // both restores.
            table.Rows.Add(1, DBNull.Value, DBNull.Value);
            table.Rows.Add(2, new byte[] { 0, 2, 255 }, new DateTime(2026, 1, 2, 10, 30, 0));
            table.Rows.Add(3, new byte[] { 0, 3, 255 }, new DateTime(2026, 1, 3, 10, 30, 0));
            var sql = new SqlLib { ConnectionString = TestSupport.SqlConnectionString };
            sql.ExecuteCommand("DROP TABLE [Files]", true);
            sql.ExecuteCommand("CREATE TABLE [Files] ([Id] INT NOT NULL, [Data] VARBINARY(MAX) NULL, [Added] DATETIME NULL)", false);
            // SqlBulkCopy loads the rows in one bulk operation rather than through INSERT
            // statements.
            using (var copy = new SqlBulkCopy(TestSupport.SqlConnectionString) { DestinationTableName = "[Files]" })
            {
                copy.WriteToServer(table);
            }

            var file = TestSupport.NewFile("files.sbk", "");
            using (var backup = Packer(file, port))
            {
                backup.SqlQuery = "SELECT * FROM [Files]";
                backup.Compress = compress;
                // The backup writes dates in its unified format, and the restore below forces a
                // matching pattern to read them back.
                backup.AllowUnifiedDateFormat = true;
                Assert.True(backup.SqlToFile());
            }

            using (var restore = Packer(file, port))
            {
                restore.BufferSize = 1001;
                restore.RestoreForceDateTimePattern = true;
                restore.RestoreForceDateTimePatternDesc = "yyyy/MM/dd HH:mm:ss.fff";
                // One packer restores the same file into two tables in turn. Each result must
                // equal the source DataTable value for value, including DBNull and byte arrays.
                foreach (var restored in new[] { "FilesRestored", "FilesRestoredAgain" })
                {
                    restore.OutputTable = restored;
                    Assert.True(restore.FileToSql());
                    Assert.Equal(table.Rows.Cast<DataRow>().Select(r => r.ItemArray), TestSupport.Select(restored).Rows.Cast<DataRow>().Select(r => r.ItemArray));
                }
            }
        }

        /// <summary>
        /// Recreates [Numbers] holding 1 to rows in one INT NOT NULL column.
        /// </summary>
        private static void FillNumbers(int rows)
        {
            var table = new DataTable();
            table.Columns.Add("N", typeof(int));
            for (var n = 1; n <= rows; n++)
            {
                table.Rows.Add(n);
            }

            var sql = new SqlLib { ConnectionString = TestSupport.SqlConnectionString };
            sql.ExecuteCommand("DROP TABLE [Numbers]", true);
            sql.ExecuteCommand("CREATE TABLE [Numbers] ([N] INT NOT NULL)", false);
            using (var copy = new SqlBulkCopy(TestSupport.SqlConnectionString) { DestinationTableName = "[Numbers]" })
            {
                copy.WriteToServer(table);
            }
        }

        [Fact]
        public void AnAsyncBackupKeepsTheRowsAfterTheLastFullBuffer()
        {
            var port = Environment.GetEnvironmentVariable("SBCP_SQL_PORT") ?? "1433";
            // 25 rows with 10 lines to a buffer make two full buffers and a remainder of 5, and
            // those last 5 rows must reach the file.
            FillNumbers(25);
            var file = TestSupport.NewFile("numbers.sbk", "");
            using (var backup = Packer(file, port))
            {
                backup.SqlQuery = "SELECT * FROM [Numbers]";
                backup.LinesInBuffer = 10;
                backup.AllowAsyncDataWrite = true;
                Assert.True(backup.SqlToFile());
                // A second backup on the same packer runs on a worker thread with a 30-second
                // limit, so a hang fails the test instead of blocking it.
                var again = Task.Run(() => backup.SqlToFile());
                Assert.True(again.Wait(TimeSpan.FromSeconds(30)) && again.Result);
            }

            using (var restore = Packer(file, port))
            {
                restore.OutputTable = "NumbersRestored";
                Assert.True(restore.FileToSql());
            }

            Assert.Equal(TestSupport.Rows(TestSupport.Select("Numbers")), TestSupport.Rows(TestSupport.Select("NumbersRestored")));
        }

        [Fact]
        public async Task AStopRequestedDuringABackupRaisesOperationAborted()
        {
            FillNumbers(25);
            using (var backup = Packer(TestSupport.NewFile("stopped.sbk", ""), Environment.GetEnvironmentVariable("SBCP_SQL_PORT") ?? "1433"))
            {
                var aborted = false;
                backup.SqlQuery = "SELECT * FROM [Numbers]";
                backup.LinesInBuffer = 10;
                // The stop is requested in the first progress report that counts any line read.
                backup.ProgressReport += (linesRead, percentDone, stats) =>
                {
                    if (linesRead > 0)
                    {
                        backup.RequestStop();
                    }
                };
                backup.OperationAborted += () => aborted = true;

                // A stopped backup must return false, set the message shown, and raise
                // OperationAborted.
                Assert.False(await backup.SqlToFileAsync());
                Assert.Equal("Operation Aborted", backup.SqlToFileLastMessage);
                Assert.True(aborted);
            }
        }

        [Fact]
        public void ExportsADataTableToPostgreSql()
        {
            // PostgreSQL is reached on SBCP_PG_PORT, or 5432 when that variable is not set.
            var postgreSql = $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("SBCP_PG_PORT") ?? "5432"};Username=postgres;Database=postgres";
            var sql = new SqlLib { ConnectionString = postgreSql };
            sql.ExecuteCommand("DROP TABLE IF EXISTS exported_people; CREATE TABLE exported_people (name text, city text, age integer)", false);
            var table = new DataTable("exported_people");
            table.Columns.Add("name");
            table.Columns.Add("city");
            table.Columns.Add("age", typeof(int));
            table.Rows.Add("Zoë", "Genève", 41);
            // An apostrophe and two nulls in one row.
            table.Rows.Add("O'Brien", null, null);

            using (var packer = new DLDataTablePacker { Pw = new DLProjectWrapper(new DLLogger(DLLogger.LogDataType_Enum.Text)) })
            {
                // Clone copies the columns but no rows, so exporting it returns 0. The full table
                // then returns 2, one for each row.
                Assert.Equal(0, packer.ExportMemoryDataTableToServerPostgreSql(table.Clone(), overwriteConnectionString: postgreSql));
                Assert.Equal(2, packer.ExportMemoryDataTableToServerPostgreSql(table, overwriteConnectionString: postgreSql));
            }

            // Rows come back ordered by name, with "city IS NULL" as a bool and a null age printed
            // as an empty field.
            Assert.Equal("O'Brien|True|\nZoë|False|41", TestSupport.Rows(sql.OpenDataTable("SELECT name, city IS NULL, age FROM exported_people ORDER BY name")));
        }
    }
}
