namespace SuperBulkCopy.Classes
{
    using GalteZa;
    using GalteZa.Common;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// The import engine: reads a delimited text file in chunks and bulk copies its rows into a
    /// SQL Server table, then optionally narrows the column types.
    /// </summary>
    public class DlSuperBulkCopy
    {
        public InputFileOptions InputFileSettings = new InputFileOptions();

        public OutputTableOptions OutputTableSettings = new OutputTableOptions();

        public CustomFieldOptions OutputCustomFields = new CustomFieldOptions();

        /// <summary>
        /// Writes a chunk's rows on a background task while the next chunk is read.
        /// </summary>
        public bool AllowAsyncDataWrite { get; set; }

        /// <summary>
        /// A struct, so each StatsUpdated handler gets a copy of the values as they were at the
        /// call.
        /// </summary>
        public StatsStruct Stats;

        public event EventHandler<StatsStruct> StatsUpdated;

        public event EventHandler<string> ProgressUpdated;

        private readonly Stopwatch _stopwatch = new Stopwatch();

        public class InputFileOptions
        {
            public string Filename { get; set; }

            /// <summary>
            /// 1024 * 1024 = 1048576 bytes per read.
            /// </summary>
            public long BufferSize { get; set; } = 1024 * 1024;

            /// <summary>0 reads the whole file.</summary>
            public long MaximumReadBytes { get; set; }

            public bool HasHeaders { get; set; }

            public bool AutoDetectHeaders { get; set; }

            public bool AutoGuessDelimiters { get; set; }

            public RowFieldDelimiters Delimiters { get; set; } = new RowFieldDelimiters { Row = Environment.NewLine, Column = "\t" };

            public bool RemoveTextQualifier { get; set; }
        }

        public class OutputTableOptions
        {
            public string ConnectionString { get; set; }

            public string TableName { get; set; }

            public bool OverwriteExistingTable { get; set; }

            public bool OptimizeDataTypes { get; set; }
        }

        public class CustomFieldOptions
        {
            public bool CreateCustomFields { get; set; }

            public bool InputFilename { get; set; }

            public bool InputDirectory { get; set; }
        }

        public struct StatsStruct
        {
            public string Action;
            public long RowsPerSecond;
            public long RowsAdded;
            public long BytesRead;
            public double ReadPercentCompleted;
            public long BytesWritten;
            public double WritePercentCompleted;
            public string OptimizeTableAndColumnName;
            public string OptimizeTableNewDataType;
            public double OptimizePercentCompleted;
            public int Errors;
        }

        /// <summary>
        /// Runs the import; with runInBackground it runs on a task and returns at once, otherwise it
        /// runs to the end on the calling thread and its errors reach the caller.
        /// </summary>
        public void Process(bool runInBackground)
        {
            if (runInBackground)
            {
                Task.Run(() => Process(false));
                return;
            }

            Stats = new StatsStruct { Action = "Importing" };
            _stopwatch.Restart();
            var sql = new SqlLib { ConnectionString = OutputTableSettings.ConnectionString };
            // Closing brackets are doubled so the name stays one quoted identifier: "a]b" becomes
            // "[a]]b]".
            var table = "[" + OutputTableSettings.TableName.Replace("]", "]]") + "]";
            var reader = new LargeFileReader(InputFileSettings.Filename);
            var customFields = CustomFields();
            var customValues = customFields.Select(f => f.Value).ToArray();
            DataTable structure = null;
            Task pendingWrite = Task.CompletedTask;
            var remainder = "";

            var fileSize = new FileInfo(InputFileSettings.Filename).Length;
            // A maximum above the file size is cut to the size. A 10 MB file with a 4 MB maximum
            // reads 4194304 bytes.
            var limit = InputFileSettings.MaximumReadBytes > 0 ? Math.Min(InputFileSettings.MaximumReadBytes, fileSize) : fileSize;
            using (var packer = new DLDataTablePacker())
            {
                while (reader.Offset < limit)
                {
                    // The last read asks only for what is left. A 2.5 MB limit with 1 MB buffers
                    // reads 1, 1 and 0.5 MB.
                    reader.InstantBufferSize = Math.Min(InputFileSettings.BufferSize, limit - reader.Offset);
                    reader.Read();
                    if (reader.BytesRead == 0)
                    {
                        break;
                    }

                    reader.Offset += reader.BytesRead;
                    var text = remainder + reader.CurrentBuffer;
                    if (structure == null)
                    {
                        GuessDelimitersAndHeaders(text);
                    }

                    // A row cut at the chunk's end goes on into the next chunk; one cut by the read limit is left out.
                    var rowDelimiter = InputFileSettings.Delimiters.Row;
                    var end = reader.Offset >= fileSize ? text.Length : text.LastIndexOf(rowDelimiter, StringComparison.Ordinal);
                    // With no row delimiter in the text, the whole text is carried on, so a row
                    // longer than one buffer spans several reads.
                    remainder = end < 0 ? text : text.Substring(Math.Min(text.Length, end + rowDelimiter.Length));
                    var rows = end < 0 ? new List<string[]>() : SplitRows(text.Substring(0, end));
                    if (rows.Count == 0)
                    {
                        // The carried text is kept, so nothing is lost when a chunk holds no whole
                        // row.
                        continue;
                    }

                    var containsHeaders = false;
                    if (structure == null)
                    {
                        // The first row of the first non-empty chunk fixes the column count for
                        // the whole file.
                        structure = CreateTable(sql, table, rows[0], customFields);
                        // Only the first chunk can start with the header row, so it is skipped
                        // just once.
                        containsHeaders = InputFileSettings.HasHeaders;
                    }

                    var fieldCount = structure.Columns.Count - customValues.Length;
                    // Array.Resize pads short rows with nulls and cuts long ones. With 3 file
                    // columns, a 5-field row keeps its first 3. The custom values then follow.
                    var values = rows.Select(r => { Array.Resize(ref r, fieldCount); return r.Concat(customValues).ToArray(); }).ToList();
                    var chunk = packer.StringArrayToDataTableFast(values, structure, containsHeaders);
                    Stats.Errors += packer.Stats.Errors;
                    Stats.BytesRead = reader.Offset;
                    Stats.ReadPercentCompleted = reader.RelativePositionInFile;
                    // Waits for the previous write before the next starts, so at most one write
                    // runs at a time against the shared packer and Stats.
                    pendingWrite.GetAwaiter().GetResult();
                    // Bytes still carried in the remainder are not yet written. An offset of
                    // 2097152 with a 100-byte remainder gives 2097052. The remainder is counted as
                    // UTF-8.
                    var bytesWritten = reader.Offset - Encoding.UTF8.GetByteCount(remainder);
                    if (AllowAsyncDataWrite)
                    {
                        // chunk and bytesWritten are new locals on each pass, so the task sees
                        // this chunk's values.
                        pendingWrite = Task.Run(() => WriteChunk(packer, chunk, bytesWritten, limit));
                    }
                    else
                    {
                        WriteChunk(packer, chunk, bytesWritten, limit);
                    }
                }

                // Waiting here lets a failed last write throw before the packer is disposed and
                // before types are optimized.
                pendingWrite.GetAwaiter().GetResult();
            }

            if (structure == null)
            {
                throw new Exception("No rows found in " + InputFileSettings.Filename);
            }

            if (OutputTableSettings.OptimizeDataTypes)
            {
                OptimizeDataTypes(sql, table, structure.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList());
            }

            Stats.Action = "Completed";
            OnStatsUpdated();
        }

