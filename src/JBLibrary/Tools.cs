/*
 * Formatting helpers that zero-pad numeric strings and build date and time stamps from the local
 * clock, plus a way to run a console program without a window. CallRunHiddenConsoleAsync builds a
 * temp output path and runs the program with the input and that path. It then uses JB_Files to
 * replace the input file with the program's output. A false result means any step failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace JBLibrary
{
    public class Tools
    {
        /// <summary>
        /// Used only by CallRunHiddenConsoleAsync for deleting and copying.
        /// </summary>
        private JB_Files JBFiles = new JB_Files();

        /// <summary>
        /// The digits are padded to two, keeping the sign: "5" gives "05" and "-5" gives "-05".
        /// Longer strings are unchanged, and a null input throws.
        /// </summary>
        public string ToSiffer(string tall)
        {
            bool isNegative = tall.StartsWith("-");
            if (isNegative)
            {
                tall = tall.Substring(1);
            }

            if (tall.Length == 1)
            {
                tall = "0" + tall;
            }

            if (isNegative)
            {
                tall = "-" + tall;
            }

            return tall;
        }

        /// <summary>
        /// The digits are padded to three, keeping the sign: "7" gives "007", "-42" gives "-042"
        /// and "1234" stays the same.
        /// </summary>
        public string TreSiffer(string tall)
        {
            bool isNegative = tall.StartsWith("-");
            if (isNegative)
            {
                tall = tall.Substring(1);
            }

            if (tall.Length == 1)
            {
                tall = "00" + tall;
            }
            else if (tall.Length == 2)
            {
                tall = "0" + tall;
            }

            if (isNegative)
            {
                tall = "-" + tall;
            }
            return tall;
        }
        /// <summary>
        /// Each part is padded to two digits on the 24-hour clock, so 9:05:03 with ":" gives
        /// "09:05:03".
        /// </summary>
        public string TimeNow(string Separator)
        {
            string tidHour = DateTime.Now.Hour.ToString();
            if (tidHour.Length == 1) { tidHour = "0" + tidHour; }

            string tidMinute = DateTime.Now.Minute.ToString();
            if (tidMinute.Length == 1) { tidMinute = "0" + tidMinute; }

            string tidSecond = DateTime.Now.Second.ToString();
            if (tidSecond.Length == 1) { tidSecond = "0" + tidSecond; }

            return tidHour + Separator + tidMinute + Separator + tidSecond;
        }
        /// <summary>
        /// The order is year, month, day, with two-digit month and day: March with "-" gives a
        /// "-03-" middle part.
        /// </summary>
        public string DateToday(string Separator)
        {
            string Year = DateTime.Now.Year.ToString();
            string Month = DateTime.Now.Month.ToString();
            if (Month.Length == 1) { Month = "0" + Month; }
            string Day = DateTime.Now.Day.ToString();
            if (Day.Length == 1) { Day = "0" + Day; }

            return Year + Separator + Month + Separator + Day;
        }
        public string Date_TimeNow(string Separator)
        {
            // The same separator joins all six parts, so "_" gives the
            // year_month_day_hour_minute_second shape.
            return DateToday(Separator) + Separator + TimeNow(Separator);
        }
        public string DateYesterday(string Separator)
        {
            // Working from DateTime.Today lets AddDays roll over month and year ends correctly.
            var yesterday = DateTime.Today.AddDays(-1);

            var year = yesterday.Year.ToString().Substring(0, 4);
            string month = yesterday.Month.ToString();
            if (month.Length == 1) { month = "0" + month; }
            string day = yesterday.Day.ToString();
            if (day.Length == 1) { day = "0" + day; }

            return year + Separator + month + Separator + day;
        }
        public string DateTomorrow(string Separator)
        {
            var tomorrow = DateTime.Today.AddDays(1);

            var year = tomorrow.Year.ToString().Substring(0, 4);
            string month = tomorrow.Month.ToString();
            if (month.Length == 1) { month = "0" + month; }
            string day = tomorrow.Day.ToString();
            if (day.Length == 1) { day = "0" + day; }

            return year + Separator + month + Separator + day;
        }

        public async Task<bool> RunHiddenConsoleAsync(string path, string args)
        {
            string FunctionName = "RunHiddenConsoleAsync";
            try
            {
                path = path?.Trim();
                args = args?.Trim();
                if (!File.Exists(path))
                {
                    Log.ToAllError(FunctionName, "Not found: " + path, null);
                    return false;
                }

                // UseShellExecute must be false for output redirection. The working folder is the
                // program's own folder, so relative paths inside it resolve there.
                var psi = new ProcessStartInfo(path, args ?? "")
                {
                    WorkingDirectory = Path.GetDirectoryName(path)!,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using var p = Process.Start(psi);
                if (p == null)
                {
                    Log.ToAllError(FunctionName, "Failed to start process.", null);
                    return false;
                }

                // Both streams are read at the same time as the process runs, so a full output
                // pipe cannot stall the child while the exit is awaited.
                var outTask = p.StandardOutput.ReadToEndAsync();
                var errTask = p.StandardError.ReadToEndAsync();

                await Task.WhenAll(p.WaitForExitAsync(), outTask, errTask);

                Log.ToDebug(FunctionName, outTask.Result, null, true);
                // Success means exit code 0. Standard output is logged whatever the code.
                return p.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Log.ToAll(FunctionName, "", ex, Log.Level.Info);
                return false;
            }
        }

        public async Task<bool> CallRunHiddenConsoleAsync(string infile, string batFileName)
        {
            string FunctionName = "CallRunHiddenConsoleAsync";
            try
            {
                // The suffix holds seconds and milliseconds. "report.csv" at second 07, ms 123
                // gives "report_console_07123.csv" in the temp folder.
                string tid = "_console_" + DateTime.Now.ToString("ssfff");
                string fileName = Path.GetFileNameWithoutExtension(infile) + tid + Path.GetExtension(infile);
                string tmpFile = Path.Combine(Path.GetTempPath(), fileName);
                // Both paths are quoted as two arguments. The program must create the second file,
                // or the check below returns false and the input stays untouched.
                string args = $"\"{infile}\" \"{tmpFile}\"";
                if (!await RunHiddenConsoleAsync(batFileName, args))
                {
                    return false;
                }

                if (!File.Exists(tmpFile))
                {
                    return false;
                }

                // The original is deleted before the copy. If the copy then fails, the result is
                // false and the temp file stays in place.
                JBFiles.Delete(infile);
                if (!JBFiles.Copy(tmpFile, infile, "CallRunHiddenConsoleAsync"))
                {
                    return false;
                }

                JBFiles.Delete(tmpFile);
                return true;
            }
            catch (Exception ex)
            {
                Log.ToAll(FunctionName, "", ex, Log.Level.Info);
                return false;
            }
        }
    }
}
