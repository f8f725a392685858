/*
 * Runs the built check_w32tm program under mono with xUnit, passing its key=value arguments and
 * checking its full output, last non-empty line and exit code. Run starts each process and can
 * shift the clock seen by ntpdig through a wrapper script placed first on PATH. The tests cover
 * offset thresholds, debug output, information commands and argument or measurement errors, and
 * expect exit codes 0, 1, 2 and 3 for OK, WARNING, CRITICAL and UNKNOWN.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace check_w32tm.Tests
{
    // Runs the built program as its users do, against the w32tm.exe stand-in and the time server
    // that stubs/setup provides on 127.0.0.1.
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public class CheckW32tmTests
    {
        /// <summary>
        /// Resolved four directories up from the test output directory, so the program must already
        /// be built in Debug for net48.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/check_w32tm.exe"));

        private static (string Output, string StatusLine, int ExitCode) Run(string args, string clock = null)
        {
            var psi = new ProcessStartInfo("mono", Exe + " " + args) { RedirectStandardOutput = true };
            if (clock != null)
            {
                // The local clock is set off with faketime for the measurement that ntpdig makes:
                // libfaketime preloaded into mono itself now and then crashes mono as it exits.
                string dir = Directory.CreateTempSubdirectory().FullName;
                // The clock value, such as -7s, goes straight to faketime -f; exec replaces the
                // shell, and "$@" passes ntpdig's own arguments through.
                File.WriteAllText(dir + "/ntpdig", "#!/bin/sh\nexec faketime -f " + clock + " /usr/bin/ntpdig \"$@\"\n");
                // Without the execute bit the PATH lookup would skip this script and fall through
                // to the real ntpdig.
                File.SetUnixFileMode(dir + "/ntpdig", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                psi.Environment["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH");
            }

            using var process = Process.Start(psi);
            // Reading all of stdout before WaitForExit keeps a full pipe buffer from blocking the
            // child while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trimming \r and spaces lets CRLF and LF output compare alike; Last throws if the
            // program printed no non-empty line.
            string statusLine = output.Split('\n').Select(line => line.TrimEnd('\r', ' ')).Last(line => line.Length > 0);
            return (output, statusLine, process.ExitCode);
        }

        [Theory]
        [InlineData(null, "", 0, "OK", "5;10", 0)]
        [InlineData("-7s", "", 7, "WARNING", "5;10", 1)]
        [InlineData("-12s", "", 12, "CRITICAL", "5;10", 2)]
        [InlineData("+7s", "", -7, "WARNING", "5;10", 1)]
        [InlineData("+12s", "", -12, "CRITICAL", "5;10", 2)]
        [InlineData("-7s", " warning=2 critical=6", 7, "CRITICAL", "2;6", 2)]
        [InlineData("-7s", " warning=8 critical=9", 7, "OK", "8;9", 0)]
        public void ComparesTheOffsetWithTheThresholds(string clock, string thresholds, double offset, string status, string perfThresholds, int exitCode)
        {
            var run = Run("host=127.0.0.1" + thresholds, clock);
            // The \1 backreference requires the perfdata Offset to equal the printed offset. A
            // local clock set back 7s yields a positive offset of 7.
            var match = Regex.Match(run.StatusLine, "^" + status + @" - Offset to 127\.0\.0\.1: (\S+)s \| Offset=\1;" + perfThresholds + "$");
            Assert.True(match.Success, run.Output);
            // A tolerance of 0.5s absorbs measurement jitter: with clock +12s, any offset from
            // -12.5 to -11.5 passes.
            Assert.InRange(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), offset - 0.5, offset + 0.5);
            Assert.Equal(exitCode, run.ExitCode);
        }

        [Fact]
        public void DebugPrintsTheSettingsAndTheToolsOutput()
        {
            var run = Run("host=127.0.0.1 debug");
            Assert.Contains("Host: 127.0.0.1\nWarning: 5\nCritical: 10\nTimeout: 15\n", run.Output);
            // After the \r characters are removed, the pattern expects the tracking line, two
            // further lines, and then a line ending in a signed offset with seven decimals.
            Assert.Matches(@"Tracking 127\.0\.0\.1\.\n(.*\n){2}.*, [+-]\d{2}\.\d{7}s\n", run.Output.Replace("\r", ""));
            Assert.Matches(@"\nOffset: \S+\n", run.Output);
            Assert.StartsWith("OK - Offset to 127.0.0.1: ", run.StatusLine);
            Assert.Equal(0, run.ExitCode);
        }

        [Theory]
        [InlineData("version", "check_w32tm - Revision: 2.1 de\n")]
        [InlineData("help", "     host     - Timeserver (required)\n")]
        [InlineData("usage", "check_w32tm host=<NTP-Server>\r\n")]
        public void InformationEndsUnknown(string args, string text)
        {
            var run = Run(args);
            Assert.Contains(text, run.Output);
            Assert.Contains("Report Bugs to:bugs@sample-monitoring.example\n", run.Output);
            Assert.Equal("UNKNOWN -", run.StatusLine);
            Assert.Equal(3, run.ExitCode);
        }

        [Theory]
        [InlineData("", "check_w32tm host=<NTP-Server>", "UNKNOWN -")]
        [InlineData("host=127.0.0.1 warning=11", "", "UNKNOWN - Warning threshold should not be greater than critical threshold")]
        [InlineData("host=127.0.0.1 timeout=x", "ERROR: Conversion from string \"x\" to type 'Integer' is not valid.", "UNKNOWN -")]
        [InlineData("host=127.0.0.3 timeout=1", "", "UNKNOWN - UNKNOWN - Plugin terminated. Timeout achieve (1 sec)")]
        [InlineData("host=nosuch.invalid", "ERROR: Input string was not in a correct format.", "UNKNOWN -")]
        public void ArgumentAndMeasurementErrorsEndUnknown(string args, string text, string statusLine)
        {
            // Cases cover a missing host, warning 11 above the default critical 10, a non-numeric
            // timeout, a silent host with a 1-second timeout, and an unresolvable name.
            var run = Run(args);
            Assert.Contains(text, run.Output);
            Assert.Equal(statusLine, run.StatusLine);
            Assert.Equal(3, run.ExitCode);
        }
    }
}
