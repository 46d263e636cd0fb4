/*
 * Wraps common file-system work (reading and appending text lines, deleting, copying, moving and
 * listing files) so that most failures turn into a null, empty or false result plus a Log call
 * instead of an exception. Copy and Move follow the same path: create the destination folder, skip
 * identical paths, check the source, then retry up to three times with a doubling pause. Both copy
 * through CopyWithShare, which reads a source other processes still hold open and carries over its
 * write time. Move also uses HasMatchingCopy and TryDeleteFile, so a later call can finish a move
 * whose source delete failed earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace JBLibrary
{
    public class JB_Files
    {
        /// <summary>
        /// A null result from ReadFrom (read failure) passes through unchanged. Otherwise only
        /// lines that are exactly empty are dropped; lines holding just spaces are kept.
        /// </summary>
        public List<string> ReadFromAndExcludeEmpty(string path, bool logError)
        {
            List<string> all = ReadFrom(path);
            all?.RemoveAll(string.IsNullOrEmpty);
            return all;
        }

        /// <summary>
        /// ReadFrom reads all lines in textfile
        /// </summary>
        public List<string> ReadFrom(string path)
        {
            // A missing file gives an empty list, while a read exception gives null, so callers
            // can tell "nothing there" from "could not read".
            List<string> Liste = new List<string>();
            string line;
            try
            {
                if (File.Exists(path) == false) { return Liste; }
                using (StreamReader streamReader = new StreamReader(path, System.Text.Encoding.UTF8))
                {
                    // ReadLine strips the line terminators, so a file ending in a newline does not
                    // add a final empty entry.
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        Liste.Add(line);
                    }
                    streamReader.Close();
                    streamReader.Dispose();
                    return Liste;
                }
            } //Read from path

            catch (Exception ex)
            {
                Log.ToDebug("ReadFrom: ", "", ex, true);
                Log.ToFile("ReadFrom: ", "", ex, Log.Level.Info, true);
                return null;
            }
        }

        /// <summary>
        /// Skriv er ny linie i en tekstfil.
        /// </summary>
        public bool WriteTo(string path, string line)
        {
            try
            {
                // The folder is taken up to the last backslash, or up to the last slash if there
                // is no backslash. For example "logs\\out.txt" gives "logs". A bare file name
                // gives "", so no folder is created and the file lands in the current directory.
                string dir = "";
                if (path.Contains("\\"))
                {
                    dir = path.Substring(0, path.LastIndexOf("\\"));
                }
                else if (path.Contains("/"))
                {
                    dir = path.Substring(0, path.LastIndexOf("/"));
                }
                if ((dir != "") && (Directory.Exists(dir) == false)) { Directory.CreateDirectory(dir); }
                // Append mode creates the file if needed and adds one line per call. The file is
                // opened and closed on every call. A null path throws at Contains and ends in the
                // catch with false.
                using (StreamWriter streamWriter = new StreamWriter(path, true, System.Text.Encoding.UTF8))
                {
                    streamWriter.WriteLine(line);
                    streamWriter.Close();
                    streamWriter.Dispose();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.ToDebug("WriteTo", "", ex, true);
                Log.ToFile("WriteTo", "", ex, Log.Level.Info, true);
                return false;
            }
        }

        /// <summary>
        /// Deletes a selected file
        /// </summary>
        /// <param name="File">Name </param>
        /// <returns></returns>
        public bool Delete(string File)
        {
            // The parameter named File hides System.IO.File, which is why the class is fully
            // qualified here. The result is true only when the file existed and was removed; a
            // missing file gives false without logging.
            try
            {
                if (System.IO.File.Exists(File) == true)
                {
                    System.IO.File.Delete(File);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.ToAll("Delete", "", ex, Log.Level.Info);
                return false;
            }
        }

        private static bool PathsAreSame(string a, string b)
        {
            // GetFullPath resolves relative and "." segments, and the trailing separator is
            // trimmed. The compare ignores case, so "C:\\Data\\a.txt" and "c:\\DATA\\.\\a.txt"
            // count as the same path.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                // Success means the file is gone afterwards, so a file that was already missing
                // also gives true. Any exception is swallowed and gives false.
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private static bool HasMatchingCopy(string sourceFile, string destinationFile)
        {
            if (!File.Exists(sourceFile) || !File.Exists(destinationFile))
            {
                return false;
            }

            var sourceInfo = new FileInfo(sourceFile);
            var destinationInfo = new FileInfo(destinationFile);
            // Only length and write time are compared, not contents. Because CopyWithShare copies
            // the source's write time onto the destination, a finished copy passes the ">=" test.
            return destinationInfo.Length == sourceInfo.Length &&
                   destinationInfo.LastWriteTime >= sourceInfo.LastWriteTime;
        }

        /// <summary>
        /// Copies a file without requiring an exclusive read lock on the source.
        /// </summary>
        private static void CopyWithShare(string sourceFile, string destinationFile)
        {
            // The source time is read before copying because writing the destination gives it a
            // new write time, which is overwritten again at the end.
            DateTime lastWriteTime = File.GetLastWriteTime(sourceFile);

            // Sharing ReadWrite and Delete on the source lets the copy open a file another process
            // is still writing or deleting. FileMode.Create truncates an existing destination, and
            // FileShare.None keeps others out while it is written.
            using (FileStream source = new FileStream(
                sourceFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (FileStream destination = new FileStream(
                destinationFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                source.CopyTo(destination);
                // Flush(true) also pushes the data from the OS cache to disk before the handle
                // closes.
                destination.Flush(true);
            }

            // This runs after both streams are disposed, so no later write can change the restored
            // time.
            File.SetLastWriteTime(destinationFile, lastWriteTime);
        }

        /// <summary>
        /// Copy existing file to new name or existing directory
        /// </summary>
        /// <param name="sourceFile">Existing file name</param>
        /// <param name="destinationFile">Nue file name</param>
        /// <returns></returns>
        public bool Copy(string sourceFile, string destinationFile, [CallerMemberName] string caller = null!)
        {
            // The pause starts at 150 ms and doubles after each failed attempt: 150, 300 and 600
            // ms. That is 1050 ms in total, since a pause also follows the third failure.
            int delay = 150;
            string FunctionName = "Copy";
            Exception? lastException = null;

            try
            {
                // The folder is created before the same-path and source checks, so a call that
                // then fails can still leave a new empty folder behind.
                string? destinationDirectory = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrEmpty(destinationDirectory) && !Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                    Log.ToAll(FunctionName, "Directory created: " + destinationDirectory, null, Log.Level.Info);
                }

                // Copying a file onto itself would open the same file for reading and for
                // exclusive writing at once, so it is treated as already done.
                if (PathsAreSame(sourceFile, destinationFile))
                {
                    Log.ToDebug(FunctionName, "Skip: same source/destination.", null, true);
                    return true;
                }

                if (!File.Exists(sourceFile))
                {
                    Log.ToAllError(FunctionName, "Source missing: " + sourceFile, null);
                    return false;
                }

                // Only IOException and UnauthorizedAccessException are retried. Any other
                // exception escapes to the outer catch and ends the call at once.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        CopyWithShare(sourceFile, destinationFile);
                        return File.Exists(destinationFile);
                    }
                    catch (IOException ex)
                    {
                        lastException = ex;
                        Thread.Sleep(delay);
                        delay *= 2;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        lastException = ex;
                        Thread.Sleep(delay);
                        delay *= 2;
                    }
                }

                // The log key is built from the source and destination pair. The caller name comes
                // from CallerMemberName unless it is passed in explicitly.
                Log.ToFileOnce(
                    "copy-fail:" + sourceFile + ">" + destinationFile,
                    TimeSpan.FromMinutes(15),
                    FunctionName,
                    "Could not copy. Called by: " + caller + " source: " + sourceFile + " dest: " + destinationFile,
                    lastException,
                    Log.Level.Error);
                return false;
            }
            catch (Exception ex)
            {
                Log.ToAll(FunctionName, Environment.NewLine
                    + "Called by:       " + caller + Environment.NewLine
                    + "ex.ToString:     " + ex?.ToString() + Environment.NewLine
                    + "sourceFile:      " + sourceFile + Environment.NewLine
                    + "destinationFile: " + destinationFile + Environment.NewLine, ex, Log.Level.Info);
                return false;
            }
        }

        /// <summary>
        /// Moves a file with retries, falling back to copy and delete
        /// when the source is locked.
        /// </summary>
        public bool Move(string sourceFile, string destinationFile, [CallerMemberName] string caller = null!)
        {
            int delay = 150;
            string FunctionName = "Move";
            Exception? lastException = null;

            try
            {
                string? destinationDirectory = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrEmpty(destinationDirectory) && !Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                    Log.ToAll(FunctionName, "Directory created: " + destinationDirectory, null, Log.Level.Info);
                }

                if (PathsAreSame(sourceFile, destinationFile))
                {
                    Log.ToDebug(FunctionName, "Skip: same source/destination.", null, true);
                    return true;
                }

                if (!File.Exists(sourceFile))
                {
                    Log.ToAllError(FunctionName, "Source missing: " + sourceFile, null);
                    return false;
                }

                // A previous attempt may have copied the file but failed to delete the source.
                if (HasMatchingCopy(sourceFile, destinationFile))
                {
                    // The copy already matches, so only the source delete remains. The result is
                    // whether the source is now gone.
                    return TryDeleteFile(sourceFile);
                }

                // Try direct move first to avoid unnecessary copy + lock retry
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        // The overwrite flag replaces an existing destination instead of throwing.
                        File.Move(sourceFile, destinationFile, true);
                        return File.Exists(destinationFile);
                    }
                    catch (IOException ex)
                    {
                        // A sharing or lock error on the move tries copy-then-delete within the
                        // same attempt, before pausing.
                        lastException = ex;

                        // Copy/delete fallback for active locks.
                        try
                        {
                            CopyWithShare(sourceFile, destinationFile);
                            if (HasMatchingCopy(sourceFile, destinationFile) || File.Exists(destinationFile))
                            {
                                // The delete result is ignored, so success can be reported while
                                // the source remains. A later Move of the same pair then reaches
                                // the HasMatchingCopy branch and retries only the delete.
                                TryDeleteFile(sourceFile);
                                return File.Exists(destinationFile);
                            }
                        }
                        catch (Exception copyEx)
                        {
                            // A copy failure replaces the move's exception as the one logged if
                            // all attempts fail.
                            lastException = copyEx;
                        }

                        Thread.Sleep(delay);
                        delay *= 2;
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Access errors get no copy fallback, only the pause.
                        lastException = ex;
                        Thread.Sleep(delay);
                        delay *= 2;
                    }
                }

                Log.ToFileOnce(
                    "move-fail:" + sourceFile + ">" + destinationFile,
                    TimeSpan.FromMinutes(15),
                    FunctionName,
                    "Could not move after retries. Called by: " + caller + " source: " + sourceFile + " dest: " + destinationFile,
                    lastException,
                    Log.Level.Error);
                return false;
            }
            catch (Exception ex)
            {
                Log.ToAll(FunctionName, Environment.NewLine
                    + "Called by:       " + caller + Environment.NewLine
                    + "ex.ToString:     " + ex?.ToString() + Environment.NewLine
                    + "sourceFile:      " + sourceFile + Environment.NewLine
                    + "destinationFile: " + destinationFile + Environment.NewLine, ex, Log.Level.Info);
                return false;
            }
        }


        public string[] FilesInDirectory(string Directory, string Extention, bool SubDirectories)
        {
            // Gets all files located in a directory.

            if (Directory == "" || !System.IO.Directory.Exists(Directory))
            {
                // An empty or missing folder returns null, not an empty array. A null folder also
                // ends here, because Exists(null) is false.
                return default;
            }

            SearchOption searchOption = SearchOption.TopDirectoryOnly;
            if (SubDirectories == true)
            {
                searchOption = SearchOption.AllDirectories;
            }
            else
            {
                searchOption = SearchOption.TopDirectoryOnly;
            }
            // Extention is a GetFiles search pattern such as "*.txt", not a bare extension.
            return System.IO.Directory.GetFiles(Directory, Extention, searchOption);
        }

        public bool DeleteFilesInDirectory(string Directory, string Extention, bool Subdirectories)
        {
            try
            {
                bool alleSletteteFiler = true;
                // If the folder is missing, files is null and reading Length throws. That
                // exception is caught and gives false.
                string[] files = FilesInDirectory(Directory, "*.*", Subdirectories);
                for (int i = 0; i <= files.Length - 1; i++)
                {
                    // The match is case-sensitive: ".log" matches "a.log" but not "a.LOG".
                    if (files[i].EndsWith(Extention) == true)
                    {
                        // A file that vanished between listing and deleting makes the result
                        // false, but the loop goes on. A failed delete instead throws and stops
                        // the remaining deletes.
                        if (System.IO.File.Exists(files[i]) == true)
                        {
                            System.IO.File.Delete(files[i]);
                        }
                        else { alleSletteteFiler = false; }
                    }
                }
                return alleSletteteFiler;
            }
            catch (Exception ex)
            {
                Log.ToDebug("DeleteFilesInDirectory: ", "", ex, true);
                Log.ToFile("DeleteFilesInDirectory: ", "", ex, Log.Level.Info, true);
                return false;
            }
        }

        public static bool IsDirectoryAccessible(string path)
        {
            string FunctionName = "IsDirectoryAccessible";
            try
            {
                // The folder is probed by listing it and the result is discarded. A missing folder
                // throws DirectoryNotFoundException, an IOException, and gives false without
                // logging. Only unexpected exceptions, such as an invalid path, are logged.
                System.IO.Directory.GetFiles(path);
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Log.ToDebug(FunctionName, ex.Message, null, true);
                return false;
            }
        }
    }
}
