namespace Tests
{
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using GalteZa.Common;

    /// <summary>
    /// Runs sbcp.exe and reaches the SQL Server stand-in that run-tests.sh starts (port SBCP_SQL_PORT).
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Built again on each read, falling back to port 1433 when SBCP_SQL_PORT is not set.
        /// </summary>
        public static string SqlConnectionString =>
            $"Data Source=127.0.0.1,{Environment.GetEnvironmentVariable("SBCP_SQL_PORT") ?? "1433"};Initial Catalog=sbcp;User ID=sa;Password=sa";

        public static string NewFile(string name, string content)
        {
            // A new folder for each file keeps the name the test chose while keeping tests apart.
            // The file-name column test relies on that name.
            var folder = Path.Combine(Path.GetTempPath(), "sbcp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), content);
            return Path.Combine(folder, name);
        }

        public static string[] ImportArgs(string file, string table, params string[] more)
        {
            // Every import drops any existing table of the same name. Extra switches come after
            // the four fixed ones.
            return new[] { "/InputFilename:" + file, "/OutputConnectionString:" + SqlConnectionString, "/OutputTableName:" + table, "/OutputDropTableIfExists:true" }
                .Concat(more).ToArray();
        }

        public static DataTable Select(string table)
        {
            return new SqlLib { ConnectionString = SqlConnectionString }.OpenDataTable("SELECT * FROM [" + table + "]");
        }

        public static string Rows(DataTable table)
        {
            // Rows are joined with "\n" and no trailing newline, fields with "|". DBNull prints as
            // an empty field and bools as True or False.
            return string.Join("\n", table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }

        /// <summary>
        /// Runs sbcp.exe under Mono, as its users start it, and gives what it printed; input, when given,
        /// is typed only after sbcp has waited for it.
        /// </summary>
        public static string RunSbcp(string input, params string[] args)
        {
            // Each argument is wrapped in double quotes with inner quotes escaped, so paths with
            // spaces stay one argument.
            var start = new ProcessStartInfo("mono", "sbcp.exe " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all has Mono ignore case and separator differences in file paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background, so a full error pipe cannot stall sbcp
                // while standard output is read.
                var error = process.StandardError.ReadToEndAsync();
                if (input != null)
                {
                    // WaitForExit(2000) returning false means sbcp is still running after two
                    // seconds, taken as waiting for input.
                    Xunit.Assert.False(process.WaitForExit(2000), "sbcp ended before its input came");
                    process.StandardInput.WriteLine(input);
                }

                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Standard error is appended after standard output, so assertions see both.
                return output + error.Result;
            }
        }
    }
}
