/*
 * Checks how far the local clock is from a time server and reports the result as a
 * monitoring-plugin status and exit code. Main reads key=value arguments into static fields,
 * starts a watchdog timer and runs w32tm.exe through callExe. It then pulls the offset in seconds
 * out of the tool's output and compares its absolute value with the warning and critical
 * thresholds. Every path ends in ExitToNagios, which prints one status line and ends the process.
 * The help, usage and version printers, the timeout handler and failures in callExe also end
 * there.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace check_w32tm
{
    static class check_w32tm
    {
        private const string AUTHOR = "Sample Monitoring Works";
        private const string EMAIL = "bugs@sample-monitoring.example";
        private const string PROGRAMNAME = "check_w32tm";
        private const string VERSION = "Revision: 2.1 de";
        private const int OK = 0;
        private const int WARNING = 1;
        private const int CRITICAL = 2;
        private const int UNKNOWN = 3;
        /// <summary>
        /// Starts at OK. ReturnCode only ever raises it, so the worst status set wins.
        /// </summary>
        private static int _returnCode = OK;

        private static int ReturnCode
        {
            get
            {
                return _returnCode;
            }

            set
            {
                // A value lower than the current code is ignored. For example, setting WARNING and
                // then OK leaves WARNING.
                if (value > _returnCode)
                {
                    _returnCode = value;
                }
            }
        }

        private static string W32TM = Environment.GetFolderPath(Environment.SpecialFolder.System) + System.IO.Path.DirectorySeparatorChar + "w32tm.exe";
        private static string host = "notSet";
        /// <summary>
        /// #HOST# is replaced with the host argument during parsing. The command asks for a single
        /// sample.
        /// </summary>
        private static string cmdArgs = "/stripchart /computer:#HOST# /dataonly /samples:1";
        private static int warn = 5;
        private static int crit = 10;
        private static bool debug = false;
        private static int timeout = 15;
        private static System.Timers.Timer _timer;

        /// <summary>
        /// Assigning through the property rather than the field makes the setter attach
        /// pluginTimedout before Main runs.
        /// </summary>
        static check_w32tm()
        {
            timer = new System.Timers.Timer();
        }

        private static System.Timers.Timer timer
        {
            get
            {
                return _timer;
            }

            // The setter detaches the handler from the old timer before attaching it to the new
            // one, so only one timer can fire the timeout.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                System.Timers.ElapsedEventHandler handle_timer = pluginTimedout;
                if (_timer != null)
                {
                    _timer.Elapsed -= handle_timer;
                }

                _timer = value;
                if (_timer != null)
                {
                    _timer.Elapsed += handle_timer;
                }
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string W32TM_Output;
            double Offset;
            string PerfData;
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            try
            {
                foreach (string arg in args)
                {
                    if (arg.ToLower().StartsWith("host="))
                    {
                        // Keeps only the text between the first and second '='.
                        host = arg.Split('=')[1];
                        cmdArgs = cmdArgs.Replace("#HOST#", host);
                    }

                    if (arg.ToLower().StartsWith("warning="))
                    {
                        warn = Conversions.ToInteger(arg.Split('=')[1]);
                    }

                    if (arg.ToLower().StartsWith("critical="))
                    {
                        crit = Conversions.ToInteger(arg.Split('=')[1]);
                    }

                    if (arg.ToLower().StartsWith("debug"))
                    {
                        debug = true;
                    }

                    if (arg.ToLower().StartsWith("version"))
                    {
                        // PrintVersion, PrintUsage and PrintHelp all end the process. Arguments
                        // after them are never handled.
                        PrintVersion();
                    }

                    if (arg.ToLower().StartsWith("usage"))
                    {
                        PrintUsage();
                    }

                    if (arg.ToLower().StartsWith("help"))
                    {
                        PrintHelp();
                    }

                    if (arg.ToLower().StartsWith("timeout="))
                    {
                        timeout = Conversions.ToInteger(arg.Split('=')[1]);
                    }
                }

                if (host.Equals("notSet"))
                {
                    PrintUsage();
                    // ExitToNagios ends the process, so no code below runs without a host.
                    ExitToNagios(UNKNOWN, "Arguments not set correctly or missing. Please use ARG=VALUE");
                }

                if (warn > crit)
                {
                    ExitToNagios(UNKNOWN, "Warning threshold should not be greater than critical threshold");
                }

                if (debug)
                {
                    Console.WriteLine("Host: " + host);
                    Console.WriteLine("Warning: " + warn.ToString());
                    Console.WriteLine("Critical: " + crit.ToString());
                    Console.WriteLine("Timeout: " + timeout.ToString());
                }

                // Converts seconds to milliseconds, so the default of 15 gives 15000. A value too
                // large for int throws OverflowException, which the catch block reports.
                timer.Interval = checked(timeout * 1000);
                timer.Enabled = true;
                // Blocks until w32tm closes its output. If that takes longer than the interval,
                // the timer ends the process from a thread-pool thread.
                W32TM_Output = callExe(W32TM, cmdArgs);
                if (debug)
                {
                    Console.Write("\r\n" + W32TM_Output + "\r\n");
                }

                // Takes the first signed number with at least two integer digits and exactly seven
                // decimals. For example, "+00.0123456s" yields 0.0123456.
                Offset = Convert.ToDouble(Regex.Match(W32TM_Output, @"(\+|-)\d{2,}\.\d{7}").Value);
                if (debug)
                {
                    Console.WriteLine("Offset: " + Conversions.ToString(Offset));
                }

                PerfData = null;
                // The thresholds apply to both signs. With warn=5 and crit=10, -7.2 gives WARNING,
                // 10.0 gives CRITICAL and 4.9 gives OK.
                if (Offset >= crit | Offset <= checked(crit * -1))
                {
                    ReturnCode = CRITICAL;
                }
                else if (Offset >= warn | Offset <= checked(warn * -1))
                {
                    ReturnCode = WARNING;
                }
                else
                {
                    ReturnCode = OK;
                }

                // Text before '|' is the readable status and the rest is performance data. For
                // example, host ntp1 with offset 0.5 gives "Offset to ntp1: 0.5s |
                // Offset=0.5;5;10".
                PerfData = "Offset to " + host + ": " + Offset.ToString() + "s | Offset=" + Offset.ToString() + ";" + warn.ToString() + ";" + crit.ToString();
                ExitToNagios(ReturnCode, PerfData);
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    Console.WriteLine(ex.StackTrace);
                }

                // PrintUsage exits with UNKNOWN, so any exception ends the run with code 3.
                Console.WriteLine("\r\nERROR: " + ex.Message);
                PrintUsage();
            }
        }

        // Function to call the w32tm Windows program
        public static string callExe(string path, string cmdArgs)
        {
            string result;
            try
            {
                // Checks for the file before Process.Start, so a missing executable gets its own
                // message.
                if (!File.Exists(path))
                {
                    ExitToNagios(UNKNOWN, "UNKNOWN - File not found (" + path + ")");
                }

                ProcessStartInfo psi;
                Process p;
                StreamReader sr;
                psi = new ProcessStartInfo(path, cmdArgs);
                // Shell execute must be off to redirect standard output. CreateNoWindow keeps a
                // console window from opening.
                psi.UseShellExecute = false;
                psi.ErrorDialog = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                p = Process.Start(psi);

                sr = p.StandardOutput;
                result = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception ex)
            {
                ExitToNagios(UNKNOWN, "UNKNOWN - " + ex.Message);
                result = null;
            }

            return result;
        }

        public static void ExitToNagios(int returnCode, string message)
        {
            // Turns the timer off first so the timeout handler cannot fire while this exit is in
            // progress.
            timer.Enabled = false;
            if (returnCode == OK)
            {
                Console.WriteLine("OK - " + message + "\r\n");
            }
            else if (returnCode == WARNING)
            {
                Console.WriteLine("WARNING - " + message + "\r\n");
            }
            else if (returnCode == CRITICAL)
            {
                Console.WriteLine("CRITICAL - " + message + "\r\n");
            }
            else
            {
                // Any code other than 0, 1 or 2 is reported and returned as UNKNOWN. A null
                // message adds nothing after the status word.
                returnCode = UNKNOWN;
                Console.WriteLine("UNKNOWN - " + message + "\r\n");
            }

            Environment.Exit(returnCode);
        }

        // Event to handle timeout
        public static void pluginTimedout(object sender, EventArgs e)
        {
            // Runs on the timer's thread and ends the whole process with UNKNOWN, even while
            // callExe is still waiting for w32tm.
            ExitToNagios(UNKNOWN, "UNKNOWN - Plugin terminated. Timeout achieve (" + timeout.ToString() + " sec)");
        }

        public static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2009-" + DateTime.Now.Year.ToString() + " " + AUTHOR);
            Console.WriteLine("Report Bugs to:" + EMAIL);
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " plugin for Nagios. Compare localtime with a timeserver. Using w32tm.exe");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("     host     - Timeserver (required)");
            Console.WriteLine("     warning  - Warning threshold (default=5)");
            Console.WriteLine("     critical - Critical threshold (default=10)");
            Console.WriteLine("     timeout  - Seconds before the plugin times out (default = 15)");
            Console.WriteLine("     version  - Plugin version");
            Console.WriteLine("     help     - Show this text");
            Console.WriteLine("     debug    - Print details. NOT for use with nagios");
            // Help output always exits with UNKNOWN, just like usage and version.
            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " host=<NTP-Server>\r\n");
            Console.WriteLine("Copyright (C) 2009-" + DateTime.Now.Year.ToString() + " " + AUTHOR);
            Console.WriteLine("Report Bugs to:" + EMAIL);
            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintVersion()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2009-" + DateTime.Now.Year.ToString() + " " + AUTHOR);
            Console.WriteLine("Report Bugs to:" + EMAIL);
            ExitToNagios(UNKNOWN, null);
        }
    }
}
