/*
 * Tests a command-line checker that scans an XML event log for messages containing an
 * OracleException and keeps the time of the last reported one in a small XML file. Each test
 * builds the two files in its own temporary directory, runs the program, and checks the printed
 * text and exit code together. The exit codes are 0 for OK, 2 for CRITICAL and 3 for a usage
 * error. The first test shows that a reported error moves the stored time forward, so the same
 * entry is not reported twice.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using Xunit;

namespace check_AresLog.Tests
{
    // Main ends through Environment.Exit, so each test runs the built program as a child process.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own directory, and
        /// Dispose removes it with everything inside.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("check_AresLog").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Arguments come in pairs of time, then message, so the count must be even: Log("t", "m")
        /// produces a single EventLog element.
        /// </summary>
        private static string Log(params string[] entries)
        {
            string body = "";
            for (int i = 0; i < entries.Length; i += 2)
                body += "<EventLog><DateTime>" + entries[i] + "</DateTime><Message>" + entries[i + 1] + "</Message></EventLog>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><EventLogs>" + body + "</EventLogs>";
        }

        private static string Tmp(string time) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><LastError><DateTime>" + time + "</DateTime></LastError>";

        private static string StoredTime(string tmp)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(tmp);
            return doc.SelectSingleNode("/LastError/DateTime").InnerText;
        }

        /// <summary>
        /// Only standard output is captured, so anything the program writes to standard error does
        /// not appear in the result.
        /// </summary>
        private static (string Output, int ExitCode) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "check_AresLog.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // Reading to the end before WaitForExit keeps a full output pipe from blocking the
            // child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode);
        }

        [Fact]
        public void NewerExceptionIsCriticalOnceAndMovesTheStoredTimeForward()
        {
            string message = "Unhandled exception Oracle.DataAccess.Client.OracleException ORA-12541: TNS:no listener";
            string log = Write("log.xml", Log(
                "2014-03-05T09:00:00.000", "Unhandled exception Oracle.DataAccess.Client.OracleException ORA-00001",
                "2014-03-05T22:20:30.123", message,
                "2014-03-05T23:00:00.000", "Service started"));
            string tmp = Write("tmp.xml", Tmp("2014-01-01 10:00:00 AM"));

            // Substring(19) starts at the space after "exception", so the expected text has two
            // spaces after the class name and no trailing newline. The 22:20 entry is reported
            // because it is the last matching entry after the stored time; the 23:00 entry does
            // not match.
            Assert.Equal(("CRITICAL: OracleException " + message.Substring(19), 2), Run(log, tmp));
            // The stored time keeps whole seconds on a 12-hour clock: 22:20:30.123 becomes
            // 10:20:30 PM.
            Assert.Equal("2014-03-05 10:20:30 PM", StoredTime(tmp));
            // The second run expects OK even though the entry is .123 s past the stored second.
            Assert.Equal(("OK: No OracleException error message found", 0), Run(log, tmp));
        }

        [Fact]
        public void MissingTmpFileIsCreatedWithTheCurrentTime()
        {
            string log = Write("log.xml", Log("2014-03-05T10:20:30.123", "Oracle.DataAccess.Client.OracleException ORA-03113"));
            string tmp = Path.Combine(dir, "tmp.xml");

            Assert.Equal(("OK: No OracleException error message found", 0), Run(log, tmp));
            // The culture is en-US because the stored text uses AM/PM.
            DateTime stored = DateTime.Parse(StoredTime(tmp), CultureInfo.CreateSpecificCulture("en-US"));
            // The window allows for the time the child process takes to start.
            Assert.InRange(DateTime.Now - stored, TimeSpan.Zero, TimeSpan.FromMinutes(5));
        }

        [Fact]
        public void LogWithoutOracleExceptionIsOkAndLeavesTmpFileAlone()
        {
            // The date lies in the future, so only the missing class name keeps this result OK.
            string log = Write("log.xml", Log("2030-01-01T00:00:00.000", "ORA-12541 without the exception class"));
            string tmp = Write("tmp.xml", Tmp("2014-01-01 10:00:00 AM"));

            Assert.Equal(("OK: No OracleException error message found", 0), Run(log, tmp));
            // The file text is compared exactly to show it was not rewritten.
            Assert.Equal(Tmp("2014-01-01 10:00:00 AM"), File.ReadAllText(tmp));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            string usage = "Incorrect Arguments." + Environment.NewLine
                + "Usage: check_AresLog <Ares Log full name> <Ares TMP file>" + Environment.NewLine;
            Assert.Equal((usage, 3), Run(Path.Combine(dir, "log.xml")));
        }

        [Fact]
        public void MalformedLogIsCriticalWithTheParserMessage()
        {
            string log = Write("log.xml", "<EventLogs><EventLog>");
            // The expected text comes from the same parser, so it follows whatever message the
            // parser gives for this input.
            XmlException error = Assert.Throws<XmlException>(() => new XmlDocument().Load(log));

            Assert.Equal(("CRITICAL: " + error.Message + Environment.NewLine, 2), Run(log, Path.Combine(dir, "tmp.xml")));
        }
    }
}
