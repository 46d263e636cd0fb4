/*
 * Formats timestamped lines and sends them to an append-only LogFile.log in the current working
 * directory, to an in-memory queue that GetScreenLine drains for display, or to the debugger
 * output. ToAll feeds the queue and the file, ToFile and ToFileOnce only the file, and ToDebug
 * only the debugger. The queue and the key map are static and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace JBLibrary
{
    public static class Log
    {
        public enum Level { Info, Warn, Error }

        public static bool debugMode = false;

        private static readonly string LogFile = "LogFile.log";
        private static readonly ConcurrentQueue<string> ScreenLines = new();
        /// <summary>
        /// Last write time for each ToFileOnce key.
        /// </summary>
        private static readonly Dictionary<string, DateTime> OnceWritten = new();
        private static readonly object FileLock = new();

        /// <summary>
        /// Linje med tid, nivå, funksjon, melding og unntak.
        /// </summary>
        private static string Line(string function, string message, Exception? ex, Level level)
        {
            // Example: function "Process: " is trimmed to "Process:", its colon is stripped, and
            // one colon is appended, giving "Process:".
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + function.Trim().TrimEnd(':') + ":";
            if (!string.IsNullOrEmpty(message))
                line += " " + message;
            if (ex != null)
                line += " " + ex.GetType().Name + ": " + ex.Message;
            return line;
        }

        public static void ToAll(string function, string message, Exception? ex = null, Level level = Level.Info)
        {
            string line = Line(function, message, ex, level);
            ScreenLines.Enqueue(line);
            WriteFile(line);
        }

        public static void ToAllError(string function, string message, Exception? ex = null)
        {
            ToAll(function, message, ex, Level.Error);
        }

        public static void ToAllWarn(string function, string message)
        {
            ToAll(function, message, null, Level.Warn);
        }

        public static void ToDebug(string function, string message, Exception? ex = null, bool logEvents = true)
        {
            if (logEvents)
                Debug.WriteLine(Line(function, message, ex, Level.Info));
        }

        public static void ToFile(string function, string message, Exception? ex = null, Level level = Level.Info, bool logEvents = true)
        {
            if (logEvents)
                WriteFile(Line(function, message, ex, level));
        }

        /// <summary>
        /// Skriver til loggfilen bare én gang for hver nøkkel innenfor intervallet.
        /// </summary>
        public static void ToFileOnce(string key, TimeSpan interval, string function, string message, Exception? ex, Level level)
        {
            // Checking and stamping under one lock keeps two threads with the same key from both
            // passing; a zero interval normally lets every call through.
            lock (OnceWritten)
            {
                if (OnceWritten.TryGetValue(key, out DateTime last) && DateTime.Now - last < interval)
                    return;

                OnceWritten[key] = DateTime.Now;
            }
            // This write happens outside the lock, and the key is already stamped, so a failed
            // write still suppresses repeats.
            ToFile(function, message, ex, level);
        }

        /// <summary>
        /// Linjene til skjermen siden forrige kall, hver med linjeskift. "" når ingen.
        /// </summary>
        public static string GetScreenLine()
        {
            string lines = "";
            // TryDequeue removes each line, so every line is handed to only one caller.
            while (ScreenLines.TryDequeue(out string line))
                lines += line + Environment.NewLine;
            return lines;
        }

        private static void WriteFile(string line)
        {
            try
            {
                // The path is resolved on each write, so changing the working directory sends
                // later lines to a new file.
                lock (FileLock)
                    File.AppendAllText(Path.Combine(Directory.GetCurrentDirectory(), LogFile), line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // A failed write is reported only to the debugger output.
                Debug.WriteLine(ex.Message);
            }
        }
    }
}
