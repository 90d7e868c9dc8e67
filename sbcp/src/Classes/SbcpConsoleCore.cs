/*
 * Runs one bulk copy from the console. The constructor either prints the readme or help file and
 * stops, or loads the arguments into settings, runs the copy and may wait for Enter. Events from
 * the copy engine are printed as they arrive.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using GalteZa;
using GalteZa.DLCoreEngineCs.Common;
using GalteZa.Common;
using SuperBulkCopy.Classes;

namespace sbcp.Classes
{
	public class SbcpConsoleCore
	{
		readonly SuperBulkCopy.Classes.Core core;
		DlSuperBulkCopy sbc;
		public static DLProjectWrapper WR { get; set; }

		public SbcpConsoleCore(string[] args)  {
			var myVer = Assembly.GetExecutingAssembly().GetName().Version;
			Console.WriteLine($"SBCP v{myVer.Major}.{myVer.Minor}.{myVer.Build}.{myVer.Revision} Started");
			core = new SuperBulkCopy.Classes.Core(args) { Args = args, IsConsoleVersion = true };
			// Created only when still unset, so a wrapper assigned beforehand is kept.
			if (WR is null)
				WR = new DLProjectWrapper(new DLLogger(DLLogger.LogDataType_Enum.Text));
			// If there are no arguments but the readme file is missing, the run continues instead
			// of stopping here.
			if (!args.Any() && File.Exists(SuperBulkCopy.Classes.Core.ReadmeFile)) {
				Console.WriteLine(File.ReadAllText(SuperBulkCopy.Classes.Core.ReadmeFile));
				return;
			}
			// Help is shown only when an argument is exactly "/?" and the help file exists.
			if (args.Where(arg => arg == "/?").Any(arg => File.Exists(SuperBulkCopy.Classes.Core.HelpFile))) {
				Console.WriteLine(File.ReadAllText(SuperBulkCopy.Classes.Core.HelpFile));
				return;
			}
			// Loading must come before applying, and both must come before DoProcess, which copies
			// the arguments into the engine.
			core.LoadArguments();
			core.ApplyArgumentsToSettings();
			DoProcess();
			if (core.PauseAtTheEnd) {
				Console.ReadLine();
			}
		}

		void DoProcess() {
			core.PopulateArgsInSbc();
			sbc = core.Sbc;
			sbc.StatsUpdated += Sbc_StatsUpdated;
			sbc.ProgressUpdated += Sbc_ProgressUpdated;
			try {
				sbc.Process(false);
			}
			catch (Exception ex) {
				sbc.Stats.Action = "Error";
				ReportConsoleError(ex);
			}
		}

		public static void ReportConsoleError(Exception ex) {
			var originalColor = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.Red;
			Console.WriteLine("Oops!\n" + ex.Message);
			Console.ForegroundColor = originalColor;
		}

		void Sbc_ProgressUpdated(object sender, string e) {
			Console.WriteLine(e is null ? "" : e);
		}

		void Sbc_StatsUpdated(object sender, SuperBulkCopy.Classes.DlSuperBulkCopy.StatsStruct e) {
			// Byte counts are divided by 1024 first, so 2048 bytes read is passed as 2.
			var msg = $"{e.Action} at {e.RowsPerSecond} RPS, {e.RowsAdded} Rows, {DLCommonFunctionsCs.GetBestSizeUnit(e.BytesRead / 1024, 2)} Read ({e.ReadPercentCompleted.ToString("P")}), {DLCommonFunctionsCs.GetBestSizeUnit(e.BytesWritten / 1024, 2)} Written ({e.WritePercentCompleted.ToString("P")})";
			if ((e.Action == "Optimizing") && !string.IsNullOrWhiteSpace(e.OptimizeTableAndColumnName)) {
				msg = $"{e.Action} [{e.OptimizeTableAndColumnName}] {e.OptimizeTableNewDataType} - ({e.OptimizePercentCompleted.ToString("P")})";
			}
			// This replaces the whole line, but an error count is still appended below.
			if (e.Action == "Aborted")
				msg = "Aborting";
			if (e.Errors > 0) {
				msg += $",{e.Errors} Errors";
			}
			var originalColor = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.DarkGray;
			Console.WriteLine("[" + msg + "]");
			Console.ForegroundColor = originalColor;
		}
	}
}