        private void WriteChunk(DLDataTablePacker packer, DataTable chunk, long bytesWritten, long totalBytes)
        {
            Stats.RowsAdded += packer.ExportMemoryDataTableToServerFast(chunk, overwriteConnectionString: OutputTableSettings.ConnectionString);
            Stats.BytesWritten = bytesWritten;
            // A limit of 0 bytes counts as fully written.
            Stats.WritePercentCompleted = totalBytes == 0 ? 1 : bytesWritten / (double)totalBytes;
            // The 0.001 s floor avoids dividing by zero right after the start. 500 rows after
            // 0.0001 s give 500000.
            Stats.RowsPerSecond = (long)(Stats.RowsAdded / Math.Max(_stopwatch.Elapsed.TotalSeconds, 0.001));
            OnStatsUpdated();
        }

        private void OnStatsUpdated()
        {
            StatsUpdated?.Invoke(this, Stats);
        }

        private void OnProgressUpdated(string message)
        {
            ProgressUpdated?.Invoke(this, message);
        }

        /// <summary>The custom fields' column names and the values they hold on every row.</summary>
        private List<KeyValuePair<string, string>> CustomFields()
        {
            var fields = new List<KeyValuePair<string, string>>();
            if (OutputCustomFields.CreateCustomFields && OutputCustomFields.InputFilename)
            {
                fields.Add(new KeyValuePair<string, string>("InputFilename", Path.GetFileName(InputFileSettings.Filename)));
            }

            if (OutputCustomFields.CreateCustomFields && OutputCustomFields.InputDirectory)
            {
                fields.Add(new KeyValuePair<string, string>("InputDirectory", Path.GetDirectoryName(Path.GetFullPath(InputFileSettings.Filename))));
            }

            return fields;
        }

        /// <summary>
        /// On the first chunk: the delimiters guessed from the text, and a header row detected when the
        /// first row is all text and the second is not.
        /// </summary>
        private void GuessDelimitersAndHeaders(string text)
        {
            if (InputFileSettings.AutoGuessDelimiters)
            {
                var guessed = new DLCommonFunctions(null).StringGuessRowFieldDelimiters(text);
                var delimiters = InputFileSettings.Delimiters;
                // A guess of null keeps the current delimiter. The result is assigned back to the
                // settings.
                delimiters.Row = guessed.Row ?? delimiters.Row;
                delimiters.Column = guessed.Column ?? delimiters.Column;
                InputFileSettings.Delimiters = delimiters;
            }

            if (InputFileSettings.AutoDetectHeaders)
            {
                var rows = SplitRows(text);
                // Needs at least two rows. "Name\tAge" followed by "Bob\t42" counts as headers,
                // since 42 is Int32. This result replaces any HasHeaders set by a switch.
                InputFileSettings.HasHeaders = rows.Count > 1
                    && rows[0].All(f => DlDataTypeDetector.DetectDatatypeAsTypeCode(f) == TypeCode.String)
                    && rows[1].Any(f => DlDataTypeDetector.DetectDatatypeAsTypeCode(f) != TypeCode.String);
            }
        }

