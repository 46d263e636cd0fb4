/*
 * Runs a fixed batch-script chain on an audio file, publishes the result under a web root, and
 * clears or moves old files by name and age. AudioProcessing applies four scripts in sequence to
 * one file. PublishFiles then copies a source file into ServiceName/Format/khz under both a
 * timestamped name and a fixed name, and calls MakeXML to describe the timestamped copy. The
 * cleanup methods select files by substring filters and last-write age, and BeginsWithDate lets
 * callers exempt names starting with eight numeric characters. Errors are caught and logged, and
 * the methods return false or nothing instead of throwing.
 */
using JBLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JBLibrary
{
   public class News
   {
      private readonly Tools tools = new();
      private readonly JB_Files JBFiles = new();
      public string LogFile = Directory.GetCurrentDirectory() + "\\LogFile.log";
      private readonly JB_Strings strings = new();

      /// <summary>
      /// Returns false at once if the result file does not exist. Otherwise it runs StandardFormat,
      /// Normalize, Process and then Normalize again, each awaited before the next begins, all on
      /// the same file. _ResourceFiles is concatenated directly with each script name, so it must
      /// end with a directory separator.
      /// </summary>
      public async Task<bool> AudioProcessing(string _ResultatFil,  string _ResultatFilTmp, string _ResourceFiles)
      {
         try
         {
            // Sjekk om _ResultatFil er gyldig
            if (!File.Exists(_ResultatFil))
            {
               return false;
            }

            string fileName = "";

            Log.ToAll("StandardFormat", "", null);
            fileName = _ResourceFiles + "StandardFormat.bat";
            await tools.CallRunHiddenConsoleAsync(_ResultatFil, fileName);

            Log.ToAll("Normalize", "", null);
            fileName = _ResourceFiles + "Normalize.bat";
            await tools.CallRunHiddenConsoleAsync(_ResultatFil, fileName);

            Log.ToAll("Process", "", null);
            fileName = _ResourceFiles + "Process.bat";
            await tools.CallRunHiddenConsoleAsync(_ResultatFil, fileName);

            Log.ToAll("Normalize - igjen", "", null);
            fileName = _ResourceFiles + "Normalize.bat";
            await tools.CallRunHiddenConsoleAsync(_ResultatFil, fileName);

            return true;
         }
         catch (Exception ex)
         {
            Log.ToAll("AudioProcessing", "", ex);
            return false;
         }
      }

      public void PublishFiles(string ServiceName, string Format, string khz, string OriginalFile, string httpServerRoot, string PrimaryServer, bool Logging)
      {
         string Prosedyre = "PublishFiles";

         // Replace acts on every pair of backslashes in the string, not only the trailing pair, so
         // a root such as C:\web\\ becomes C:\web\.
         if(httpServerRoot.EndsWith("\\\\"))
         {
            httpServerRoot = httpServerRoot.Replace("\\\\", "\\");
         }

         // A single timestamp suffix is built once and shared by the timestamped file name and the
         // time and file elements in the XML, so they always agree.
         string TimeExtention = tools.DateToday("") + tools.TimeNow("") + tools.TreSiffer(DateTime.Now.Millisecond.ToString());

         // For example, root C:\www, service "news", format "mp3" and khz "44" give
         // C:\www\news\mp3\44\news. Suffixes added later produce news_<stamp>.mp3, news.xml,
         // news_.mp3 and news.mp3.
         string FormattedFile = Path.Combine(httpServerRoot, ServiceName, Format, khz, ServiceName);
         string size = "";

         try
         {
            // har sett der filer ikke er tilgjengelig og får krasj her
            // Venter inntil 3 * 200ms
            for (int t = 1; t <= 9; t++)
            {
               if (t < 4 && !File.Exists(OriginalFile))
               {
                  System.Threading.Thread.Sleep(200);
                  Application.DoEvents();
               }
               else
               {
                  break;
               }
            }

            FileInfo fileInfo = new(OriginalFile);

            // Størrelsen på filen
            size = fileInfo.Length.ToString();

            // lagrer med timestampet i filnavnet
            JBFiles.Copy(OriginalFile, FormattedFile + "_" + TimeExtention + "." + Format, Prosedyre);

            MakeXML(FormattedFile + ".xml", ServiceName, Format, khz, TimeExtention, size, PrimaryServer, Logging);

            // Delete file that ends with _. before the extension
            string TempFile = FormattedFile + "_." + Format;
            // The old temp file is removed first because File.Copy with overwrite set to false
            // throws when the target already exists.
            if (File.Exists(TempFile))
            {
               File.Delete(TempFile);
               Log.ToAll(Prosedyre, "Deleted " + TempFile + " before copying in a new.");
            }

            File.Copy(OriginalFile, TempFile, false);

            // The temp copy is deleted only when JBFiles.Copy reports success, so a failed copy
            // leaves news_.mp3 in place.
            if (JBFiles.Copy(TempFile, FormattedFile + "." + Format, Prosedyre))
            {
               JBFiles.Delete(TempFile);
            }
         }
         catch (Exception ex)
         {
            Log.ToAll(Prosedyre, "", ex);
         }
      }

      /// <summary>
      /// Removes any previous XML file and then writes one element per WriteTo call. The url
      /// mirrors the folder layout, for example PrimaryServer/news/mp3/44/news_&lt;stamp&gt;.mp3.
      /// </summary>
      public void MakeXML(string xmlFileName, string Service, string Format, string khz, string TimeExtention, string Size, string PrimaryServer, bool Logging)
      {
         JBFiles.Delete(xmlFileName);

         JBFiles.WriteTo(xmlFileName, "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>");
         JBFiles.WriteTo(xmlFileName, "<ads>");
         JBFiles.WriteTo(xmlFileName, "<ad>");
         JBFiles.WriteTo(xmlFileName, "<time>" + TimeExtention + "</time>");
         JBFiles.WriteTo(xmlFileName, "<size>" + Size + "</size>");
         JBFiles.WriteTo(xmlFileName, "<file>" + Service + "_" + TimeExtention + "." + Format + "</file>");
         JBFiles.WriteTo(xmlFileName, "<url>" + PrimaryServer + "/" + Service + "/" + Format + "/" + khz + "/" + Service + "_" + TimeExtention + "." + Format + "</url>");
         JBFiles.WriteTo(xmlFileName, "</ad>");
         JBFiles.WriteTo(xmlFileName, "</ads>");
      }

      /// <summary>
      /// A null list means that filter is absent, while an empty, non-null list counts as present
      /// but never matches. With both lists, a file is deleted when any include string occurs in
      /// its name and no exclude string does. With only Include, any match deletes; with only
      /// Exclude, a file is deleted when no exclude string matches. With neither list, every file
      /// is deleted. Matching uses case-sensitive Contains. For example, Include {".mp3"} and
      /// Exclude {"keep"} delete a.mp3 but keep keep.mp3.
      /// </summary>
      public void RyddOppLokaltNYVERSJON(string Katalog, List<string> Include , List<string> Exclude , bool Logging)
      {
         try
         {
            bool b_Include = false;
            if (Include != null)
               b_Include = true;
            bool b_Exclude = false;

            if (Exclude != null)
               b_Exclude = true;

            foreach (string File in JBFiles.FilesInDirectory(Katalog, "*.*", false))
            {
               string FileName = Path.GetFileName(File);

               // Test at EN er med
               bool OK = false;
               foreach (string str in Include ?? new List<string>())
               {
                  if (FileName.Contains(str))
                  {
                     OK = true;
                  }
               }

               // Test at ingen er med
               bool NOK = false;
               foreach (string str in Exclude ?? new List<string>())
               {
                  if (FileName.Contains(str))
                  {
                     NOK = true;
                  }
               }

               // Test på om Include og Exclude er med 
               if (b_Include & b_Exclude & (OK == true) & (NOK == false))
               {
                  JBFiles.Delete(File);
               }
               // Test på om bare Include er med
               else if (b_Include & !b_Exclude & OK)
               {
                  JBFiles.Delete(File);
               }
               // Test på om bare Exclude er med og filnavnet ikke er ekskludert
               else if (b_Exclude & !b_Include & (NOK == false))
               {
                  JBFiles.Delete(File);
               }
               // Ingen filter - alt slettes
               else if (!b_Exclude & !b_Include)
               {
                  JBFiles.Delete(File);
               }
            }
         }
         catch (Exception ex)
         {
            Log.ToDebug("RyddOppLokalt", "", ex);
            Log.ToFile("RyddOppLokalt", "", ex);
         }
      }

      /// <summary>
      /// Names of 10 characters or fewer always return false. Only whether the first eight
      /// characters are numeric is checked, not whether they form a real date: 12345678_a.mp3
      /// returns true.
      /// </summary>
      public bool BeginsWithDate(string filename)
      {
         // Stil kravt om at dato ligger først
         if (filename.Length > 10)
         {
            // Sjekk om filnavnet følger datoformatet ÅÅÅÅMMDD format
            if (strings.isNumeric(filename.Substring(0, 8)))
            {
               return true;
            }
            else
            {
               return false;
            }
         }
         else
         {
            return false;
         }
      }

      // Slettingsdelen her
      public async Task Files_DeleteOldFilesAsync(string katalog, int timerTilSletting, string include, string exclude, bool ikkeHvisDatoFørst, bool logging)
      {
         // The work runs on a thread pool thread, and the method returns silently when the folder
         // is missing or the listing is null. Include and exclude are single substrings compared
         // in lower case, and null or empty means no filter. A file qualifies when the hours since
         // its last write are at least timerTilSletting. For example, with 24, a file written 30
         // hours ago is deleted and one written 10 hours ago is kept. When ikkeHvisDatoFørst is
         // true, names that pass BeginsWithDate are skipped.
         await Task.Run(() =>
         {
            try
            {
               if (!Directory.Exists(katalog))
                  return;

               bool hasInclude = !string.IsNullOrEmpty(include);
               bool hasExclude = !string.IsNullOrEmpty(exclude);
               include = include?.ToLowerInvariant() ?? "";
               exclude = exclude?.ToLowerInvariant() ?? "";

               var files = JBFiles.FilesInDirectory(katalog, "*.*", false);
               if (files == null)
                  return;

               foreach (var file in files)
               {
                  var filename = Path.GetFileName(file);

                  // Gå videre bare hvis vi ikke bruker 'dato først'-regelen,
                  // eller det finnes ingen dato først.
                  if (!ikkeHvisDatoFørst || !BeginsWithDate(filename))
                  {
                     if ((DateTime.Now - File.GetLastWriteTime(file)).TotalHours >= timerTilSletting)
                     {
                        string lowerName = filename.ToLowerInvariant();
                        bool includeOK = !hasInclude || lowerName.Contains(include);
                        bool excludeOK = !hasExclude || !lowerName.Contains(exclude);
                        if (includeOK && excludeOK)
                        {
                           JBFiles.Delete(file);
                        }
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               Log.ToDebug("Files_DeleteOldFilesAsync", "", ex);
               Log.ToFile("Files_DeleteOldFilesAsync", "", ex);
            }
         });
      }

      // Flyttedelen her
      public async Task Files_MoveOldFilesAsync(string from, string to, int timerTilSletting, string include, string exclude, bool ikkeHvisDatoFørst, bool logging)
      {
         // Uses the same folder, age, filter and date-first rules as Files_DeleteOldFilesAsync,
         // but moves matching files into "to" instead of deleting them. Errors are written only to
         // the debug log.
         await Task.Run(() =>
         {
            try
            {
               if (!Directory.Exists(from))
                  return;

               bool hasInclude = !string.IsNullOrEmpty(include);
               bool hasExclude = !string.IsNullOrEmpty(exclude);

               include = include?.ToLowerInvariant() ?? "";
               exclude = exclude?.ToLowerInvariant() ?? "";

               var files = JBFiles.FilesInDirectory(from, "*.*", false);
               if (files == null)
                  return;

               foreach (var file in files)
               {
                  string filename = Path.GetFileName(file);

                  // Hopp over hvis vi bruker 'dato først'-regelen, og filen allerede starter med dato
                  if (!ikkeHvisDatoFørst || !BeginsWithDate(filename))
                  {
                     // Sjekk alder (timer siden siste endring)
                     if ((DateTime.Now - File.GetLastWriteTime(file)).TotalHours >= timerTilSletting)
                     {
                        string lowerName = filename.ToLowerInvariant();
                        bool includeOK = !hasInclude || lowerName.Contains(include);
                        bool excludeOK = !hasExclude || !lowerName.Contains(exclude);

                        if (includeOK && excludeOK)
                        {
                           // Flytt filen
                           string destFile = Path.Combine(to, lowerName);
                           // The destination uses the lower-cased name, so News.MP3 arrives as
                           // news.mp3 in the target folder.
                           JBFiles.Move(file, destFile, "Files_MoveOldFilesAsync");
                        }
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               Log.ToDebug("Files_MoveOldFilesAsync", "", ex);
            }
         });
      }
   }
}
