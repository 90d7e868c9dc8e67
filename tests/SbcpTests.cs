/*
 * Runs sbcp.exe as a separate process and checks what it prints. It covers the readme and help
 * texts, arguments taken from an XML config file, a missing config file, a failure message,
 * waiting for Enter, and adding its folder to and removing it from the user's Path in the
 * registry.
 */
namespace Tests
{
    using System;
    using System.IO;
    using Microsoft.Win32;
    using Xunit;

    public class SbcpTests
    {
        [Fact]
        public void NoArgumentsPrintsTheReadmeAndImportsNothing()
        {
            // With no arguments at all, the readme is printed and nothing is imported.
            var output = TestSupport.RunSbcp(null);

            Assert.Contains("SBCP - imports delimited text files into SQL Server tables.", output);
            Assert.DoesNotContain("Oops!", output);
        }

        [Fact]
        public void QuestionMarkPrintsTheHelp()
        {
            Assert.Contains("/OutputCustomFieldInputDirectory:true", TestSupport.RunSbcp(null, "/?"));
        }

        [Fact]
        public void ImportsTheArgumentsOfAConfigFile()
        {
            // Quoted fields, a header row and LF line endings. The quotes must be stripped from
            // the stored values.
            var csv = TestSupport.NewFile("people.csv", "Name,City,Age\n\"Zoë\",\"Genève\",41\n\"José\",\"Málaga\",37\n");
            // Each element carries one switch by name, and &#10; sets a newline as the row
            // delimiter.
            var config = TestSupport.NewFile("args.xml", $@"<sbcp>
  <InputFilename>{csv}</InputFilename>
  <OutputConnectionString>{TestSupport.SqlConnectionString}</OutputConnectionString>
  <OutputTableName>ConfigPeople</OutputTableName>
  <OutputDropTableIfExists>true</OutputDropTableIfExists>
  <InputHasHeaders>true</InputHasHeaders>
  <InputColumnDelimiter>,</InputColumnDelimiter>
  <InputRowDelimiter>&#10;</InputRowDelimiter>
  <InputRemoveTextQualifier>true</InputRemoveTextQualifier>
</sbcp>");

            var output = TestSupport.RunSbcp(null, "/ConfigFile:" + config);

            Assert.Contains("2 Rows", output);
            Assert.Equal("Zoë|Genève|41\nJosé|Málaga|37", TestSupport.Rows(TestSupport.Select("ConfigPeople")));
        }

        [Fact]
        public void AMissingConfigFileIsReportedAndTheRunGoesOn()
        {
            var csv = TestSupport.NewFile("plain.txt", "a\tb\n");

            // The missing config file comes after the import switches, and the import must still
            // create its table.
            var output = TestSupport.RunSbcp(null, TestSupport.ImportArgs(csv, "AfterMissingConfig", "/ConfigFile:/nonexistent/args.xml"));

            Assert.Contains("Could not load /nonexistent/args.xml", output);
            Assert.Equal("a|b", TestSupport.Rows(TestSupport.Select("AfterMissingConfig")));
        }

        [Fact]
        public void AFailureIsReportedWithoutAStackTrace()
        {
            var output = TestSupport.RunSbcp(null, TestSupport.ImportArgs("/nonexistent/input.csv", "NeverCreated"));

            // "Oops!" is followed on the next line by the exception's message. The "   at " prefix
            // of stack-frame lines must not appear.
            Assert.Contains("Oops!\nCould not find file", output);
            Assert.DoesNotContain("   at ", output);
        }

        [Fact]
        public void ReadLineWaitsForEnterBeforeItEnds()
        {
            // An empty input line is typed only once sbcp has been seen still running after two
            // seconds, as Enter would be.
            Assert.Contains("SBCP v", TestSupport.RunSbcp("", "/ReadLine"));
        }

        [Fact]
        public void AddsAndRemovesItsFolderFromTheUserPath()
        {
            // Ends with a separator, as sbcp prints the folder.
            var folder = Path.GetDirectoryName(typeof(SbcpTests).Assembly.Location) + Path.DirectorySeparatorChar;

            Assert.Contains("Adding " + folder + " to Path", TestSupport.RunSbcp(null, "/AddToPath"));
            Assert.Contains(folder, UserPath());

            Assert.Contains("Removing " + folder + " from Path", TestSupport.RunSbcp(null, "/RemoveFromPath"));
            Assert.DoesNotContain(folder, UserPath());
        }

        /// <summary>Reads HKCU\Environment Path in a new domain, since Mono caches what a domain has read.</summary>
        private static string[] UserPath()
        {
            // ApplicationBase is the test folder, so the new domain can load this assembly to run
            // ReadUserPath. The value comes back through the domain's data slots, and the Path is
            // split on semicolons.
            var domain = AppDomain.CreateDomain("registry", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(SbcpTests).Assembly.Location) });
            domain.DoCallBack(ReadUserPath);
            var path = (string)domain.GetData("Path");
            AppDomain.Unload(domain);
            return path.Split(';');
        }

        private static void ReadUserPath()
        {
            // A missing Environment key or Path value yields "", so UserPath gets one empty entry
            // rather than null.
            AppDomain.CurrentDomain.SetData("Path", Registry.CurrentUser.OpenSubKey("Environment")?.GetValue("Path") ?? "");
        }
    }
}