        private List<string[]> SplitRows(string text)
        {
            var delimiters = InputFileSettings.Delimiters;
            // Empty rows are dropped, but empty fields are kept so column positions hold. A
            // qualifier is stripped only from a field of two or more characters that starts and
            // ends with a double quote. A delimiter inside quotes still splits the field.
            return text.Split(new[] { delimiters.Row }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { delimiters.Column }, StringSplitOptions.None)
                    .Select(f => InputFileSettings.RemoveTextQualifier && f.Length > 1 && f.StartsWith("\"") && f.EndsWith("\"") ? f.Substring(1, f.Length - 2) : f)
                    .ToArray())
                .ToList();
        }

        /// <summary>
        /// Drops the table when it should be overwritten, creates it with NVARCHAR(MAX) columns named
        /// by the header row (else Column1…N) plus the custom fields, and gives its DataTable structure.
        /// </summary>
        private DataTable CreateTable(SqlLib sql, string table, string[] firstRow, List<KeyValuePair<string, string>> customFields)
        {
            var structure = new DataTable(table);
            for (var i = 0; i < firstRow.Length; i++)
            {
                // A blank header takes its 1-based position, such as "Column3". Two equal names,
                // custom fields included, make Columns.Add throw DuplicateNameException.
                var name = InputFileSettings.HasHeaders && firstRow[i].Trim() != "" ? firstRow[i].Trim() : "Column" + (i + 1);
                structure.Columns.Add(name, typeof(string));
            }

            foreach (var field in customFields)
            {
                structure.Columns.Add(field.Key, typeof(string));
            }

            // Without overwrite, an existing table is kept as it is and the rows are appended to
            // it.
            if (OutputTableSettings.OverwriteExistingTable && sql.ObjectExists(table))
            {
                OnProgressUpdated("Dropping table " + table);
                sql.ExecuteCommand("DROP TABLE " + table, false);
            }

            if (!sql.ObjectExists(table))
            {
                OnProgressUpdated("Creating table " + table);
                var columns = structure.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName.Replace("]", "]]") + "] NVARCHAR(MAX) NULL");
                sql.ExecuteCommand("CREATE TABLE " + table + " (" + string.Join(", ", columns) + ")", false);
            }

            return structure;
        }

        /// <summary>
        /// Gives each column the narrowest type that DlDataTypeDetector finds for all its values:
        /// INT, BIGINT and FLOAT widen into each other, any other mix stays NVARCHAR.
        /// </summary>
        private void OptimizeDataTypes(SqlLib sql, string table, List<string> columnNames)
        {
            OnProgressUpdated("Optimizing data types of " + OutputTableSettings.TableName);
            var numbers = new List<SqlDbType> { SqlDbType.Int, SqlDbType.BigInt, SqlDbType.Float };
            for (var i = 0; i < columnNames.Count; i++)
            {
                var column = "[" + columnNames[i].Replace("]", "]]") + "]";
                // Loads every non-null value of the column into memory to detect its type.
                var types = sql.OpenDataTable("SELECT " + column + " FROM " + table).Rows.Cast<DataRow>()
                    .Where(r => r[0] != DBNull.Value)
                    .Select(r => DlDataTypeDetector.DetectDatatypeAsSqlDbType(r[0].ToString()))
                    .Distinct().ToList();
                // {Int, BigInt} gives BIGINT and {Int, Float} gives FLOAT, but {Int, Bit} stays
                // NVARCHAR. A column holding only NULLs has no types and is left unchanged.
                var type = types.Count == 1 ? types[0]
                    : types.Count > 1 && types.All(numbers.Contains) ? types.OrderBy(numbers.IndexOf).Last()
                    : SqlDbType.NVarChar;
                if (types.Count > 0 && type != SqlDbType.NVarChar)
                {
                    // The enum names give INT, BIGINT, FLOAT, BIT, DATETIME or UNIQUEIDENTIFIER.
                    sql.ExecuteCommand("ALTER TABLE " + table + " ALTER COLUMN " + column + " " + type.ToString().ToUpper() + " NULL", false);
                }

                Stats.Action = "Optimizing";
                Stats.OptimizeTableAndColumnName = OutputTableSettings.TableName.Replace("]", "]]") + "].[" + columnNames[i].Replace("]", "]]");
                Stats.OptimizeTableNewDataType = type == SqlDbType.NVarChar ? "NVARCHAR(MAX)" : type.ToString().ToUpper();
                // After column 2 of 4 this is 0.5.
                Stats.OptimizePercentCompleted = (i + 1) / (double)columnNames.Count;
                OnStatsUpdated();
            }
        }
    }
}
