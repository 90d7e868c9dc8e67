/*
 * Sets up logging, reads command-line switches and copies them onto a DlSuperBulkCopy instance,
 * with an optional online version check. The constructor creates the project wrapper, starts file
 * logging and registry access, and then creates Sbc. LoadArguments expands a /ConfigFile: switch
 * by merging arguments from an XML file into Args. ApplyArgumentsToSettings then parses Args once
 * into ArgsAsKvList, and PopulateArgsInSbc maps those keys onto Sbc. The parsed list is cached,
 * and IsFakeNewVersion also triggers parsing, so LoadArguments must run before either of them or
 * config-file arguments are never seen.
 */
namespace SuperBulkCopy.Classes
{
    using GalteZa;
    using GalteZa.Common;
    using GalteZa.DLCoreEngineCs.Common;
    using SuperBulkCopy.Properties;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    public class Core
    {
        public Core(string[] args)
        {
            Args = args;

            if (Pw == null)
            {
                Pw = new(new DLLogger(DLLogger.LogDataType_Enum.File));
            }

            try
            {
                // Logging is initialised before the registry, and any failure in either call
                // propagates out of the constructor.
                Pw.InitLog("SuperBulkCopy", (int)DLLogger.LogDataType_Enum.File);
                Pw.InitReg(Application.ProductName, Application.ExecutablePath);
            }
            catch (Exception)
            {
                throw;
            }

            Sbc = new DlSuperBulkCopy();
        }

        /// <summary>
        /// Built with a backslash under the startup folder, e.g. a startup folder C:\App gives
        /// C:\App\text\readme.txt.
        /// </summary>
        public static string ReadmeFile = Application.StartupPath + @"\text\readme.txt";

        public static string HelpFile = Application.StartupPath + @"\text\help_args.txt";

        /// <summary>
        /// Static, so it is shared by every Core instance and replaced on each
        /// IsNewVersionAvailable call that reaches the real check.
        /// </summary>
        public static DLUpdater VersionChecker;
        public string[] Args;

        /// <summary>
        /// Null until ConvertArgsToKeyValueList runs. ApplyArgumentsToSettings treats it as a
        /// cache, so later changes to Args are not parsed again.
        /// </summary>
        public List<KeyValuePair<string, object>> ArgsAsKvList;

        public bool IsConsoleVersion { get; set; }

        public DLProjectWrapper Pw { get; set; }

        /// <summary>
        /// Set by a readline key; the value given with that key is ignored.
        /// </summary>
        public bool PauseAtTheEnd { get; set; }

        /// <summary>
        /// True when any parsed key contains "fakenewversion" (keys carry no switch); the value is
        /// ignored. Args are parsed first when they were not yet.
        /// </summary>
        public bool IsFakeNewVersion()
        {
            var result = false;
            ApplyArgumentsToSettings();
            if (ArgsAsKvList != null)
            {
                foreach (var unused in ArgsAsKvList.Where(st => st.Key.ToLower().Contains("fakenewversion")))
                {
                    result = true;
                }
            }

            return result;
        }

        public bool IsNewVersionAvailable()
        {
            var result = false;

            // A fakenewversion key short-circuits the check, so no upgrade XML is loaded and
            // VersionChecker keeps its previous value.
            if (IsFakeNewVersion()) { return true; }

            VersionChecker = new DLUpdater(Application.ProductVersion)
            {
                MyLogger = Pw.myLogger,
                xmlHttpPath = Settings.Default.xmlHttpPath,
            };

            // When the upgrade XML cannot be loaded, the result stays false, so a failed lookup
            // reads as no update.
            if (VersionChecker.LoadUpgradeXML())
            {
                result = VersionChecker.IsUpdateRequired();
            }

            return result;
        }

        public DlSuperBulkCopy Sbc { get; set; }

        private void ConvertArgsToKeyValueList()
        {
            // Switches start with '/' and split name from value at ':', e.g.
            // /InputFilename:data.csv.
            DLArgumentHandler argumentHandler = new(Args)
            {
                ArgumentEq = ":",
                ArgumentSwitch = "/",
            };
            ArgsAsKvList = argumentHandler.ToKeyValueList();
        }

        public void ApplyArgumentsToSettings()
        {
            if (ArgsAsKvList is null)
            {
                ConvertArgsToKeyValueList();
            }
        }

        /// <summary>
        /// Takes the executable's own folder out of PATH, runs CleanupPath and then writes the
        /// result. Errors are not caught here.
        /// </summary>
        private static void RemoveFolderFromEnvPath()
        {
            Console.WriteLine("Removing " + AppDomain.CurrentDomain.BaseDirectory + " from Path");
            DLEnvironmentPathControl pc = new();
            pc.RemoveFolderFromPath(AppDomain.CurrentDomain.BaseDirectory);
            pc.CleanupPath();
            pc.WritePath();
        }

        /// <summary>
        /// Same sequence as removal, but adds the executable's folder. Errors propagate to the
        /// caller, which catches them.
        /// </summary>
        private static void AddFolderToEnvPath()
        {
            Console.WriteLine("Adding " + AppDomain.CurrentDomain.BaseDirectory + " to Path");
            DLEnvironmentPathControl pc = new();
            pc.AddFolderToPath(AppDomain.CurrentDomain.BaseDirectory);
            pc.CleanupPath();
            pc.WritePath();
        }

        public static void ConsoleWriteColor(string message, ConsoleColor foreColor = ConsoleColor.Gray, ConsoleColor backColor = ConsoleColor.Black)
        {
            // The current colours are saved so that later output returns to them after the
            // message.
            ConsoleColor fgColor = Console.ForegroundColor;
            ConsoleColor bgColor = Console.BackgroundColor;

            Console.ForegroundColor = foreColor;
            Console.BackgroundColor = backColor;
            Console.WriteLine(message);

            Console.ForegroundColor = fgColor;
            Console.BackgroundColor = bgColor;
        }

        /// <summary>
        /// Does nothing until ApplyArgumentsToSettings has built the list. It then applies each
        /// pair in list order, so a repeated key ends with its last value.
        /// </summary>
        public void PopulateArgsInSbc()
        {
            if (ArgsAsKvList is null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> kvp in ArgsAsKvList)
            {
                // Keys are compared in lower case, so /InputFileName and /inputfilename match
                // alike. Each key is tested against every branch below.
                var key = kvp.Key.ToLower();

                // Matched by substring, not equality, and followed by Environment.Exit(0). The
                // process therefore ends with code 0 even when adding failed, and switches later
                // in the list are never applied.
                if (key.Contains("addtopath"))
                {
                    try
                    {
                        AddFolderToEnvPath();
                    }
                    catch (Exception e)
                    {
                        // The message box appears only in the windowed build. The red console line
                        // is written in both builds.
                        if (!IsConsoleVersion)
                        {
                            MessageBox.Show("Could not add folder to path. \nReason: " + e.Message + " \nYou may need to run with higher (admin) privileges. \nIn order to retry you can always run sbcp.exe /AddToPath (and sbcp.exe /RemoveFromPath)","Oops!",MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        ConsoleWriteColor("Could not add folder to path. \nReason: " + e.Message + " \nYou may need to run with higher (admin) privileges. \nIn order to retry you can always run sbcp.exe /AddToPath (and sbcp.exe /RemoveFromPath)", ConsoleColor.Red, ConsoleColor.Black);
                    }

                    Environment.Exit(0);
                }

                if (key.Contains("removefrompath"))
                {
                    // Unlike adding, a failure here is not caught, so the exception leaves the
                    // method before the exit call is reached.
                    RemoveFolderFromEnvPath();
                    Environment.Exit(0);
                }

                if (key == "inputfilename")
                {
                    Sbc.InputFileSettings.Filename = (string)kvp.Value;
                }

                if (key == "inputbuffersize")
                {
                    // long.Parse throws FormatException or OverflowException on bad text, and this
                    // method does not catch it. The same holds for every Parse call below.
                    Sbc.InputFileSettings.BufferSize = long.Parse((string)kvp.Value);
                }

                if (key == "inputmaximumreadbytes")
                {
                    Sbc.InputFileSettings.MaximumReadBytes = long.Parse((string)kvp.Value);
                }

                // Value in kilobytes, e.g. 4 gives 4 * 1024 = 4096 bytes. Whichever of the three
                // maximum-read keys comes last in the list wins.
                if (key == "inputmaximumreadkb")
                {
                    Sbc.InputFileSettings.MaximumReadBytes = long.Parse((string)kvp.Value) * 1024;
                }

                // Value in megabytes, e.g. 2 gives 2 * 1024 * 1024 = 2097152 bytes.
                if (key == "inputmaximumreadmb")
                {
                    Sbc.InputFileSettings.MaximumReadBytes = long.Parse((string)kvp.Value) * 1024 * 1024;
                }

                if (key == "inputhasheaders")
                {
                    Sbc.InputFileSettings.HasHeaders = bool.Parse((string)kvp.Value);
                }

                if (key == "inputautodetectheaders")
                {
                    Sbc.InputFileSettings.AutoDetectHeaders = bool.Parse((string)kvp.Value);
                }

                if (key == "inputautoguessdelimiters")
                {
                    Sbc.InputFileSettings.AutoGuessDelimiters = bool.Parse((string)kvp.Value);
                }

                if (key == "inputrowdelimiter")
                {
                    // The delimiters are read, changed and assigned back as a whole, so a column
                    // delimiter set earlier is kept.
                    var delims = Sbc.InputFileSettings.Delimiters;
                    delims.Row = (string)kvp.Value;
                    Sbc.InputFileSettings.Delimiters = delims;
                }

                if (key == "inputcolumndelimiter")
                {
                    var delims = Sbc.InputFileSettings.Delimiters;
                    // The exact text ![CDATA[ ]] is turned into a single-space column delimiter.
                    // Any other value is used as given.
                    if ((string)kvp.Value != @"![CDATA[ ]]")
                    {
                        delims.Column = (string)kvp.Value;
                    }
                    else
                    {
                        delims.Column = " ";
                    }
                    Sbc.InputFileSettings.Delimiters = delims;
                }

                if (key == "inputremovetextqualifier")
                {
                    Sbc.InputFileSettings.RemoveTextQualifier = bool.Parse((string)kvp.Value);
                }

                if (key == "outputconnectionstring")
                {
                    Sbc.OutputTableSettings.ConnectionString = (string)kvp.Value;
                }

                if (key == "outputtablename")
                {
                    Sbc.OutputTableSettings.TableName = (string)kvp.Value;
                }

                if (key == "outputdroptableifexists")
                {
                    Sbc.OutputTableSettings.OverwriteExistingTable = bool.Parse((string)kvp.Value);
                }

                if (key == "outputoptimizedatatypes")
                {
                    Sbc.OutputTableSettings.OptimizeDataTypes = bool.Parse((string)kvp.Value);
                }

                if (key == "allowasyncdatawrite")
                {
                    Sbc.AllowAsyncDataWrite = bool.Parse((string)kvp.Value);
                }

                if (key == "readline")
                {
                    PauseAtTheEnd = true;
                }

                if (key == "outputcustomfieldinputfilename")
                {
                    // CreateCustomFields is switched on even when the value is false, and it is
                    // set before bool.Parse can throw.
                    Sbc.OutputCustomFields.CreateCustomFields = true;
                    Sbc.OutputCustomFields.InputFilename = bool.Parse((string)kvp.Value);
                }

                if (key == "outputcustomfieldinputdirectory")
                {
                    Sbc.OutputCustomFields.CreateCustomFields = true;
                    Sbc.OutputCustomFields.InputDirectory = bool.Parse((string)kvp.Value);
                }
            } // end foreach
        }

        public void LoadArguments(int level = 0)
        {
            // Matched case-insensitively anywhere inside an argument.
            var argSwitch = "/ConfigFile:";

            // The foreach keeps enumerating the array it started with, even though Args is
            // replaced inside the loop.
            foreach (var arg in Args)
            {
                if (arg.IndexOf(argSwitch, StringComparison.CurrentCultureIgnoreCase) >= 0)
                {
                    // Only level 0 loads a file. The recursive call at level 1 scans the merged
                    // Args and does nothing, so a config switch found inside a loaded file is not
                    // followed.
                    if (level == 0)
                    {
                        DLArgumentHandler argHandler = new(Args)
                        {
                            ArgumentEq = ":",
                            ArgumentSwitch = "/",
                            LowerCaseArgs = true,
                            PW = Pw,
                        };

                        Pw?.WriteDebug("Loading configuration file: [" + argHandler.GetXmlConfigFileFromArgs() + "]", "Args");
                        try
                        {
                            argHandler.AddArgsFromXmlFile(argHandler.GetXmlConfigFileFromArgs());
                        }
                        catch (Exception)
                        {
                            // A missing or unreadable file only prints a warning. Args is still
                            // replaced by the handler's list below, and processing continues.
                            ConsoleColor cfgColor = Console.ForegroundColor;
                            Console.ForegroundColor = ConsoleColor.DarkYellow;
                            Console.WriteLine("Could not load " + argHandler.GetXmlConfigFileFromArgs());
                            Console.ForegroundColor = cfgColor;
                        }
                        Args = argHandler.Args;
                        LoadArguments(level + 1);
                    }
                }
            }
        }
    }
}
