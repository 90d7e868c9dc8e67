/*
 * Backs up the rows of a SQL query to a text file and restores such a file into a SQL Server
 * table. SqlToFile first writes a header of tagged sections ({schema}, {xmlschema}, {delimiters},
 * {servername}, {serverexectime}, {username}, {query}, then {data}). After the header it writes
 * one delimited line per row, either as UTF-8 text or as gzip-compressed two-byte characters, and
 * can hand compressed batches to a background writer thread through a bounded queue. FileToSql
 * recognises gzip by its signature, reads the file in chunks and passes each one to
 * HandleCurrentFileStream. That method parses the header once, prepares the destination table,
 * carries any unfinished row to the next chunk in _stDataRemainder, and sends complete rows
 * through StringToDataTableFast and ExportMemoryDataTableToServerFast, or into PreviewDataTable in
 * PreviewMode. The volatile _requestStop flag, set by RequestStop, by the writer thread or by the
 * preview byte limit, ends either loop early.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data;
using System.IO.Compression;
using System.IO;
using System.Globalization;
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using GalteZa.Common;

using static DLLogger.LogSeverity_Enum;

namespace GalteZa
{
	/// <summary>
	/// Holds the options, run state and statistics for one backup or restore at a time; most fields
	/// below are reset at the start of each run and then shared by the methods of that run.
	/// </summary>
	public sealed class DLDataTablePacker: IDisposable
	{
		/// <summary>
		/// Times each run; SqlToFile and FileToSql reset and start it, and its Elapsed value
		/// becomes Stats.Duration.
		/// </summary>
		readonly Stopwatch _stopwatch = new Stopwatch();
		/// <summary>
		/// Percentage passed to progress listeners. SqlToFile sets it to -1 and passes that value
		/// with every report, while FileToSql computes it from bytes read against the expected
		/// length.
		/// </summary>
		private int _percentDone;
		/// <summary>
		/// Connection string used when the SqlBulkCopy is created; it is taken from SqlLib in each
		/// run or replaced by the overwriteConnectionString argument.
		/// </summary>
		private string _currentConnectionString;
		/// <summary>
		/// Volatile because RequestStop, the background writer thread and the preview limit set it
		/// from outside the loops that poll it; restore clears it at the end of every run, backup
		/// only in its abort branch.
		/// </summary>
		private volatile bool _requestStop;
		/// <summary>
		/// Rows that failed to join a restore DataTable during this run; compared with
		/// MaxRestoreErrors and published as Stats.Errors.
		/// </summary>
		private int _currentErrors;
		/// <summary>
		/// True until HandleCurrentFileStream has found the {data} marker and processed the header.
		/// </summary>
		private bool _isRestoreHeaders;
		/// <summary>
		/// Text carried from one chunk to the next: the partial header while {data} has not been
		/// seen, afterwards the unfinished row after the last row delimiter.
		/// </summary>
		private string _stDataRemainder;
		private DataTable _outputTableDataTable;
		/// <summary>
		/// Column template for restored rows, cloned for each batch; it comes from the destination
		/// table on the server or, in preview, from the XML schema in the header.
		/// </summary>
		private DataTable _emptyRestoreTableDataTableStructure;
		/// <summary>
		/// Rows parsed during the current restore, reset to 0 at its start.
		/// </summary>
		public int TotalDatatableLines;
		/// <summary>
		/// Created on first need and reused; it guesses delimiters when a chunk holds none of the
		/// expected row delimiter.
		/// </summary>
		private DLCommonFunctions _cf;
		/// <summary>
		/// One bulk copy object per restore, created by the first batch and closed after the read
		/// loop, so every batch shares its connection, timeout and column mappings.
		/// </summary>
		private SqlBulkCopy _restoreBc;
		/// <summary>
		/// Column count taken from the first structure given to StringArrayToDataTableFast; nothing
		/// resets it, so later calls cut rows to that first count.
		/// </summary>
		private int _maxArraySize;
		/// <summary>
		/// Statistics of the last finished run; StringArrayToDataTableFast also replaces it with
		/// its own error count.
		/// </summary>
		public StatsStruct Stats { get; private set; }

		/// <summary>Dispose and garbage-collect valuable resources.</summary>
		public void Dispose()
		{
			// Each resource is released only if present and its field is then cleared, so a second
			// Dispose call does nothing more.
			if (_emptyRestoreTableDataTableStructure != null)
			{
				_emptyRestoreTableDataTableStructure.Dispose();
				_emptyRestoreTableDataTableStructure = null;
			}

			if (PreviewDataTable != null)
			{
				PreviewDataTable.Dispose();
				PreviewDataTable = null;
			}

			if (_outputTableDataTable != null)
			{
				_outputTableDataTable.Dispose();
				_outputTableDataTable = null;
			}

			if (_restoreBc != null)
			{
				_restoreBc.Close();
				_restoreBc = null;
			}
		}


		/// <summary>This event is fired when a progress update that should be
		/// outputted to the user, such as a status update or sticky element
		/// happens.
		/// </summary>
		public event EventHandler<string> ProgressUpdated;
		/// <summary>
		/// Raises ProgressUpdated and also logs the status through Pw when one is set.
		/// </summary>
		private void ProgressUpdate(string status)
		{
			if (ProgressUpdated != null)
			{
				ProgressUpdated(this, status);
			}

			if (Pw != null)
			{
				Pw.WriteDebug(status, "", Informational);
			}


		}

		/// <summary>
		/// SQL Query to use as data reader to create the backup
		/// </summary>
		public string SqlQuery { get; set; }

		/// <summary> Output file name of the backup, input file name of the restore </summary>
		public string OutputFile { get; set; }

		/// <summary> Table that holds the output</summary>
		public string OutputTable { get; set; } = "MyTable";

		/// <summary>
		/// A failed row raises _currentErrors and throws once the count reaches this value, so the
		/// default 0 throws on the first bad row and 3 lets two bad rows be logged and skipped.
		/// </summary>
		public int MaxRestoreErrors { get; set; } = 0;

		/// <summary>
		/// Supplies the logger and error reporting used throughout; most paths call it without a
		/// null check, so it must be set before a run.
		/// </summary>
		public DLProjectWrapper Pw { get; set; }

		#region Options

		/// <summary> Number of lines buffered before they are written to the output file</summary>
		public int LinesInBuffer { get; set; } = 1000;

		/// <summary> Preview this many Bytes (before Compression is applied).</summary>
		public int PreviewBytes { get; set; } = 1000000;

		/// <summary> Compress with GZIP </summary>
		public bool Compress { get; set; } = true;

		/// <summary>
		/// If more than one identical 
		/// field name is present, the data reader will
		/// automatically build a unique name.
		/// </summary>
		public bool AvoidDuplicateColumnNames { get; set; }

		/// <summary>
		/// Read buffer size used during restore. Also used to estimate the size of the asynchronous write queue.
		/// </summary>
		public int BufferSize { get; set; } = 307200;

		/// <summary>
		/// Write DateTime values during backup in the single format yyyy/MM/dd HH:mm:ss.fff.
		/// </summary>
		public bool AllowUnifiedDateFormat { get; set; } = false;

		/// <summary>
		/// BatchSize of the restore's SqlBulkCopy; the rows-copied event fires every quarter batch,
		/// every 1024 rows with the default 4096.
		/// </summary>
		public int RestoreBufferSize { get; set; } = 4096;

		/// <summary>
		/// Drop {OutputTable} during restore if it exists already. Otherwise we don't touch the destination table.
		/// </summary>
		public bool OverwriteOutputTable { get; set; } = true;

		/// <summary>
		/// Parse DateTime values during restore with the exact pattern of RestoreForceDateTimePatternDesc
		/// </summary>
		public bool RestoreForceDateTimePattern { get; set; } = false;

		/// <summary>
		/// Date format used by RestoreForceDateTimePattern, such as dd-MM-yyyy hh:mm:ss
		/// </summary>

		public string RestoreForceDateTimePatternDesc { get; set; } = "MM-dd-yyyy hh:mm:ss";

		/// <summary>
		/// On restore, auto add a primary key
		/// </summary>
		public bool AddPrimaryKeyIdentityColumn { get; set; } = false;

		/// <summary>
		/// On backup creation, add a primary key to the generated CREATE TABLE statement.
		/// </summary>
		public bool AutoCreatePrimaryKey { get; set; } = false;

		/// <summary>
		///  If mode is on, no data will be written to the server. PreviewDataTable will be populated instead.
		/// </summary>
		public bool PreviewMode { get; set; } = false;

		/// <summary>
		///  If PreviewMode is true, this will hold the preview data
		/// </summary>
		public DataTable PreviewDataTable { get; private set; }

		/// <summary>
		/// customize which FileGroup to restore to
		/// </summary>
		public string RestoreFileGroup { get; set; } = "";

		/// <summary>
		/// Human readable CREATE TABLE statement for the source Schema
		/// </summary>
		public string RestoreSchemaPreview { get; set; } = "";

		/// <summary>
		/// Empty after a successful backup; otherwise holds the invalid-type notice, "Operation
		/// Aborted" or the exception message.
		/// </summary>
		public string SqlToFileLastMessage { get; private set; } = "";
		public string FileToSqlLastMessage { get; private set; } = "";

		/// <summary>
		/// If true, the compressed output is written to the file on a background thread.
		/// </summary>
		public bool AllowAsyncDataWrite { get; set; } = false;

		/// <summary>
		/// Only relevant if AllowAsyncDataWrite. This is the maximum allowed Data Queue size.
		/// Adding to the queue waits until it is below this size.
		/// </summary>
		public long AsyncMaxQueueSize { get; set; } = 20971520L;


		/// <summary>
		/// Bulk copy timeout in seconds. Increased by 30 seconds on each retry after a timeout.
		/// </summary>
		public int BulkCopyTimeout { get; set; } = 30;

		/// <summary> Delimiter written between the fields of a row </summary>
		public string ColDelimiter { get; set; } = "\t\u0007";

		/// <summary> Delimiter written after each row </summary>
		public string RowDelimiter { get; set; } = "\u0008\n";

		#endregion

		#region Events


		/// <summary>
		/// linesRead counts rows written by a backup or rows parsed by a restore.
		/// </summary>
		public delegate void ProgressReportDelegate(long linesRead, int percentDone, StatsStruct stats);

		public event ProgressReportDelegate ProgressReport;

		/// <summary>
		/// Reports are suppressed entirely in PreviewMode.
		/// </summary>
		void OnProgressReport(long linesRead, int percentDone, StatsStruct stats)
		{

			if (ProgressReport != null)
			{
				if (!PreviewMode)
				{
					ProgressReport(linesRead, percentDone, stats);
				}
			}
		}

		public delegate void BulkCopyRowsCopiedDelegate(long rows);
		public event BulkCopyRowsCopiedDelegate BulkCopyRowsCopied;
		void OnBulkCopyRowsCopied(long rows)
		{
			if (BulkCopyRowsCopied != null)
			{
				BulkCopyRowsCopied(rows);
			}
		}

		public delegate void OperationAbortedDelegate();
		public event OperationAbortedDelegate OperationAborted;
		void OnOperationAborted()
		{
			if (OperationAborted != null)
			{
				OperationAborted();
			}
		}

		#endregion

		/// <summary>
		/// Only sets the flag; the running loop notices it at its next check, so the batch in
		/// progress still finishes.
		/// </summary>
		public void RequestStop()
		{
			_requestStop = true;
			Pw.WriteDebug("Stop requested!", "RequestStop", Error);
		}

		/// <summary>
		/// Handshake with the background writer: the first flag is set when the reader loop ends
		/// and the second once the queue has drained, and the writer keeps emptying the queue until
		/// both are true.
		/// </summary>
		private volatile bool _isInputReadComplete;
		private volatile bool _isQueueWorkComplete;

		/// <summary>
		/// Created on first use by AddToQueue and kept for later runs; SqlToFile enqueues and only
		/// the writer thread dequeues.
		/// </summary>
		private ConcurrentQueue<FileQueueBuffer> _writeQueue;
		/// <summary>
		/// One queued batch: its text and the gzip stream it is appended to.
		/// </summary>
		public struct FileQueueBuffer
		{
			public GZipStream FileHandle;
			public string Content;
		};

		/// <summary>
		/// ASYNCHRONOUS SqlToFile. Same as public bool SqlToFile()
		/// </summary>
		public async Task<bool> SqlToFileAsync()
		{
			// Runs SqlToFile on a thread-pool thread so the caller can await it.
			return await Task.Run(() => { return SqlToFile(); });
		}

		/// <summary>
		/// Copied into each SqlLib that backup, restore and the PostgreSQL path create; restore
		/// does not apply it in PreviewMode.
		/// </summary>
		public SQLLibConnectionSettings SqlConnectionSettings;

		/// <summary>
		/// Run backup, using SqlQuery of the original data
		/// and save to OutputFile
		/// </summary>
		public bool SqlToFile()
		{
			SqlToFileLastMessage = "";
			bool successfulCompletion = true;

			// Local statistics, published to Stats at the end whether the run succeeded or failed.
			StatsStruct s = new StatsStruct()
			{
				LastAction = "backup",
				FileSize = 0,
				Rows = 0,
				BytesRead = 0,
				TableName = OutputTable,
				CompressionRatio = 0,
				Duration = TimeSpan.Zero
			};

			// Both handshake flags are cleared before a new writer thread can start.
			_isInputReadComplete = false;
			_isQueueWorkComplete = false;

			try
			{
				_stopwatch.Reset();
				_stopwatch.Start();
				_currentErrors = 0;
				SqlLib sqllib = new SqlLib(Pw.myLogger);
				sqllib.Settings = SqlConnectionSettings;

				var sdr = sqllib.OpenDataReader(SqlQuery);

				_currentConnectionString = sqllib.ConnectionString;

				// A reader with any hierarchyid, geometry or geography column is refused, and the
				// reader is closed before returning.
				if (!AreTableTypesValid(sdr, sqllib))
				{
					SqlToFileLastMessage = "Invalid Data Types found. \nNote That .Net-based data types such as hierarchyid, geometry or geography are not supported.";
					sdr.Close();
					return false;
				}



				var output = new StringBuilder();
				int linesBuffered = 0;
				long totalLinesProcessed = 0;
				_percentDone = -1;

				string filename, fileToOutputTo;
				// Random four-digit suffix, 1000 to 9999, for the temporary file name.
				var rand = new Random().Next(1000, 9999).ToString();

				// A text writer and a gzip stream are both opened on every run: the one matching
				// Compress targets OutputFile, and the other targets a temporary file that
				// receives no row data.
				if (!Compress)
				{
					filename = Path.GetTempPath() + "__tmpt" + rand;
					fileToOutputTo = OutputFile;
				}
				else
				{
					fileToOutputTo = Path.GetTempPath() + "__tmpz" + rand;
					filename = OutputFile;
				}

				StreamWriter filestreamUncompressed = File.CreateText(fileToOutputTo);
				var fs = File.Create(filename);

				GZipStream filestreamCompressed = new GZipStream(fs, CompressionLevel.Optimal);

				// The header written here is read back by HandleCurrentFileStream. The CREATE
				// TABLE text keeps the {OutputTable} placeholder for the restore to fill in. The
				// XML schema section has no closing tag and ends where {delimiters} starts, and
				// {data} plus a newline marks the start of the rows.
				string firstLine = "{schema}\n" + GetCreateTableSqlStatement(sdr, sqllib) + "{/schema}\n";
				firstLine = firstLine + "{xmlschema}\n" + GetXmlSchema(sdr) + "\n";
				// Stored as "c:" + column delimiter + "r:" + row delimiter; the restore splits
				// this text at the first "r:".
				firstLine = firstLine + "{delimiters}c:" + ColDelimiter + "r:" + RowDelimiter + "{/delimiters}";
				firstLine = firstLine + "{servername}" + sqllib.Settings.Server_Address + "{/servername}";
#pragma warning disable CS0618
				firstLine = firstLine + "{serverexectime}" + sqllib.GetServerTime().ToString() + "{/serverexectime}";

				firstLine = firstLine + "{username}" + GalteZa.DLCoreEngineCs.Common.DLCommonFunctionsCs.GetWindowsUserName() + "{/username}";


				firstLine = firstLine + "{query}" + SqlQuery + "{/query}";
				firstLine += "{data}\n";
				// The header goes through the same stream as the rows, so a compressed file is
				// compressed from its first byte.
				if (!Compress)
				{
					AppendBufferToFile(firstLine, filestreamUncompressed);
				}
				else
				{
					AppendBufferToFile(firstLine, filestreamCompressed);
				}

				OnProgressReport(totalLinesProcessed, _percentDone, s);

				_isRecordArray = null;   //Reset ArrayRecord so next turn it calls IsRecordArray()
										 //(because IDataRecord.visibleFieldCount is no longer valid on new query!)
										 // https://stackoverflow.com/a/53853834

				_recordFullName = null;  


				// Rows collect in one StringBuilder, which is written out every LinesInBuffer
				// rows; with the default 1000, a 2500-row query writes two batches inside the loop
				// and the last 500 rows after it.
				while (sdr.Read() && !_requestStop)
				{
					output.Append(LineToStringBuffer(sdr, sdr.VisibleFieldCount));
					linesBuffered++;
					totalLinesProcessed++;
					if (linesBuffered == LinesInBuffer)
					{
						OnProgressReport(totalLinesProcessed, _percentDone, s);


						linesBuffered = 0;
						if (!Compress)
						{
							// Uncompressed batches add their character count, compressed ones two
							// bytes per character, which is what GetBytes hands to the gzip
							// stream.
							s.BytesRead += output.Length;
							AppendBufferToFile(output.ToString(), filestreamUncompressed);
						}
						else
						{
							s.BytesRead += output.Length * sizeof(char);

							// With async writing the batch is queued instead, and a single
							// background thread, started by the first batch, compresses and writes
							// while this loop keeps reading.
							if (AllowAsyncDataWrite)
							{
								FileQueueBuffer fq = new FileQueueBuffer
								{
									FileHandle = filestreamCompressed,
									Content = output.ToString()
								};
								AddToQueue(fq);
								if (_writeThread == null)
								{
									_writeThread = new Thread(AppendBufferToFileAsync)
									{
										Name = "Background Data Writer"
									};
									_writeThread.Start(); //Handle is busy...
								}
							}
							else
							{
								AppendBufferToFile(output.ToString(), filestreamCompressed);
							}

						}

						// The queued entry already holds its own string from ToString, so clearing
						// the builder here does not affect it.
						output.Clear();
					}
				}

				if (_requestStop)
				{
					Pw.WriteDebug("Aborting", "SqlToFile", Warning);
				}

				// Tells the writer thread that no more batches will be queued.
				_isInputReadComplete = true;
				if (AllowAsyncDataWrite)
				{
					if (_writeQueue != null)
					{
						int counter = 0;
						// Waits for the writer to drain the queue, sleeping 5 ms per check and
						// pumping Windows messages every 100 checks, about every half second.
						while (_writeQueue.Count > 0 && !_requestStop)
						{

							Thread.Sleep(5);
							counter++;
							if (counter % 100 == 0)
								Application.DoEvents();
						}
					}
				}


				// With both flags set, the writer does one last EmptyWriteQueue and exits; Join
				// waits for that, and clearing the field lets the next backup start a fresh
				// thread.
				_isQueueWorkComplete = true;
				if (AllowAsyncDataWrite)
				{

					Application.DoEvents();
					if (_writeThread != null)
					{
						_writeThread.Join();
						_writeThread = null;
					}
				}

				// Leftover rows are written only after the writer thread has finished, so they
				// follow every queued batch and no two threads write to the gzip stream at once.
				if (output.Length > 0)
				{
					OnProgressReport(totalLinesProcessed, _percentDone, s);


					s.BytesRead += output.Length;
					if (!Compress)
					{
						AppendBufferToFile(output.ToString(), filestreamUncompressed);

					}
					else
					{
						AppendBufferToFile(output.ToString(), filestreamCompressed);
					}

				}

				// Closing the gzip stream writes its final block and trailer before GetFileSize
				// reads the size below.
				filestreamCompressed.Close();
				filestreamUncompressed.Close();
				fs.Close();


				try
				{
					// Closing the reader has its own try, so a failure there is only logged.
					if (!sdr.IsClosed)
					{
						sdr.Close();
					}

				}
				catch (Exception ee)
				{
					Pw.ReportError(ee, "SqlToFile", Error);
				}


				// A query with no rows counts as a failure; the catch below turns this message
				// into SqlToFileLastMessage after the files are already closed.
				if (totalLinesProcessed == 0)
				{
					throw new Exception("Backup statement for " + SqlQuery + " returns no rows");
				}



				// An abort sets the message, raises OperationAborted and clears the flag so the
				// next run can proceed; Stats is still filled.
				if (_requestStop)
				{
					SqlToFileLastMessage = "Operation Aborted";
					Pw.WriteDebug(SqlToFileLastMessage, "SqlToFile", Warning);
					OnOperationAborted();
					_requestStop = false;
					successfulCompletion = false;
				}

				s.Rows = totalLinesProcessed;
				s.FileSize = GetFileSize();
				if (s.BytesRead > 0)
				{
					// Percentage saved relative to bytes read: 1,000,000 bytes read into a
					// 150,000-byte file gives 85, and a file larger than its input would go
					// negative and is clamped to 0.
					s.CompressionRatio = 100d - ((s.FileSize * 100d) / s.BytesRead);
					if (s.CompressionRatio < 0)
						s.CompressionRatio = 0;
				}

			}
			catch (Exception e)
			{
				// Any failure ends here with a false result, but the stopwatch still stops and
				// Stats is still set.
				Pw.ReportError(e, "Backup Error: ", Critical);

				SqlToFileLastMessage = e.Message;
				successfulCompletion = false;
			}

			_stopwatch.Stop();
			s.Duration = _stopwatch.Elapsed;
			Stats = s;

			return successfulCompletion;
		}

		/// <summary>
		/// Creates the queue lazily, then busy-waits for room. Room is estimated as queue count
		/// times BufferSize, not from the real string sizes: with the defaults 20971520 and 307200
		/// it waits while 69 or more entries are queued.
		/// </summary>
		private void AddToQueue(FileQueueBuffer data)
		{
			if (_writeQueue == null)
			{
				_writeQueue = new ConcurrentQueue<FileQueueBuffer>();
			}

			if (AllowAsyncDataWrite)
			{
				long loops = 1;
				while (_writeQueue.Count * BufferSize > AsyncMaxQueueSize && !_requestStop)
				{

					// Every 100,000,000 spins a status message is sent and Windows messages are
					// pumped.
					if (loops % 100000000 == 0)
					{
						ProgressUpdate("Waiting for Queue size to decrease");
						Application.DoEvents();
					}
					loops++;
				}

				_writeQueue.Enqueue(data);


				Console.WriteLine(_writeQueue.Count);
			}

		}

		/// <summary>
		/// Drains the queue in order onto each entry's own gzip stream; only the writer thread
		/// calls it, so an item seen through Count is still there for TryDequeue.
		/// </summary>
		private void EmptyWriteQueue()
		{
			if (_writeQueue == null) return;
			while (_writeQueue.Count > 0)
			{
				FileQueueBuffer fqb;
				_writeQueue.TryDequeue(out fqb);
				AppendBufferToFile(fqb.Content, fqb.FileHandle);
			}
		}

		private Thread _writeThread;

		/// <summary>
		/// Body of the writer thread: it spins on EmptyWriteQueue until SqlToFile has set both
		/// completion flags, then drains once more. An exception is reported and turned into a stop
		/// request, which ends both the reader loop and the queue wait in SqlToFile.
		/// </summary>
		private void AppendBufferToFileAsync()
		{
			try
			{
				while (!_isInputReadComplete || !_isQueueWorkComplete)
				{
					EmptyWriteQueue();
				}
				EmptyWriteQueue();
			}
			catch (Exception e)
			{
				Pw?.ReportError(e, "", Critical);
				RequestStop();
			}
		}

		/// <summary>
		/// Size on disk of OutputFile, or 0 when the file does not exist.
		/// </summary>
		private long GetFileSize()
		{
			long fileSize = 0;
			FileInfo fi = new FileInfo(OutputFile);
			if (fi.Exists)
			{
				fileSize = fi.Length;
			}
			return fileSize;
		}

		/// <summary>
		/// Expected decompressed size of OutputFile for restore progress, or -1 when the file
		/// cannot be read or lacks the gzip signature.
		/// </summary>
		private long GetGzOriginalFileSize()
		{
			try
			{
				FileInfo fi = new FileInfo(OutputFile);



				using (var fileStream = fi.OpenRead())
				{
					try
					{
						var bytes = new byte[3];
						fileStream.Read(bytes, 0, 3);
						// Checks the two gzip signature bytes and the deflate method byte before
						// the trailer is read.
						if (bytes[0] == 0x1F &&
								bytes[1] == 0x8B &&
								bytes[2] == 8)
						{
							var bytes2 = new byte[4];
							// The last four bytes of a gzip file hold the uncompressed length
							// modulo 2^32; because the backup writes two bytes per character, this
							// matches the total that the restore's byte counter reaches for
							// content under 4 GiB.
							fileStream.Seek(-4, SeekOrigin.End);
							fileStream.Read(bytes2, 0, 4);
							return BitConverter.ToUInt32(bytes2, 0);
						}
						else
							return -1;
					}
					catch (Exception)
					{
						//Ignore
						return -1;
					}
				}
			}
			catch (Exception)
			{
				return -1;
			}
		}


		/// <summary>
		/// Run restore, using OutputFile as the source data and
		/// OutputTable as the destination table
		/// </summary>
		public bool FileToSql()
		{
			// The file is restored in chunks of about BufferSize bytes, each handed to
			// HandleCurrentFileStream with a running batch number. If the file is missing, neither
			// branch below runs and the method returns true with zero rows.
			bool success = true;

			StatsStruct s = new StatsStruct()
			{
				LastAction = "restore",
				FileSize = 0,
				Rows = 0,
				BytesRead = 0,
				TableName = OutputTable,
				CompressionRatio = 0,
				Duration = TimeSpan.Zero
			};

			_stopwatch.Reset();
			_stopwatch.Start();

			//Reset previous data
			PreviewDataTable = null;
			// The previous bulk copy reference is dropped so that the first batch of this run
			// creates a new one for this run's table and connection.
			_restoreBc = null;

			_currentErrors = 0;

			SqlLib sqllib = new SqlLib(Pw.myLogger);
			// Preview never connects, so the connection settings apply only to a real restore.
			if (!PreviewMode)
			{
				sqllib.Settings = SqlConnectionSettings;
				_currentConnectionString = sqllib.ConnectionString;
			}
			sqllib.LoggerObject = Pw.myLogger;

			TotalDatatableLines = 0;
			_stDataRemainder = "";

			_outputTableDataTable = new DataTable(OutputTable);
			int batchNumber = 0;
			long bytesRead = 0;
			bool compressed = IsFileCompressed();
			// Sends the first chunk through header parsing.
			_isRestoreHeaders = true;
			if (compressed)
			{
				// Denominator of the progress percentage.
				long fileLength = GetGzOriginalFileSize();
				s.FileSize = GetFileSize();
				var buffer = new byte[BufferSize + 1]; // room for the byte that completes a character cut by an odd read
				using (FileStream filestreamCompressed = File.Open(OutputFile, FileMode.Open, FileAccess.Read))
				{
					using (GZipStream orig = new GZipStream(filestreamCompressed, CompressionMode.Decompress))
					{
						int read = orig.Read(buffer, 0, BufferSize);
						// GetString drops an odd trailing byte, so after an odd-sized read one
						// more byte goes into the spare slot to keep whole two-byte characters; a
						// 307199-byte read becomes 307200.
						read += read % 2 == 1 ? orig.Read(buffer, read, 1) : 0;
						bytesRead += read;
						// For example, 307200 of 1,228,800 expected bytes gives 25; the cap stops
						// values above 100.
						_percentDone = Convert.ToInt32((bytesRead * 100) / fileLength);
						if (_percentDone > 100) _percentDone = 100;

						while (read > 0 && !_requestStop)
						{

							try
							{
								var strFile = GetString(buffer, read);
								// batchNumber is used only in a diagnostic message inside
								// HandleCurrentFileStream.
								HandleCurrentFileStream(strFile, batchNumber, sqllib);
								batchNumber++;
								read = orig.Read(buffer, 0, BufferSize);
								read += read % 2 == 1 ? orig.Read(buffer, read, 1) : 0;
								bytesRead += read;
								_percentDone = Convert.ToInt32((bytesRead * 100) / fileLength);
								if (_percentDone > 100) _percentDone = 100;
								// Preview stops after the first chunk that pushes the total past
								// PreviewBytes, using the same stop flag; FileToSql does not count
								// that as an abort.
								if (PreviewMode)
								{
									if (bytesRead > PreviewBytes)
									{
										_requestStop = true;
									}
								}

							}
							catch (Exception ee)
							{
								// The error is logged and rethrown, so it leaves FileToSql before
								// Stats is updated.
								Pw.ReportError(ee, "FileToSql", Error, false, SqlQuery);
								throw;
							}
						}

						// Closes the bulk copy that this run's first batch created.
						_restoreBc?.Close();
					}
				}
			}
			else if (File.Exists(OutputFile))
			{ //Plain backup: UTF-8 text
				s.FileSize = GetFileSize();
				using (StreamReader plain = File.OpenText(OutputFile))
				{
					// Plain files are UTF-8 text read as characters, BufferSize/2 at a time, which
					// is 153600 characters with the default.
					var chars = new char[BufferSize / sizeof(char)];
					int read;
					while (!_requestStop && (read = plain.Read(chars, 0, chars.Length)) > 0)
					{
						// The underlying stream position runs ahead of the characters consumed,
						// because the reader buffers its own input.
						bytesRead = plain.BaseStream.Position;
						_percentDone = Convert.ToInt32((bytesRead * 100) / s.FileSize);
						HandleCurrentFileStream(new string(chars, 0, read), batchNumber, sqllib);
						batchNumber++;
						if (PreviewMode && bytesRead > PreviewBytes)
						{
							_requestStop = true;
						}
					}

					_restoreBc?.Close();
				}
			}

			s.BytesRead = bytesRead;
			s.Errors = _currentErrors;
			s.Rows = TotalDatatableLines;
			if (s.BytesRead > 0)
			{
				// Integer arithmetic on longs: a 250-byte file with 1000 bytes read gives 75,
				// truncated and not clamped as in the backup.
				s.CompressionRatio = 100 - ((s.FileSize * 100) / s.BytesRead);
			}

			// In preview the flag comes from the byte limit and is not reported as an abort; in
			// both cases it is cleared for the next run.
			if (_requestStop && !PreviewMode)
			{
				Pw.WriteDebug("Stop request handled", "FileToSql", Warning);
				OnOperationAborted();
				success = false;
			}
			_requestStop = false;

			_stopwatch.Stop();

			s.Duration = _stopwatch.Elapsed;
			Stats = s;
			return success;
		}


		/// <summary>
		/// Brackets a bare table name and doubles any ] inside it, so "my]tab" becomes "[my]]tab]";
		/// the empty string and names that start with [ or contain a dot are returned as given.
		/// </summary>
		private static string WrapTableName(string tableName)
		{
			string newTableName = tableName;
			if (tableName == "") return newTableName;
			if (!tableName.StartsWith("[") && !tableName.Contains("."))
			{
				newTableName = "[" + tableName.Replace("]", "]]") + "]";
			}
			return newTableName;
		}

		/// <summary>
		/// Processes one decoded chunk. Calls made until {data} appears read the header, prepare
		/// the destination table and build the column template; every call after that parses the
		/// complete rows in the carried remainder plus the chunk and sends them on.
		/// </summary>
		private void HandleCurrentFileStream(string st, int batchNumber, SqlLib sqllib)
		{
			int pos = 0;

			if (_isRestoreHeaders)
			{
				string buffer = st;
				int xmlSchemaStart = 0;
				int endPos = 0;
				int schemaStart = 0;
				string schemaSql;
				string schemaXml;

				// Header text split across chunks is rebuilt from the saved part plus this chunk.
				if (_stDataRemainder != "")
				{
					buffer = _stDataRemainder + st;
				}


				// Adding 7 skips the six characters of {data} and the newline after it, so pos
				// indexes the first row in buffer.
				pos = buffer.IndexOf("{data}", System.StringComparison.CurrentCulture) + 7;

				if (pos == (-1 + 7))
				{//-1 +7
					Pw.WriteDebug("Extending meta-data header buffer read to " + buffer.Length.ToString(), "", Informational);

					// The marker has not arrived yet, so all text is kept and the next chunk is
					// appended to it.
					_stDataRemainder = buffer;
					return;
				}

				// 12 is the length of {delimiters}, so delimitersStart points at "c:".
				int delimitersStart = (buffer.IndexOf("{delimiters}") + 12);
				int delimitersEnd = buffer.IndexOf("{/delimiters}");
				int queryStart = buffer.IndexOf("{query}");
				int queryEnd = buffer.IndexOf("{/query}");
				// The stored query replaces SqlQuery, so later error reports name the backup's
				// query.
				if (queryStart > 0 && queryEnd > queryStart)
				{
					SqlQuery = buffer.Substring(queryStart, queryEnd - queryStart).
						Replace("{query}", "");
				}

				if (delimitersStart > 0)
				{
					try
					{
						// Splits "c:<col>r:<row>" at the first "r:"; on failure the error is
						// logged and the current delimiters stay.
						string toDelimiterParse = buffer.Substring(delimitersStart, delimitersEnd - delimitersStart);
						var delimitersParsed = toDelimiterParse.IndexOf("r:");
						ColDelimiter = toDelimiterParse.Substring(2, delimitersParsed - 2);
						RowDelimiter = toDelimiterParse.Substring(delimitersParsed + 2, toDelimiterParse.Length - (delimitersParsed + 2));

					}
					catch (Exception ee)
					{
						Pw.ReportError(ee, "HandleCurrentFileStream", Error);
					}

				}

				// The CREATE TABLE text runs to {/schema}, or to {xmlschema} when the closing tag
				// is absent.
				schemaStart = (buffer.IndexOf("{schema}"));
				endPos = buffer.IndexOf("{/schema}");

				if (endPos == -1)
				{
					endPos = buffer.IndexOf("{xmlschema}");
				}
				schemaSql = buffer.Substring(schemaStart, endPos - schemaStart).Replace("{schema}", "");

				RestoreSchemaPreview = schemaSql;

				schemaXml = "";
				xmlSchemaStart = buffer.IndexOf("{xmlschema}");

				// The backup writes no closing xmlschema tag, so the end search normally falls
				// back to {delimiters}.
				if (xmlSchemaStart > 0)
				{
					endPos = buffer.IndexOf("{/xmlschema}");
					if (endPos == -1)
					{
						endPos = buffer.IndexOf("{delimiters}");
					}
					schemaXml = buffer.Substring(xmlSchemaStart, endPos - xmlSchemaStart).Replace("{xmlschema}", "");
				}

				//Add primary key identity (which is absent at backup time!)
				if (AddPrimaryKeyIdentityColumn)
				{
					// The identity column becomes the first column of the statement; if the schema
					// already has a primary key, the option is switched off on this object
					// instead.
					if (!schemaSql.Contains("PRIMARY KEY"))
					{
						schemaSql = schemaSql.Replace("CREATE TABLE [{OutputTable}] (", "CREATE TABLE [{OutputTable}] ([__id] INT PRIMARY KEY IDENTITY, ");
					}
					else
					{
						Pw.ReportError(new Exception("Ignoring AddPrimaryKey to avoid duplicate primary key error"), "HandleCurrentFileStream", Error);
						AddPrimaryKeyIdentityColumn = false;
					}
				}

				// A dotted name such as dbo.Sales replaces the bracketed placeholder whole, giving
				// CREATE TABLE dbo.Sales, while a bare name Sales fills the brackets, giving
				// [Sales].
				if (OutputTable.Contains("."))
				{
					schemaSql = schemaSql.Replace("{schema}", "").Replace("[{OutputTable}]", OutputTable);
				}
				else
				{
					schemaSql = schemaSql.Replace("{schema}", "").Replace("{OutputTable}", OutputTable);
				}

				// The filegroup is appended after the statement as ON [name].
				if (RestoreFileGroup != "")
				{
					schemaSql = schemaSql + " ON [" + RestoreFileGroup + "]";
				}

				if (!PreviewMode)
				{



					// With OverwriteOutputTable an existing table is dropped and recreated;
					// without it an existing table is kept and rows are added to it, and the table
					// is created only when missing.
					if (OverwriteOutputTable)
					{
						if (sqllib.ObjectExists(OutputTable))
						{
							if (!PreviewMode)
							{
								sqllib.ExecuteCommand("DROP TABLE " + WrapTableName(OutputTable), false);
							}
						}
					}

					if (!sqllib.ObjectExists(OutputTable) && !PreviewMode)
					{ //Create headers & output Table
						sqllib.ExecuteCommand(schemaSql, false);
					}
				}

				if (_emptyRestoreTableDataTableStructure == null)
				{
					_emptyRestoreTableDataTableStructure = new DataTable();
				}

				if (!PreviewMode)
				{
					// The template reflects the destination table as it now exists on the server:
					// SELECT * followed by Clone keeps the columns and types but none of the rows.
					_emptyRestoreTableDataTableStructure =
				sqllib.OpenDataTable("SELECT * FROM " + WrapTableName(OutputTable)).Clone();

					// Drops the first column, the __id identity column inserted above, so template
					// position 0 matches the first field of each row.
					if (AddPrimaryKeyIdentityColumn)
					{
						_emptyRestoreTableDataTableStructure.Columns.RemoveAt(0);
					}
				}
				else
				{ //Must use XML to convert

					// Preview has no table to query, so the template is rebuilt from the XML
					// schema that GetXmlSchema wrote during backup.
					using (TextReader tr = new StringReader(schemaXml))
					{
						var x = new DataSet();
						x.ReadXml(tr);
						_emptyRestoreTableDataTableStructure = sqllib.ConvertSchemaTableToDataTable(x.Tables[0], true);
					}



				}



				// From here on, pos and st refer to the combined header buffer, and the remainder
				// is cleared so the header is not prepended again below.
				_isRestoreHeaders = false;
				_stDataRemainder = "";
				st = buffer;
			}

			// pos is nonzero only for the chunk that completed the header.
			string toParse = pos == 0 ? st : st.Substring(pos, st.Length - pos);
			if (_stDataRemainder != "")
			{
				toParse = _stDataRemainder + toParse;
			}

			// Only text up to the last row delimiter is parsed now.
			int lastCompleteRowIndex = toParse.LastIndexOf(RowDelimiter);


			if (_cf == null)
			{
				_cf = new DLCommonFunctions(Pw.myLogger);
			}


			// Except for empty buffers, this should NEVER happen!
			if (lastCompleteRowIndex == -1)
			{
				// If the guessed row delimiter equals the current one, the text is taken as an
				// unfinished row and saved for the next chunk.
				var delims = _cf.StringGuessRowFieldDelimiters(toParse);
				if (RowDelimiter == delims.Row)
				{
					Console.WriteLine($"Could not row find delimiter in stream. Batch:{batchNumber}. Extending string in {toParse.Length} bytes.");
					_stDataRemainder = toParse;
					return;
				}

				// Otherwise the guess replaces RowDelimiter for the rest of the run, and a null
				// guess throws.
				RowDelimiter = _cf.StringGuessRowFieldDelimiters(toParse).Row;
				if (RowDelimiter != null)
				{
					lastCompleteRowIndex = toParse.LastIndexOf(RowDelimiter);
				}
				else
				{
					throw new Exception("Data not found. Is the table empty?");
				}
			}



			// For example, with RowDelimiter "|" the text "r1|r2|par" has its last delimiter at 5,
			// so "par" waits for the next chunk and "r1|r2" is parsed now; when every row ends
			// with the delimiter, the last chunk leaves an empty remainder.
			_stDataRemainder = toParse.Substring(lastCompleteRowIndex + RowDelimiter.Length, toParse.Length - lastCompleteRowIndex - RowDelimiter.Length);

			toParse = toParse.Substring(0, lastCompleteRowIndex);

			_cf.OverrideColumnDelimiter = true;
			_cf.OverrideColumnDelimiterString = ColDelimiter;

			_cf.OverrideRowDelimiter = true;
			_cf.OverrideRowDelimiterString = RowDelimiter;
			_cf.headersIncluded = false;
			_cf.HandleDuplicateFieldNames = true;

			//Convert to Memory DataTable
			_outputTableDataTable = StringToDataTableFast(toParse, _emptyRestoreTableDataTableStructure);

			// This wrapped name becomes the bulk copy destination when the first batch creates
			// _restoreBc.
			_outputTableDataTable.TableName = WrapTableName(OutputTable);

			//Upload to SQL Server
			TotalDatatableLines += _outputTableDataTable.Rows.Count;

			if (!PreviewMode)
			{
				ExportMemoryDataTableToServerFast(_outputTableDataTable);
			}
			else
			{
				if (PreviewDataTable == null)
				{
					// The first batch becomes the preview table, and later batches are merged into
					// it.
					PreviewDataTable = _outputTableDataTable;

				}
				else
				{
					PreviewDataTable.Merge(_outputTableDataTable);
				}


			}
			OnProgressReport(TotalDatatableLines, _percentDone, Stats);

		}

		/// <summary>
		/// Sends one DataTable through the shared _restoreBc. The first call creates it with a
		/// table lock, dt.TableName as the destination and name-to-name mappings for every column
		/// except auto-increment ones. overwriteConnectionString only has an effect on that first
		/// call.
		/// </summary>
		public long ExportMemoryDataTableToServerFast(DataTable dt, bool truncateTable = false, bool autoCreateTable = false, bool dropExisting = false, string overwriteConnectionString = null, int retryNumber = 0)
		{

			if (dt.TableName == "")
			{
				throw new Exception("TableName is empty");
			}

			if (retryNumber > 0)
			{
				Pw?.WriteDebug($"Starting Retry #{retryNumber}");
			}

			if (_restoreBc == null)
			{


				if (overwriteConnectionString != null)
				{
					_currentConnectionString = overwriteConnectionString;
				}

				_restoreBc = new SqlBulkCopy(_currentConnectionString, SqlBulkCopyOptions.TableLock)
				{
					BatchSize = RestoreBufferSize,
					DestinationTableName = dt.TableName,
					BulkCopyTimeout = BulkCopyTimeout
				};

				_restoreBc.SqlRowsCopied += _restoreBc_SqlRowsCopied;

				// Notifies every quarter batch: every 1024 rows for a BatchSize of 4096.
				_restoreBc.NotifyAfter = _restoreBc.BatchSize / 4;

				foreach (var c in dt.Columns.Cast<DataColumn>().Where((dc, i) => !dc.AutoIncrement))
				{
					_restoreBc.ColumnMappings.Add(c.ColumnName, c.ColumnName);
				}
			}

			try
			{
				_restoreBc.WriteToServer(dt);
			}
			catch (Exception e)
			{
				// Only errors whose message contains "Timeout" are retried, each time with 30 more
				// seconds on the same bulk copy object: 60, 90, 120, 150 and 180 over five
				// retries, after which the error is thrown. The raised value stays in
				// BulkCopyTimeout for later batches and runs.
				if (e.Message.Contains("Timeout"))
				{
					if (retryNumber < 5)
					{
						BulkCopyTimeout += 30;
						_restoreBc.BulkCopyTimeout = BulkCopyTimeout;
						Pw?.WriteDebug($"Timeout Increased to {BulkCopyTimeout} Seconds", "ExportMemoryDataTableToServerFast", Error);
						ExportMemoryDataTableToServerFast(dt, truncateTable, autoCreateTable, dropExisting, overwriteConnectionString, retryNumber + 1);
					}
					else
					{
						Pw.WriteDebug("Maximum number of retry exceeded. Throwing!", "ExportMemoryDataTableToServerFast", Critical);
						throw;
					}
				}
				else
				{
					throw;
				}
			}


			// Returns the table's row count, whether or not retries were needed.
			return dt.Rows.Count;
		}


		/// <summary>
		/// Builds one multi-row INSERT with double-quoted column names and each value as a quoted
		/// string literal or NULL; table t with columns a, b and the row (1, O'Brien) gives INSERT
		/// INTO t ("a", "b") VALUES ('1', 'O''Brien'); The trailing-separator removal needs at
		/// least one row.
		/// </summary>
		private string GenerateInsertStatementFromDataTable(DataTable dt)
		{
			//https://stackoverflow.com/a/34159182
			// WORKS FINE FOR PostgreSQL

			string sql = "INSERT INTO " + dt.TableName + " (";
			string secondRow = "";

			foreach (DataColumn c in dt.Columns)
			{
				sql = sql + $"\"{c.ColumnName.Replace("\"", "\"\"")}\", ";
			}

			// Removes the ", " after the last column name.
			sql = sql.Remove(sql.Length - 2);
			sql = sql + ") \n VALUES ";


			foreach (DataRow dr in dt.Rows)
			{
				string r = "(";
				foreach (var item in dr.ItemArray)
				{
					r = r + (item is DBNull ? "NULL, " : "'" + item.ToString().Replace("'", "''") + "', ");
				}
				r = r.Remove(r.Length - 2);
				r = r + "), ";
				secondRow = secondRow + r;
			}

			secondRow = secondRow.Remove(secondRow.Length - 2);
			sql = sql + secondRow + ";";
			return sql;
		}

		/// <summary>
		/// Runs the whole table as one INSERT through a new SqlLib on the current connection
		/// string; an empty table returns 0 before the statement is built.
		/// </summary>
		public long ExportMemoryDataTableToServerPostgreSql(DataTable dt, bool truncateTable = false, bool autoCreateTable = false, bool dropExisting = false, string overwriteConnectionString = null, int retryNumber = 0)
		{

			if (dt.TableName == "")
			{
				throw new Exception("TableName is empty");
			}

			if (retryNumber > 0)
			{
				Pw?.WriteDebug($"Starting Retry #{retryNumber}");
			}

			if (overwriteConnectionString != null)
			{
				_currentConnectionString = overwriteConnectionString;
			}

			if (dt.Rows.Count == 0)
			{
				return 0;
			}

			SqlLib sqllib = new SqlLib(Pw.myLogger);
			sqllib.Settings = SqlConnectionSettings;
			sqllib.ConnectionString = _currentConnectionString;
			string sql = GenerateInsertStatementFromDataTable(dt);

			sqllib.ExecuteCommand(sql, false);

			return dt.Rows.Count;
		}

		/// <summary>
		/// Forwards SqlBulkCopy progress to BulkCopyRowsCopied.
		/// </summary>
		private void _restoreBc_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
		{
			OnBulkCopyRowsCopied(e.RowsCopied);
		}

		/// <summary>
		/// True only when OutputFile starts with the gzip signature bytes; a missing file gives
		/// false after its message is written to the console.
		/// </summary>
		private bool IsFileCompressed()
		{
			bool res = false;
			try
			{
				using (FileStream fs = new FileStream(OutputFile, FileMode.Open, FileAccess.Read))
				{
					long len = fs.Length;

					if (len > 1024) len = 1024;  //Only scan first 1KB

					byte[] buffer = new byte[len];
					fs.Read(buffer, 0, buffer.Length);

					// The gzip signature: a plain backup is text whose header and delimiters are full of low bytes too
					res = len > 1 && buffer[0] == 0x1F && buffer[1] == 0x8B;
					fs.Close();
				}
			}
			catch (FileNotFoundException fe)
			{
				Console.WriteLine(fe.Message);
			}
			return res;
		}



		/// <summary>
		/// False when any column type name, compared in lower case, is hierarchyid, geometry or
		/// geography.
		/// </summary>
		public static bool AreTableTypesValid(SqlDataReader reader, SqlLib sqllib)
		{
			List<string> res = GetDataTableColumnTypes(reader, sqllib);
			List<string> lowerCaseTypes = res.ConvertAll(d => d.ToLower()); //Convert all to lower
			List<string> bannedNames = new List<string>() { "hierarchyid", "geometry", "geography" };

			if (lowerCaseTypes.Any(bannedNames.Contains))
			{
				return false;
			}
			return true;

		}

		public static List<string> GetDataTableColumnTypes(SqlDataReader reader, SqlLib sqllib)
		{

			DataTable schemaTable = reader.GetSchemaTable();

			return sqllib.GetDataTableColumnTypes(schemaTable, true);

		}

		/// <summary>
		/// The statement names the table {OutputTable}, which the restore replaces with the
		/// destination name.
		/// </summary>
		public string GetCreateTableSqlStatement(SqlDataReader reader, SqlLib sqllib)
		{
			DataTable schemaTable = reader.GetSchemaTable();
			return sqllib.ShowCreateTableSQLSyntaxFromDataTable(schemaTable, true, "{OutputTable}", false, false, true, AutoCreatePrimaryKey,AvoidDuplicateColumnNames);
		}

		/// <summary>
		/// Returns an XML string representation of the data reader's schema 
		/// </summary>
		/// <param name="reader">a class implementing the IDataReader interface</param>
		/// <returns>the data reader schema as an xml string</returns>
		private static string GetXmlSchema(IDataReader reader)
		{
			// WriteSchema embeds the schema with the rows, which lets the preview restore rebuild
			// the columns through DataSet.ReadXml.
			StringWriter sw = new StringWriter();
			reader.GetSchemaTable().WriteXml(sw, XmlWriteMode.WriteSchema);
			return sw.ToString();
		}

		private static byte[] GetBytes(string str)
		{
			// Copies each character's in-memory two-byte unit, so the array is twice the string
			// length; GetString reverses this.
			byte[] bytes = new byte[str.Length * sizeof(char)];
			Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
			return bytes;
		}

		private static string GetString(Array bytes, int length)
		{
			// Turns length bytes back into length/2 characters, dropping an odd last byte.
			char[] chars = new char[length / sizeof(char)];
			Buffer.BlockCopy(bytes, 0, chars, 0, length);
			return new string(chars);
		}

		/// <summary>
		/// Convert a list of string arrays to a DataTable
		/// </summary>
		/// <param name="stringArray">Numerically indexed bi-dimensional array</param>
		/// <param name="dtStructure">The columns in this datatable should reflect the array we pass in. Defined by using StringGetColumnsToDataTable</param>
		/// <param name="containsHeaders">Is the first line a header?</param>
		/// <param name="allowedErrors">Skip unparseable lines/entries</param>
		/// <param name="adjustArrayToFirstLine">Auto resize array to the number of headers</param>
		/// <returns>A populated datatable</returns>
		public DataTable StringArrayToDataTableFast(List<string[]> stringArray, DataTable dtStructure, bool containsHeaders, int allowedErrors = 0, bool adjustArrayToFirstLine = true)
		{
			// Rows go into a clone of dtStructure, and arrays longer than the column count fixed
			// on the first call are cut. A failed add throws only when the count already exceeds
			// allowedErrors, so with 0 allowed the first failure is skipped and the second throws.
			StatsStruct s = new StatsStruct
			{
				Errors = 0,
				TableName = dtStructure.TableName,
				LastAction = "StringArrayToDataTableFast"
			};

			DataTable myTable = dtStructure.Clone();
			myTable.Rows.Clear();
			int errors = 0;

			if (_maxArraySize == 0)
			{
				_maxArraySize = dtStructure.Columns.Count;
			}
			for (int i = 0; i < stringArray.Count; i++)
			{
				string[] tmpArray = stringArray[i];
				if (adjustArrayToFirstLine && tmpArray.Length > _maxArraySize)
				{
					Array.Resize(ref tmpArray, _maxArraySize);
				}


				// The first array is skipped when it holds headers.
				if (i > 0 || !containsHeaders)
				{
					try
					{
						myTable.Rows.Add(tmpArray);
					}
					catch (Exception)
					{

						if (errors > allowedErrors)
						{
							Stats = s;
							throw;
						}

						errors++;
						s.Errors = errors;
					}
				}
			}

			Stats = s;
			return myTable;
		}


		/// <summary>
		/// Convert a string to a DataTable
		/// </summary>
		/// <param name="st">Raw string</param>
		/// <param name="dtStructure">The columns in this datatable should reflect the array we pass in</param>
		/// <returns>Fully populated datatable</returns>
		public DataTable StringToDataTableFast(string st, DataTable dtStructure)
		{
			// Invariant culture applies only to the forced DateTime pattern; other values reach
			// the DataRow as strings and are converted to the column type there.
			CultureInfo culture = CultureInfo.InvariantCulture;

			DataTable myTable = dtStructure.Clone();
			myTable.Rows.Clear();

			// Empty rows are dropped, but empty fields are kept so field positions match column
			// positions.
			string[] lines = st.Split(new string[] { RowDelimiter }, StringSplitOptions.RemoveEmptyEntries);





			foreach (string myLine in lines)
			{
				var tmpArrayForStringConversion = myLine
					.Split(new string[] { ColDelimiter }, StringSplitOptions.None);

				DataRow tmpRow = myTable.NewRow();

				for (int j = 0; j < tmpArrayForStringConversion.Length; j++)
				{
					// Fields map to columns by position j, and the template column's type name
					// chooses the conversion.
					if (dtStructure.Columns[j].DataType.Name == "Byte[]")
					{
						// Hex text from the backup becomes bytes; an empty field in a nullable
						// column becomes DBNull.
						tmpRow[j] = tmpArrayForStringConversion[j] == "" && dtStructure.Columns[j].AllowDBNull ? (object)DBNull.Value : StringToByteArray(tmpArrayForStringConversion[j]);


					}
					else if (dtStructure.Columns[j].DataType.Name == "SqlGeography" ||
					 dtStructure.Columns[j].DataType.Name == "SqlGeometry")
					{
						throw new Exception("Geo Datatypes are currently not supported. \r\nNarrow down your Backup SELECT statement to exclude these columns.");
					}
					else if (dtStructure.Columns[j].DataType.Name == "SqlHierarchyId")
					{
						throw new Exception("HierarchyId Datatype is currently not supported. \r\nNarrow down your Backup SELECT statement to exclude these columns.");
					}
					else if (dtStructure.Columns[j].DataType.Name == "DateTimeOffset")
					{
						// An empty DateTimeOffset field keeps the new row's default value.
						if (tmpArrayForStringConversion[j] != "")
						{
							tmpRow[j] = DateTimeOffset.Parse(tmpArrayForStringConversion[j]);
						}
					}
					else if (dtStructure.Columns[j].DataType.Name == "DateTime" && RestoreForceDateTimePattern && tmpArrayForStringConversion[j] != "")
					{ //https://stackoverflow.com/a/25651141 BIG ISSUE HERE!! FORMAT MUST BE PERFECT!
						// With RestoreForceDateTimePattern set, a non-empty DateTime field must
						// match RestoreForceDateTimePatternDesc exactly, or parsing throws.
						tmpRow[j] = DateTime.ParseExact(tmpArrayForStringConversion[j], RestoreForceDateTimePatternDesc, culture);
					}
					else if ((tmpArrayForStringConversion[j] == "" || tmpArrayForStringConversion[j] == ColDelimiter) && dtStructure.Columns[j].AllowDBNull)
					{
						tmpRow[j] = DBNull.Value;
					}
					else
					{
						tmpRow[j] = tmpArrayForStringConversion[j];
					}
				}

				try
				{
					myTable.Rows.Add(tmpRow);
				}
				catch (Exception ee)
				{

					// The count runs across all batches of a restore; with MaxRestoreErrors 3, the
					// first two failed rows are logged and skipped and the third throws.
					_currentErrors++;
					if (_currentErrors >= MaxRestoreErrors)
					{
						throw;

					}
					Pw.ReportError(ee, "StringToDataTableFast", Critical, false, "Error: " + _currentErrors.ToString() +
						" [" + _currentErrors.ToString() + "]");
				}
			}

			return myTable;
		}


		/// <summary>
		/// Append text to an existing file
		/// </summary>
		/// <param name="buffer">Buffer to append at the end of the StreamWriter file</param>
		/// <param name="sw">StreamWriter handle to file</param>
		private void AppendBufferToFile(string buffer, StreamWriter sw)
		{
			sw.Write(buffer);
		}

		/// <summary>
		/// Append text to an existing file
		/// </summary>
		/// <param name="buffer">Buffer to append at the end of the GZipStream</param>
		/// <param name="gz">GZipStream handle to the file</param>
		private int AppendBufferToFile(string buffer, GZipStream gz)
		{
			// Writes two bytes per character and flushes after every batch.
			var b = GetBytes(buffer);
			gz.Write(b, 0, b.Length);
			gz.Flush();
			return b.Length;
		}

		/// <summary>
		/// Caches, per column ordinal, whether the field type is an array; SqlToFile clears it for
		/// each query.
		/// </summary>
		private Dictionary<int, bool> _isRecordArray;

		private bool IsRecordArray(IDataRecord record, int recordNum)
		{
			if (_isRecordArray == null)
			{
				_isRecordArray = new Dictionary<int, bool>();
			}

			if (!_isRecordArray.ContainsKey(recordNum))
			{
				_isRecordArray.Add(recordNum, record.GetFieldType(recordNum).IsArray);
			}

			return _isRecordArray[recordNum];
		}

		private Dictionary<int, string> _recordFullName;

		/// <summary>
		/// Caches the full field type name per column ordinal, cleared by SqlToFile for each query.
		/// </summary>
		private string RecordFullName(IDataRecord record, int recordNum)
		{
			if (_recordFullName == null)
			{

				_recordFullName = new Dictionary<int, string>();
			}

			if (!_recordFullName.ContainsKey(recordNum))
			{
				_recordFullName.Add(recordNum, record.GetFieldType(recordNum).FullName);
			}

			return _recordFullName[recordNum];
		}

		/// <summary>
		/// Builds one line in which fields are joined by ColDelimiter and the last is followed by
		/// RowDelimiter, so x, y, z become x + ColDelimiter + y + ColDelimiter + z + RowDelimiter;
		/// DBNull values turn into empty text.
		/// </summary>
		private string LineToStringBuffer(IDataRecord record, int visibleFieldCount)
		{
			string newline = String.Empty;
			for (int i = 0; i <= visibleFieldCount - 1; i++)
			{
				if (!IsRecordArray(record, i) || record.IsDBNull(i))
				{

					if (RecordFullName(record, i) == "System.DateTime" && AllowUnifiedDateFormat && !record.IsDBNull(i))
					{
						// With AllowUnifiedDateFormat, non-null DateTime values use the fixed
						// pattern; all other values use their default ToString.
						newline = newline + (Convert.ToDateTime(record[i]).ToString("yyyy/MM/dd HH:mm:ss.fff"));
					}
					else
					{
						newline = newline + record[i]?.ToString();
					}
				}
				else
				{
					// Non-null array fields are cast to byte[] and written as hex without dashes,
					// so {0x0A, 0xFF} becomes 0AFF; StringToByteArray reverses this.
					newline = newline + BitConverter.ToString((Byte[])record[i]).Replace("-", string.Empty);
				}

				if (i < visibleFieldCount - 1)
				{
					newline = newline + ColDelimiter;
				}
				else
				{
					newline = newline + RowDelimiter;
				}
			}
			return newline;
		}

		private static byte[] StringToByteArray(string hex)
		{
			if (hex != null)
			{
				// Reads two hex digits per byte, so "0AFF" gives {0x0A, 0xFF}; an odd final digit
				// is ignored.
				return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
			}
			return null;
		}

		/// <summary>
		/// Values of one run as published through Stats; CompressionRatio is a percentage and
		/// Duration comes from the stopwatch.
		/// </summary>
		public struct StatsStruct
		{
			public string LastAction;
			public long FileSize;
			public long BytesRead;
			public long Rows;
			public string TableName;
			public double CompressionRatio;
			public int Errors;
			public TimeSpan Duration;
			public int RowsPerSecond;
		}
	}
}
