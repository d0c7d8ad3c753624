/*
 * Lets any thread log by appending to an in-memory list under a lock, while one background task
 * writes the entries to per-day text files. InitializeService must run first, since it creates the
 * list and starts the writer loop. The loop takes the oldest entry, appends it to the file for
 * that entry's date inside a per-user folder, and removes it only after the write succeeds.
 * DeinitializeService makes the loop stop once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

namespace Belvero.Source
{
    public static class LogService
    {
        public static string MainDirectoryLog
        {
            get
            {
                return $@"{App.DataDirectory}Log{System.IO.Path.DirectorySeparatorChar}";
            }
        }

        public static string FullDirectoryLog
        {
            get
            {
                return $@"{MainDirectoryLog}{Utils.GetOsUsername().Replace("\\", "_").Replace("/", "_")}{System.IO.Path.DirectorySeparatorChar}";
            }
        }

        private class LogEntry
        {
            public DateTime Timestamp { get; set; }
            public string Message { get; set; }

            public LogEntry()
            {
                this.Timestamp = DateTime.MinValue;
                this.Message = string.Empty;
            }
        }

        public enum Levels
        {
            Debug,
            Info,
            Error
        }

        private static List<LogEntry> LogMessages;
        // Guards LogMessages: threads add while the writer task reads and removes.
        private static readonly object LogMessagesLock = new object();
        public static bool Deinitialized { get; set; }

        public static void InitializeService()
        {
            LogMessages = new List<LogEntry>();

            Deinitialized = false;
            Task.Factory.StartNew(() =>
            {
                // Keeps running after deinitialization until the list is empty, so entries queued
                // earlier are still written.
                while (Deinitialized == false || LogMessages.Count > 0)
                {
                    if (LogMessages.Count == 0)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(100));
                        continue;
                    }

                    // Controllo se ci sono le cartelle necessarie.
                    DirectoryInfo di = new DirectoryInfo(LogService.MainDirectoryLog);
                    if (!di.Exists) di.Create(App.EveryoneDirectorySecurity);

                    if (!Directory.Exists(LogService.FullDirectoryLog)) Directory.CreateDirectory(LogService.FullDirectoryLog, App.EveryoneDirectorySecurity);

                    // Cerco la voce di log piu' vecchia.
                    LogEntry entry;
                    // Picking the earliest timestamp keeps each day's file in time order even when
                    // threads added entries out of order.
                    lock (LogMessagesLock) entry = LogMessages.OrderBy(x => x.Timestamp).First();

                    // Creo il file su cui creare la voce di log.
                    var path = $@"{LogService.FullDirectoryLog}{entry.Timestamp.ToString("yyyy-MM-dd")}.txt";
                    if (!File.Exists(path)) File.Create(path).Close();

                    // Attendo che il file si sblocchi.
                    try
                    {
                        Utils.WaitFileUnlock(path);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        // While the file stays locked, the same entry is retried every few
                        // seconds.
                        continue;
                    }

                    // Creo la voce di log.
                    try
                    {
                        // The line is the time followed by the text WriteLog built, e.g.
                        // 14:03:07.125 [Info] Subtotale created.
                        File.AppendAllText(path, $"{entry.Timestamp.ToString("HH:mm:ss.fff")}{entry.Message}");
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(100));
                        continue;
                    }

                    // Removed only after a successful append, so a failed write keeps the entry
                    // for the next pass.
                    lock (LogMessagesLock) LogMessages.Remove(entry);
                }
            });
        }

        public static void DeinitializeService()
        {
            Deinitialized = true;
            // The one-second pause gives the loop time to drain the list, but nothing here waits
            // for it to finish.
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// The level tag and newline are built into Message here, so the writer only has to add the
        /// time.
        /// </summary>
        public static void WriteLog(Levels level, string message)
        {
            lock (LogMessagesLock)
            {
                LogMessages.Add(new LogEntry()
                {
                    Timestamp = DateTime.Now,
                    Message = $" [{level.ToString()}] " + message + Environment.NewLine,
                });
            }
        }
    }
}
