/*
 * Polls a server on a fixed interval for one XML descriptor per configured service, downloads each
 * file whose time or URL changed using Basic authentication, and moves it into a configured
 * destination, with optional external programs run before and after each download. All state is
 * held in static members of MainCode, chiefly the single Settings instance and the flags
 * WorkInProgress, updateNow and Shutdown. StartUp reads Settings.ini, starts a watcher on a
 * metadata file, deletes leftover temp files and enters MainLoop, which runs Process and then
 * SilentIfOld every round before waiting. When the metadata file changes, Generate parses it,
 * posts the current and next track to a URL and, on success, moves playTime forward. SilentIfOld
 * compares playTime with the clock to decide when to put a dummy file in place.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using static JBLibrary.Log;

//########

namespace ZendeZo
{
    /// <summary>
    /// Everything here is static, so a process has exactly one scheduler, one Settings object and
    /// one watcher; Settings and Service are nested types holding the values read from Settings.ini
    /// and the per-service change-tracking data.
    /// </summary>
    public class MainCode
    {
        /// <summary>
        /// JB runs the external pre/post programs, file reads Settings.ini, JB_Strings checks
        /// numbers and cuts text between tags, and HtmlDownloader fetches the service XML.
        /// </summary>
        private static readonly JBLibrary.Tools JB = new();
        public static readonly JBLibrary.JB_Files file = new();
        public static readonly JBLibrary.JB_Strings JB_Strings = new ();
        public static readonly JBLibrary.HtmlDownloader HtmlDownloader = new ();
        //
        public static bool WorkInProgress = false;
        /// <summary>
        /// Readonly and true, so StartUp always goes on into MainLoop.
        /// </summary>
        public static readonly bool startAutomatically = true;
        public static int intervalMinutes = 10;
        private static readonly Settings AllSettings = new ();
        /// <summary>
        /// Rewritten by MainLoop's wait loop as the milliseconds left, clamped to the range 0 to
        /// the interval; progressBarMaxValue holds that interval, so the two values form a
        /// countdown ratio.
        /// </summary>
        public static int milliSecondsToNextUpdate = 0;
        public static int progressBarMaxValue = int.MaxValue;
        public static string FormLabelText = "";
        public static string LogLineToScreen = "";
        /// <summary>
        /// Setting updateNow to true ends the current wait early, and MainLoop clears it at the
        /// start of each round; Shutdown stops both loops and is also set by GetAllSettings on
        /// fatal ini errors.
        /// </summary>
        public static bool updateNow = false;
        public static bool Shutdown = false;
        public const string versionNumber = "4.7";
        /// <summary>
        /// Replaced by StartFileWatcher; null when no metadata file is configured or the file did
        /// not exist when the watcher was set up.
        /// </summary>
        private static FileSystemWatcher? watcher = null;

        //########
       private static void LogDetail(string function, string message)
       {
           // debugMode comes from the statically imported Log class and is overwritten by
           // GetAllSettings from the DEBUG key, so detail logging follows Settings.ini after every
           // successful read.
           if (!debugMode)
               return;

           JBLibrary.Log.ToAll(function, message);
       }

       //########
        public static void StartUp()
        {
            // Uses fatal mode, so a missing Settings.ini or a bad KOPIERTIL or MINUTTER value
            // shows a message box, calls Application.Exit and sets Shutdown.
            GetSettings();
            // If GetSettings has just started a watcher because the metadata path changed, this
            // call disposes it and creates a fresh one for the same file; with no metadata path it
            // only clears the field.
            StartFileWatcher();

            string tempDir = Path.GetTempPath();
            // Matches the temp names DownloadFileAsync builds (<name>_downloader.tmp), which are
            // left behind when a run ends between writing a temp file and moving it.
            string suffix = "_downloader.tmp";
            if (Directory.Exists(tempDir))
            {
                try
                {
                    // The match uses Contains, not EndsWith. A single failed delete throws into
                    // the catch and ends the loop, so any remaining matches stay until the next
                    // start.
                    foreach (string f in Directory.GetFiles(tempDir))
                    {
                        if (Path.GetFileName(f).Contains(suffix))
                        {
                            File.Delete(f);
                            LogDetail("StartUp", "Deleted tempfile: " + f);
                        }
                    }
                }
                catch (Exception ex)
                {
                    JBLibrary.Log.ToAllError("StartUp", "Kunne ikke slette midlertidig fil", ex);
                }            
            }
            else
            {
                LogDetail("StartUp", "Temp directory does not exist: " + tempDir);
            }

            // MainLoop is async void, so StartUp returns to its caller at MainLoop's first pending
            // await, and exceptions escaping MainLoop do not reach StartUp.
            if (startAutomatically)
            {
                MainLoop();
            }
        }

        //########

        public static async void MainLoop()
        {
            // Try every X minutes
            while (!Shutdown)
            {
                FormLabelText = "Sjekker...";
                updateNow = false;
                // Non-fatal mode only logs problems. GetAllSettings assigns its fields only after
                // a full successful parse, so a failed reread leaves the previous values in force
                // and the round continues with them.
                GetSettings(false); // Just read settings, no refresh for now
                await Process(AllSettings);

                // Runs after the downloads, so a freshly downloaded file is in place before the
                // silence check looks at the destination.
                await SilentIfOld(AllSettings);

                // Example: minutes = 10 gives 10 * 60 * 1000 = 600000 ms. With minutes = 0 the
                // interval is 0 and the wait loop is skipped, so the next round starts at once.
                // The arithmetic is int, so values above 35791 minutes overflow.
                var intervalMs = (AllSettings.minutes) * 60 * 1000;
                // Keeps the maximum at least 1 even when the interval is 0.
                progressBarMaxValue = Math.Max(intervalMs, 1);
                FormLabelText = "Neste sjekk: " + (DateTime.Now.AddMilliseconds(intervalMs).ToString("HH:mm:ss"));
                var sw = Stopwatch.StartNew();

                // Blocks in 100 ms slices while Application.DoEvents pumps window messages. The
                // loop exits on Shutdown, on updateNow, when WorkInProgress is set or when the
                // interval has elapsed.
                while (!Shutdown && !WorkInProgress && !updateNow && sw.ElapsedMilliseconds < intervalMs)
                {
                    // Example: intervalMs 600000 with 1500 ms elapsed gives 598500; the clamp
                    // keeps the value from going below 0 if the elapsed time overshoots.
                    milliSecondsToNextUpdate = (int)Math.Clamp(intervalMs - sw.ElapsedMilliseconds, 0, intervalMs);
                    Thread.Sleep(100);
                    Application.DoEvents();                    
                }
            }

            // Reached only after Shutdown is set, because the outer loop otherwise never ends.
            Application.Exit();
        }

        /// <summary>
        /// Does its work synchronously and returns an already completed task on every path. It acts
        /// only once playTime plus 2 minutes has passed. Example: Generate at 12:00:00 with Seconds
        /// = 180 sets playTime to 12:03:00, so the check starts firing after 12:05:00. Until
        /// Generate first succeeds, playTime is the time the Settings object was created.
        /// </summary>
        public static Task SilentIfOld(Settings _AllSettings)
        {
            try
            {
                if (_AllSettings == null)
                    return Task.CompletedTask;

                if (_AllSettings.playTime.AddMinutes(2) < DateTime.Now)
                {
                    //Station name with æøa replaced
                    var stationName = _AllSettings.StationName;
                    // Only the lowercase letters are replaced, so uppercase Æ, Ø and Å stay in the
                    // name. Example: "sørøst" becomes "sorost".
                    stationName = stationName.Replace("æ", "ae").Replace("ø", "o").Replace("å", "aa");

                    // Example: destinationDirectory D:\Out, station "sorost" and format "wav" give
                    // D:\Out\stikk_sorost.wav.
                    string destFile = Path.Join(_AllSettings.destinationDirectory, "stikk_" + stationName + "." + _AllSettings.format);

                    // Replace the existing file with the dummy if their sizes differ
                    if (File.Exists("dummy.wav")) 
                    { 
                        // "dummy.wav" is resolved against the working directory. Nothing happens
                        // if either file is missing, so no stikk file is created where none
                        // existed.
                        if (File.Exists(destFile))
                        {
                            long fileSize1 = new FileInfo("dummy.wav").Length;
                            long fileSize2 = new FileInfo(destFile).Length;

                            // Equal sizes are taken to mean the dummy is already in place, so the
                            // copy happens once per silent period instead of every round.
                            if (fileSize1 != fileSize2)
                            {
                                File.Delete(destFile);
                                File.Copy("dummy.wav", destFile, true);
                                LogDetail("Dummy file", destFile);
                            }
                        }
                    }
                    return Task.CompletedTask;  
                }                    
            }
            catch (Exception ex)
            {
                ToAll("Process", "", ex);
            }
            return Task.CompletedTask;
        }

        //########        
        public static bool GetSettings(bool fatal = true)
        {
            // Captured before the reread so a changed metadata path can be detected and the
            // watcher restarted.
            var oldMetaDataFile = AllSettings.MetaDataFile;

            if (!AllSettings.GetAllSettings(fatal))
                return false;

            // Starts with "?", so it can be appended directly to the XML URL and to the download
            // URL, which adds further "&" parameters after it. Values are concatenated without URL
            // encoding.
            AllSettings.informationstring = "?&user=" + AllSettings.username + "&machinename=" + Environment.MachineName + "&version=" + versionNumber;

            // The comparison ignores case, so a change that differs only in letter case does not
            // restart the watcher.
            if (!string.Equals(oldMetaDataFile, AllSettings.MetaDataFile, StringComparison.OrdinalIgnoreCase))
                StartFileWatcher();

            return true;
        }

        //########
        public static void ShowSettings()
        {
            OpenSettingsIni();
        }

        // Åpner Settings.ini i programmet systemet bruker for filen (xdg-open under Mono på Linux)
        private static void OpenSettingsIni()
        {
            try
            {
                // A relative "Settings.ini" resolves against the working directory, the same place
                // SettingsFileName looks first.
                string path = Path.GetFullPath(AllSettings.SettingsFileName);
                // On Unix the quoted path is passed to xdg-open; elsewhere shell execution opens
                // the file with its associated program. A failure is only logged.
                System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + path + "\"")
                    : new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ToAllError("OpenSettingsIni", AllSettings.SettingsFileName, ex);
            }
        }

        //########
        private static async Task Process(Settings settings)
        {
            try
            {
                // Cleared again on each exit path below: the low-space return, the normal end and
                // the catch.
                WorkInProgress = true;

                //----
                int iErrorCount = 0;

                // Sjekk om det finnes nok plass til å gjøre en nedlasting
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    // Skipping drives that are not ready avoids exceptions from reading
                    // TotalFreeSpace on them.
                    if (!d.IsReady)
                        continue;

                    // Only the drive whose Name equals the destination's root is checked, and the
                    // comparison is case-sensitive. A relative destination has an empty root,
                    // matches no drive and skips the check. The threshold is 50000000 bytes, about
                    // 47.7 MB.
                    if ((d.Name != Path.GetPathRoot(settings.destinationDirectory)) || // Bare sjekk der skal skrives til
                        (d.TotalFreeSpace >= 50000000))
                        continue;

                    // Integer division by 1024 twice gives whole megabytes, for example 31457280
                    // bytes gives 30. Returning here abandons the whole round.
                    ToAllError("Process", "Ikke nok plass på " + d.Name + " (" + (d.TotalFreeSpace / 1024 / 1024).ToString("N0") + " MB)");
                    WorkInProgress = false;
                    return;
                }

                //--
                var FilesToDownload = new List<Service>();

                //########
                // Get all the xml files first
                var tasks = new List<Task>();
                // GetXmlInfoAsync fetches synchronously, so Task.Run is what makes the services
                // fetch in parallel. The lock is needed because List is not thread-safe, and the
                // list order follows completion order.
                foreach (Service service in settings.ServiceList)
                {
                    tasks.Add(Task.Run(async () =>
                    {
                        if (await service.GetXmlInfoAsync(settings))
                        {
                            //Add to list of files
                            lock (FilesToDownload)
                            {
                                FilesToDownload.Add(service);
                            }
                        }
                    }));
                }
                // If any fetch throws, the await rethrows and the outer catch logs it and clears
                // WorkInProgress, so no downloads happen in that round.
                await Task.WhenAll(tasks);

                //########
                using HttpClient client = new();
                //Add authentication headers
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(
                    $"{AllSettings.username}:{AllSettings.password}")));

                //########
                var resultTasks = new List<Task<Result>>();
                // All downloads start at once and share one client, whose Basic header is the
                // base64 of username:password in ASCII. The using declaration disposes the client
                // only when Process returns, after every result has been awaited.
                foreach (var s in FilesToDownload)
                {
                    resultTasks.Add(DownloadFileAsync(client, s, settings));
                }

                // A count of 1 gives no plural suffix; 2 or more append "er".
                if (FilesToDownload.Count > 0)
                {
                    string s = "";
                    if (FilesToDownload.Count > 1)
                        s = "er";

                    FormLabelText = "Laster ned " + FilesToDownload.Count + " fil" + s + ".";
                    ToDebug("Process", FilesToDownload.Count.ToString() + " files.");
                }

                // Errors inside DownloadFileAsync's three try blocks come back as results with
                // Success = false instead of exceptions, so they are counted here.
                var results = await Task.WhenAll(resultTasks);
                iErrorCount = results.Count(r => !r.Success);

                if (iErrorCount > 0)
                    ToAllError("Process", "Nedlastingen feilet for " + iErrorCount.ToString() + " fil" + (iErrorCount > 1 ? "er" : "") + ".");
                
                //----
                WorkInProgress = false;
            }
            catch (Exception ex)
            {
                WorkInProgress = false;
                ToAll("Process", "", ex);
            }
        }

        //########
        private static async Task<Result> DownloadFileAsync(HttpClient client, Service service, Settings settings)
        {
            var tmpFile = Path.GetTempPath() + Path.GetFileNameWithoutExtension(service.URL) + "_downloader.tmp";
            // External program to do something before processing the file
            try
            {
                // Runs once per download with empty arguments. An empty or missing path is skipped
                // without logging. Because downloads run concurrently, pre programs for different
                // services can overlap.
                if ((settings.externalFilePre != "") && File.Exists(settings.externalFilePre))
                {
                    await JB.RunHiddenConsoleAsync(settings.externalFilePre, "");
                    LogDetail("ExternalFilePre", settings.externalFilePre);
                }                    

                // Download the feed data
                var Response = await client.GetAsync(service.URL + settings.informationstring + "&filename=" + service.Name + "&format=" + settings.format, HttpCompletionOption.ResponseHeadersRead);
                // Throws HttpRequestException for a non-2xx status. ResponseHeadersRead lets the
                // body stream into the file instead of being buffered in memory first.
                Response.EnsureSuccessStatusCode();                /* Throw if not a success code.    */

                // Save the downloaded file
                using (var fs = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (Stream httpStream = await Response.Content.ReadAsStreamAsync())
                {
                    // The using blocks close the temp file before File.Move runs.
                    await httpStream.CopyToAsync(fs);
                }
            }
            catch (Exception ex)
            {
                // A 404 is recognised only from the message text, which must contain both "404"
                // and "Not Found", and is logged at debug level. Every other error is logged
                // fully.
                if (ex is HttpRequestException hre &&
                hre.Message.Contains("404", StringComparison.Ordinal) &&
                hre.Message.Contains("Not Found", StringComparison.OrdinalIgnoreCase))
                {
                    ToDebug("DownloadFileAsync (ExternalFile_pre)", service.Name + " " + ex.Message);
                }
                else
                {
                    ToAll("DownloadFileAsync (ExternalFile_pre)", service.Name + " " + ex.Message, ex);
                }

                // With prevUrl cleared, GetXmlInfoAsync sees a changed URL next round even if the
                // XML is unchanged, so the file is fetched again.
                service.prevUrl = ""; // Prøv igjen ved neste sjekk
                return new Result(false, ex.Message);
            }

            // Move the downloaded file to its destination
            try
            {
                // FormatName is appended as-is and needs its own dot: ".mp3" gives news.mp3, while
                // "mp3" gives newsmp3.
                string extension = Path.GetExtension(service.URL);
                if ((settings.FormatName != null) && (settings.FormatName != ""))
                    extension = settings.FormatName;

                //- - - - - - - - -- -
                var copyFilename = settings.destinationDirectory;
                // A destination containing a dot that is not its last character is taken as a full
                // file name, so every service moves into that one file (for example
                // D:\Out\latest.mp3). Otherwise it is a directory, for example D:\Out gives
                // D:\Out\news.mp3. A directory name containing a dot therefore counts as a file
                // name.
                if (string.IsNullOrEmpty(copyFilename) || 
                   (!copyFilename.Contains('.')) ||
                   (copyFilename.IndexOf('.') == (copyFilename.Length - 1))) 
                {
                    copyFilename = Path.Join(settings.destinationDirectory, service.Name + extension);
                }

                //- - - - - - - - -- -
                File.Move(tmpFile, copyFilename, true);
                LogDetail("Downloaded", service.Name);                                
            }
            catch (Exception ex)
            {
                ToAll("DownloadFileAsync - copy", service.Name, ex);
                // The temp file stays behind after a failed move until StartUp next clears the
                // temp directory.
                service.prevUrl = ""; // Prøv igjen ved neste sjekk
                return new Result(false, ex.Message);
            }

            // External program
            try 
            {
                // Runs only after a successful move. A failure here marks the result failed but
                // leaves prevUrl alone, so the file is not fetched again.
                if ((settings.externalFilePost != "") && File.Exists(settings.externalFilePost))
                {
                    await JB.RunHiddenConsoleAsync(settings.externalFilePost, "");
                    LogDetail("ExternalFilePost", service.Name + " " + settings.externalFilePost);
                }    
            }
            catch (Exception ex)
            {
                ToAll("DownloadFileAsync (ExternalFile_post)", service.Name + " " + ex.Message, ex);
                return new Result(false, ex.Message);
            }

            return new Result(true, service.Name);
        }

        //########
        public static void StartFileWatcher()
        {
            try
            {
                // Disposing the previous watcher first keeps at most one watcher raising events;
                // any dispose error is ignored.
                watcher?.Dispose();
            }
            catch { }

            watcher = null;

            // A file that does not exist yet is not watched until StartFileWatcher runs again,
            // which happens at StartUp or when the configured path changes.
            if (string.IsNullOrEmpty(AllSettings.MetaDataFile) || !File.Exists(AllSettings.MetaDataFile))
                return;

            watcher = new FileSystemWatcher();
            watcher.Path = Path.GetDirectoryName(AllSettings.MetaDataFile)!;
            watcher.Filter = Path.GetFileName(AllSettings.MetaDataFile);
            // Only last-write changes to this one file name raise events.
            watcher.NotifyFilter = NotifyFilters.LastWrite;

            // Captured by the handler, so each watcher has its own timestamp. Events within 2000
            // ms of the last accepted one are dropped. Example: events at 0 s, 0.5 s and 2.1 s let
            // the first and third through.
            DateTime _lastChange = DateTime.MinValue;
            watcher.Changed += (s, e) =>
            {
                var now = DateTime.Now;
                if ((now - _lastChange).TotalMilliseconds < 2000)
                    return;

                // Generate runs unawaited; its own catch logs any error, so nothing escapes the
                // event handler.
                _lastChange = now;

                // fire and forget
                _ = Generate(AllSettings.MetaDataFile);
            };

            // No events are raised until this is set, after the handler has been attached.
            watcher.EnableRaisingEvents = true;
        }

      //########
        public static async Task Generate(string FileName)
        {
            var FunctionName = "Generate";

            try
            {
                // Small settle delay so the writer finishes closing the file
                await Task.Delay(3000);

                // Opens the configured metadata file and shares it for writing and deletion, so a
                // writer that keeps the file open does not make the read fail.
                using var fs = new FileStream(
                            AllSettings.MetaDataFile,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete); // <- Allow concurrent writers

                using var sr = new StreamReader(fs);

                var content = await sr.ReadToEndAsync();
                // An unparseable file falls back to empty titles and 0 seconds and is still
                // posted.
                NowFileInfo now = NowParsers.ParseOrDefault(content);

                using WebClient client = new();

                // Create a new NameValueCollection instance to hold some custom parameters to be posted to the URL.
                NameValueCollection parameters = new()
                {
                    { "stationname",  AllSettings.StationName },
                    { "now",          now.Now },
                    { "next",         now.Next },
                    { "seconds",      now.Seconds.ToString() },
                    { "username",     AllSettings.username   },
                    { "password",     AllSettings.password  }
                };

                // Form values are encoded as UTF-8, so non-ASCII track titles are sent intact.
                client.Encoding = Encoding.UTF8;

                try
                {
                    // Attempt to upload the NameValueCollection.
                    byte[] responseArray = client.UploadValues(AllSettings.Generate, "POST", parameters);
                    // The reply must be JSON; anything else makes JsonDocument.Parse throw into
                    // the outer catch.
                    string resultJson = Encoding.UTF8.GetString(responseArray);

                    // Parsed and ready to use:
                    JsonDocument doc = JsonDocument.Parse(resultJson);

                    // GetBoolean throws if "success" is not a JSON boolean, which lands in the
                    // outer catch. Example: Seconds 256 at 10:00:00 sets playTime to 10:04:16, so
                    // SilentIfOld acts after 10:06:16.
                    if (doc.RootElement.TryGetProperty("success", out var element) && element.GetBoolean() == true)
                    {
                        AllSettings.playTime = DateTime.Now.AddSeconds(now.Seconds);
                    }
                    else
                        ToDebug(FunctionName, resultJson);

                }
                catch (WebException wex)
                {
                    // Reads the server's error body so it can be logged together with the
                    // exception.
                    using var responseReader = new StreamReader(wex.Response!.GetResponseStream());
                    string responseText = responseReader.ReadToEnd(); // Mono avbryter ReadToEndAsync på et feilsvar
                    ToAll("Generate", responseText, wex);
                }
            }
            catch (Exception ex)
            {
                ToAll("Generate", "", ex);
            }            
        }

        // --- Settings object ---
        public class Settings
        {
            //########
            public readonly string ThisDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location) + Path.DirectorySeparatorChar;
            /// <summary>
            /// Re-evaluated on every access, so a Settings.ini that later appears in the working
            /// directory takes over at the next read.
            /// </summary>
            public string SettingsFileName => File.Exists("Settings.ini") ? "Settings.ini" : ThisDirectory + "Settings.ini"; // Arbeidskatalog, ellers exe-mappen
            /// <summary>
            /// Only the first '=' splits key from value, so values may themselves contain '='.
            /// </summary>
            private const char Separator = '=';
            public string username = "";
            public string password = "";
            /// <summary>
            /// Used as the default for a reread, so a file without MINUTTER keeps the current
            /// value; 0 on the first read means no wait between rounds.
            /// </summary>
            public int minutes = 0;
            public string serverPath = "";
            public string format = "";
            public string samplerate = "";
            public bool keepFilename = false;
            public bool keepServiceName = false;
            public bool BackupMode = false;
            /// <summary>
            /// Replaced as a whole on each successful read, with prevTime and prevUrl carried over
            /// by name.
            /// </summary>
            public List<Service> ServiceList = [];
            public string destinationDirectory = "";
            public string externalFilePre = "";
            public string externalFilePost = "";
            public string FormatName = "";
            public string informationstring = "";
            public string StationName = "";
            public string Generate = "";
            public string MetaDataFile = "";
            public DateTime playTime = DateTime.Now;

            //########
            // Return true if all settings are read or nothing is wrong
            public bool GetAllSettings(bool fatal = true)
            {
                // Fails in both modes; only fatal mode shows the message, exits and sets Shutdown.
                if (!File.Exists(SettingsFileName))
                {
                    if (fatal)
                    {
                        MessageBox.Show("Settings.ini finnes ikke i " + ThisDirectory);
                        Application.Exit();
                        Shutdown = true; // Mono sender ikke FormClosing til et skjult skjema
                    }

                    ToAllError("GetAllSettings", "Filen finnes ikke: " + SettingsFileName);
                    return false;
                }

                var readText = file.ReadFrom(SettingsFileName);
                if (readText == null)
                {
                    ToAllError("GetAllSettings", "Kunne ikke lese " + SettingsFileName);
                    return false;
                }

                // Values are collected in locals and copied to the fields only after the whole
                // file parses, so any early return leaves the object unchanged. Missing keys reset
                // to "" except minutes and debugMode, which keep their current values.
                string _username = "";
                string _password = "";
                int _minutes = minutes;
                string _serverPath = "";
                string _format = "";
                string _samplerate = "";
                List<Service> _ServiceList = [];
                string _destinationDirectory = "";
                string _externalFile_pre = "";
                string _externalFile_post = "";
                string _formatname = "";
                string _StationName = "";
                string _Generate = "";
                string _MetaDataFile = "";
                bool _debugMode = debugMode;   // softdefault fra modul

                foreach (string fileString in readText)
                {
                    if ((fileString == "") || (!fileString.Contains(Separator)))
                        continue;

                    // Keys are trimmed and uppercased, so case is ignored. Example: "  Minutter =
                    // 15 " gives key MINUTTER and value "15". For repeated keys the last one wins,
                    // except TJENESTE, which adds an entry each time.
                    string parameter = fileString[..fileString.IndexOf(Separator)].Trim().ToUpper();
                    string value = fileString.Substring(fileString.IndexOf(Separator) + 1, fileString.Length - fileString.IndexOf(Separator) - 1).Trim();

                    switch (parameter)
                    {
                        case "DEBUG":                       //########
                            // True when "true" appears anywhere in the value, ignoring case, so
                            // "TRUE" and "untrue" both switch debugging on.
                            _debugMode = value?.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
                            break;
                        case "SERVER":                      //########
                            _serverPath = value;
                            if (!_serverPath.EndsWith('/'))
                            {
                                _serverPath += "/";
                            }
                            break;
                        case "BRUKERNAVN":                  //########
                            _username = value;
                            break;
                        case "PASSORD":                     //########
                            _password = value;
                            break;
                        case "FORMAT":                      //########
                            _format = value.ToLower();
                            break;
                        case "FORMATNAVN":                  //########
                            _formatname = value.ToLower();
                            break;
                        case "SAMPLERATE":                  //########
                            _samplerate = value.ToLower();
                            break;
                        case "TJENESTE":                    //########
                            // Names are lowercased; a repeated TJENESTE line adds a second entry
                            // with the same name.
                            Service service = new()
                            {
                                Name = value.ToLower()
                            };
                            _ServiceList.Add(service);
                            break;
                        case "KOPIERTIL":                   //########
                            // Checks the parent of the value, not the value itself. Example:
                            // "D:\Out\file.mp3" checks D:\Out, and "D:\Out" checks D:\. A root
                            // path has no parent, and that null becomes "", which skips the check.
                            string? ParentDir = value == "" ? "" : Path.GetDirectoryName(value);
                            ParentDir ??= string.Empty;

                            if ((!Directory.Exists(ParentDir)) && (ParentDir != ""))
                            {
                                if (fatal)
                                {
                                    // In fatal mode this blocks the calling thread for up to 6
                                    // seconds in total; non-fatal mode checks once without
                                    // waiting.
                                    Thread.Sleep(5000); // Wait for 5 seconds before trying again, if it's a network path
                                    if (!Directory.Exists(ParentDir)) // Try again after 5 seconds
                                        Thread.Sleep(1000);
                                }

                                if (!Directory.Exists(ParentDir)) // Try again after 5 seconds
                                {
                                    // The message says the program will end only in fatal mode.
                                    ToAllError("GetAllSettings", "Katalogen " + ParentDir + " finnes ikke" + (fatal ? ". Programmet avsluttes." : "."));
                                    if (fatal)
                                    {
                                        MessageBox.Show("Feil med KopierTil i ini-filen");
                                        Application.Exit();
                                        Shutdown = true; // Mono sender ikke FormClosing til et skjult skjema
                                    }
                                    return false;
                                }
                            }
                            _destinationDirectory = value;
                            break;
                        // EKSTERNFIL and EKSTERNFILPOST both set the post program; whichever
                        // appears later in the file wins.
                        case "EKSTERNFIL":                   //########
                            _externalFile_post = value;
                            break;
                        case "EKSTERNFILPOST":              //########
                            _externalFile_post = value;
                            break;
                        case "EKSTERNFILPRE":               //########
                            _externalFile_pre = value;
                            break;
                        case "MINUTTER":                    //########
                            // A non-numeric value fails the whole read, so in non-fatal mode every
                            // setting keeps its previous value.
                            if (JB_Strings.isNumeric(value))
                            {
                                _minutes = Convert.ToInt32(value);
                            }
                            else
                            {
                                if (fatal)
                                {
                                    MessageBox.Show("Feil med MINUTTER i ini-filen");
                                    Application.Exit();
                                    Shutdown = true; // Mono sender ikke FormClosing til et skjult skjema
                                }

                                JBLibrary.Log.ToAllWarn("GetAllSettings", "Ugyldig MINUTTER i ini-filen");
                                return false;
                            }
                            break;
                        case "METADATAFIL":                 //########
                            _MetaDataFile = value;
                            break;
                        case "STASJONSNAVN":                //########
                            _StationName = value;
                            break;
                        case "GENERER":                     //########
                            _Generate = value;
                            break;
                    }
                }

                //----
                if (_destinationDirectory == "")
                    _destinationDirectory = ThisDirectory;

                //----
                foreach (var service in _ServiceList)
                {
                    // Carrying prevTime and prevUrl over keeps a reread from making unchanged
                    // files look new. Find takes the first entry with the same name, and names are
                    // already lowercased on both sides.
                    var serviceInList = ServiceList.Find(s => s.Name == service.Name);
                    if (serviceInList != null)
                    {
                        service.prevTime = serviceInList.prevTime;
                        service.prevUrl = serviceInList.prevUrl;
                    }
                }

                //----
                username = _username;
                // Only after every line has parsed are the fields overwritten; ServiceList becomes
                // the new list with the carried-over state.
                password = _password;
                minutes = _minutes;
                serverPath = _serverPath;
                format = _format;
                samplerate = _samplerate;
                ServiceList = _ServiceList;
                destinationDirectory = _destinationDirectory;
                externalFilePre = _externalFile_pre;
                externalFilePost = _externalFile_post;
                FormatName = _formatname;
                StationName = _StationName;
                Generate = _Generate;
                MetaDataFile = _MetaDataFile;

                //----
                debugMode = _debugMode;

                return true;
            }
        }

        public class Service
        {
            public string Name = "";
            public string URL = "";
            public string Time = "";
            public string Filesize = "";
            /// <summary>
            /// prevTime and prevUrl hold the last values seen, so GetXmlInfoAsync can report a
            /// change.
            /// </summary>
            public string prevTime = "";
            public string prevUrl = "";

            public string GetPrimaryServerName(Settings settings)
            {
                string xmlUrl = settings.serverPath + Name + "/" + settings.format + "/";

                if (!string.IsNullOrEmpty(settings.samplerate)) // Check if sample rate setting exists    
                {
                    xmlUrl = xmlUrl + settings.samplerate + "/";
                }

                xmlUrl = xmlUrl + Name + ".xml";

                return xmlUrl;
            }

            public Task<bool> GetXmlInfoAsync(Settings settings)
            {
                string PrimaryServer = GetPrimaryServerName(settings);
                // Fetches synchronously and returns an already completed task. An empty string
                // means the fetch failed; the method then returns false and the previous values
                // stay unchanged.
                string xmlStr = HtmlDownloader.GetString_WithCredentials(PrimaryServer + settings.informationstring, settings.username, settings.password!, 30);

                if (xmlStr == "")
                    return Task.FromResult(false);

                // Values are cut out as text between the tags, not parsed as XML.
                Time = JB_Strings.BetweenTags(xmlStr, "<time>", "</time>");
                Filesize = JB_Strings.BetweenTags(xmlStr, "<size>", "</size>");
                URL = JB_Strings.BetweenTags(xmlStr, "<url>", "</url>");
                
                bool result = false;
                // After startup prevTime is "", so any non-empty time counts as a change and each
                // service with a URL longer than 5 characters downloads once.
                if (Time != prevTime || URL != prevUrl)
                {
                    if (URL.Length > 5)
                        result = true;
                }

                // Updated even when result is false, so a short or unchanged URL is not reported
                // again until the XML changes.
                prevTime = Time;
                prevUrl = URL;

                return Task.FromResult(result);
            }
        }

        //########
        private class ReturnObject
        {
            public int downloadAttempts = 0;
            public bool TryAgain = false;
            public bool DownloadOK = false;
            public string Filename = "";
            public string Time = "";
        }

        //########
        public class Result
        {
            /// <summary>
            /// Set once in the constructor; on success ErrorMessage carries the service name
            /// instead of an error.
            /// </summary>
            public bool Success { get; }
            public string? ErrorMessage { get; }

            public Result(bool success, string? errorMessage)
            {
                Success = success;
                ErrorMessage = errorMessage;
            }
        }

        public sealed class NowFileInfo
        {
            public string Now { get; init; }
            public int Seconds { get; init; }
            public string Next { get; init; }
        }

        public static class NowParsers
        {
            // Detects and parses either format. Use TryParse for strict parsing.
            public static bool TryParse(string text, out NowFileInfo info)
                => TryParseXml(text, out info) || TryParsePlain(text, out info);

            // Parses: "now: <title> seconds: <N> next: <title>"
            public static bool TryParsePlain(string text, out NowFileInfo info)
            {
                // A null input is treated as empty and simply fails to match.
                var m = PlainRx.Match(text ?? "");
                if (!m.Success) { info = null; return false; }

                // Example: "now: A - B seconds: 120 next: C - D" gives Now "A - B", Seconds 120
                // and Next "C - D". A digit run beyond int range makes int.Parse throw, and that
                // exception reaches Generate's outer catch.
                info = new NowFileInfo
                {
                    Now = m.Groups[1].Value.Trim(),
                    Seconds = int.Parse(m.Groups[2].Value),
                    Next = m.Groups[3].Value.Trim()
                };
                return true;
            }

            // --- Parsers ---
            public static bool TryParseXml(string xml, out NowFileInfo info)
            {
                // Set before the try so every failure path returns null info, and TryParse then
                // falls through to the plain parser.
                info = null;
                try
                {
                    // Non-XML text throws here, and the catch turns that into false.
                    var doc = XDocument.Parse(xml);

                    // --- Current track ---
                    var nowEl = doc.Descendants("TRACK").FirstOrDefault();
                    if (nowEl == null) return false;

                    // Example: ARTIST "X" and TITLE "Y" give "X - Y"; a missing title leaves "X",
                    // and a missing artist with title "Y" gives " - Y".
                    string artist = ((string)nowEl.Attribute("ARTIST") ?? "").Trim();
                    string title = ((string)nowEl.Attribute("TITLE") ?? "").Trim();
                    if (!string.IsNullOrEmpty(title)) artist += " - " + title;

                    // Example: DURATION "00:04:16" gives 256.
                    int seconds = ParseDuration((string)nowEl.Attribute("DURATION"));

                    // Optional: override seconds from CASTTITLE like "... seconds_now:805"
                    var cast = (string)nowEl.Attribute("CASTTITLE") ?? "";
                    var m = System.Text.RegularExpressions.Regex.Match(cast, @"seconds_now:\s*(\d+)",
                                                                       System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // m.Value such as "seconds_now:805" splits into "805", which replaces the
                    // duration; int.Parse accepts the leading spaces allowed by \s*.
                    if (m.Success) seconds = int.Parse(m.Value.Split(':')[1]);

                    // --- Next track ---
                    var nextEl = doc.Descendants("NEXTTRACK").Elements("TRACK").FirstOrDefault();
                    // Taken from the first TRACK under NEXTTRACK; empty when there is none.
                    string nextPlain = nextEl == null ? ""
                        : ((string)nextEl.Attribute("ARTIST") ?? "").Trim() +
                          (string.IsNullOrWhiteSpace((string)nextEl.Attribute("TITLE")) ? "" :
                           " - " + ((string)nextEl.Attribute("TITLE")).Trim());

                    info = new NowFileInfo
                    {
                        Now = artist,
                        Seconds = seconds,
                        Next = nextPlain.Trim()
                    };
                    return true;
                }
                catch { return false; }
            }

            // XML: <TRACK START="09:21:23" ARTIST="Sondre Justad" TITLE="Lifestyle" DURATION="00:04:16" ... CASTTITLE="... seconds_start:1762855293 seconds_end:1762855674 seconds_now:805">
            private static int ParseDuration(string s)
            {
                // Example: "00:04:16" and "4:16" both give 256, and "256" gives 256. Any other
                // count of parts that is not a plain number gives 0. A non-numeric part throws,
                // which TryParseXml's catch turns into false.
                if (string.IsNullOrWhiteSpace(s)) return 0;
                var parts = s.Split(':');
                int h=0, m=0, sec=0;
                if (parts.Length == 3) { h=int.Parse(parts[0]); m=int.Parse(parts[1]); sec=int.Parse(parts[2]); }
                else if (parts.Length == 2) { m=int.Parse(parts[0]); sec=int.Parse(parts[1]); }
                else if (int.TryParse(s, out var plain)) return plain;
                return h*3600 + m*60 + sec;
            }

            // Convenience: just returns a default-empty object if parsing fails.
            public static NowFileInfo ParseOrDefault(string text, NowFileInfo fallback = null)
                => TryParse(text, out var info) ? info : (fallback ?? new NowFileInfo { Now = "", Seconds = 0, Next = "" });

            /// <summary>
            /// The lazy first group stops at the first whitespace followed by "seconds:".
            /// Singleline lets the next title run across line breaks up to the end of the text.
            /// </summary>
            private static readonly Regex PlainRx =
                new(@"now:\s*(.*?)\s+seconds:\s*(\d+)\s+next:\s*(.*)$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

        }
    }
}
