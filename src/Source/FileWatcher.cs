/*
 * Links this program to another one through files in a single watched folder. Start creates one
 * FileSystemWatcher per request file name. Each handler waits for its file to unlock, then reads
 * it or only deletes it, and raises an event whose subscriber does the work: subtotale.txt becomes
 * a payment or withdrawal request, annulla.txt an annulla request, checklevels.txt a levels.xml
 * report, and cmd one of the Commands. Replies go back as files such as cmd_response, the
 * transaction files and the refill files, written plain or through Utils.EncryptAmount according
 * to the shared IsEncrypted flag, which the last parsed subtotale.txt or cmd sets. Start must run
 * before the write methods, and Stop releases the watchers and cancels running subtotale and
 * annulla handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Belvero.Source
{
    public class FileWatcher
    {
        /// <summary>
        /// One entry of the list returned by OnLevelsRequest; CheckLevelsWatcher_Created sorts
        /// entries into sections of levels.xml by their Type and Routing.
        /// </summary>
        public class Denomination
        {
            /// <summary>
            /// Recycle entries go under coins or notes according to their Type, while every Cashbox
            /// entry goes under stacker whatever its Type.
            /// </summary>
            public enum Routings
            {
                Recycle,
                Cashbox,
            }

            public enum Types
            {
                Coin,
                Note,
            }

            /// <summary>
            /// Value becomes the value attribute of a channel element and Level becomes its inner
            /// text.
            /// </summary>
            public int Value { get; set; }
            public int Level { get; set; }
            public string Currency { get; set; }
            public Types Type { get; set; }
            public Routings Routing { get; set; }

            /// <summary>
            /// Type and Routing are not set here, so they keep their enum defaults, Coin and
            /// Recycle, until the caller assigns them.
            /// </summary>
            public Denomination()
            {
                this.Value = 0;
                this.Level = 0;
                this.Currency = string.Empty;
            }
        }

        /// <summary>
        /// WriteTransactionFile derives the file name by lowercasing the member and adding .txt,
        /// e.g. NonErogato writes nonerogato.txt, so renaming a member renames the file the other
        /// program must read.
        /// </summary>
        public enum Files
        {
            Saldato,
            Pagato,
            Erogazione,
            Erogato,
            NonErogato,
        }

        /// <summary>
        /// CmdWatcher_Created maps each member from one fixed text, e.g. start_refill to
        /// StartRefill; the OnCommandRequest subscriber carries it out.
        /// </summary>
        public enum Commands
        {
            CoinPartialWithdrawal,
            CoinTotalWithdrawal,
            NotePartialTransfer,
            NoteTotalTransfer,
            NoteTotalWithdrawal,
            StartRefill,
            StopRefill
        }

        /// <summary>
        /// The amount is the integer read from or written to the files; OnAnnullaRequest is only
        /// raised with 0.
        /// </summary>
        public delegate void OperationRequest(int amount);
        public event OperationRequest OnPaymentRequest;
        public event OperationRequest OnWithdrawalRequest;
        public event OperationRequest OnAnnullaRequest;
        /// <summary>
        /// Without a subscriber, levels.xml is still written, holding three empty sections.
        /// </summary>
        public delegate List<Denomination> LevelsRequest();
        public event LevelsRequest OnLevelsRequest;
        /// <summary>
        /// A false result, or no subscriber at all, is logged as a failed command.
        /// </summary>
        public delegate bool CommandRequest(Commands cmd);
        public event CommandRequest OnCommandRequest;

        /// <summary>
        /// Returns false when nobody subscribed, so an unhandled command is logged like a rejected
        /// one; with several subscribers the multicast call returns only the last handler's result.
        /// </summary>
        private bool RaiseCommandRequest(Commands cmd)
        {
            if (this.OnCommandRequest == null) return false;

            return this.OnCommandRequest(cmd);
        }

        /// <summary>
        /// Pads the amount to nine digits, e.g. 1250 becomes 000001250, and encrypts it only when
        /// the last parsed request was encrypted, so the reply matches the request's form. A
        /// negative amount keeps its sign inside the padding, e.g. -5 becomes 0000000-5.
        /// </summary>
        private string EncryptAmount(int amount)
        {
            string str = amount.ToString().PadLeft(9, '0');

            if (this.IsEncrypted == false) return str;

            return Utils.EncryptAmount(str);
        }

        /// <summary>
        /// Text that already parses as an integer is taken as plain and clears IsEncrypted;
        /// otherwise it must parse after Utils.DecryptAmount, which sets IsEncrypted. When both
        /// fail it throws, the caller logs the exception, and IsEncrypted keeps its previous value.
        /// </summary>
        private int DecryptAmount(string text)
        {
            int amount;
            if (int.TryParse(text, out amount))
            {
                this.IsEncrypted = false;
                return amount;
            }

            if (int.TryParse(Utils.DecryptAmount(text), out amount) == false)
            {
                throw new Exception($"Invalid file format, conversion failed: {text}");
            }

            this.IsEncrypted = true;
            return amount;
        }

        /// <summary>
        /// The caller chooses the form, normally by passing IsEncrypted, so replies follow the form
        /// of the latest request.
        /// </summary>
        private string EncryptString(string text, bool enc)
        {
            return enc ? Utils.EncryptAmount(text) : text;
        }

        /// <summary>
        /// Falls back to the raw text when decryption yields null or empty, so a plain command
        /// passes through unchanged; CmdWatcher_Created compares the result with its input to tell
        /// whether the file was encrypted.
        /// </summary>
        private string DecryptString(string text)
        {
            string str = Utils.DecryptAmount(text);

            if (string.IsNullOrEmpty(str))
            {
                str = text;
            }

            return str;
        }

        /// <summary>
        /// Hands the work to a task so the watcher callback returns at once; the task reads the
        /// signed amount and raises the matching request event.
        /// </summary>
        private void SubtotaleWatcher_Created(object sender, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                // Stop cancels CancellationTokenSubtotale, which calls Abort on the thread running
                // this task; the ThreadAbortException is caught below. Disposing the registration
                // in finally keeps a later cancel from aborting the thread once it has moved on to
                // other pool work.
                var registration = this.CancellationTokenSubtotale.Token.Register(Thread.CurrentThread.Abort);
                try
                {
                    // With events off while this file is handled, a subtotale.txt written again in
                    // the meantime raises no second, overlapping handler.
                    this.SubtotaleWatcher.EnableRaisingEvents = false;
                    try
                    {
                        LogService.WriteLog(LogService.Levels.Info, $"Subtotale created");

                        Utils.WaitFileUnlock(e.FullPath);

                        var amount = this.DecryptAmount(File.ReadAllText(e.FullPath));

                        // The sign picks the operation: -500 raises OnWithdrawalRequest(500),
                        // while 0 or 500 raise OnPaymentRequest with the value unchanged.
                        if (amount < 0)
                        {
                            this.OnWithdrawalRequest?.Invoke(Math.Abs(amount));
                        }
                        else
                        {
                            this.OnPaymentRequest?.Invoke(amount);
                        }

                        // Deleted only after the request handler returns; if parsing or the
                        // handler throws, control jumps to the catch and the file stays in the
                        // folder.
                        if (File.Exists(e.FullPath)) File.Delete(e.FullPath);
                    }
                    catch (ThreadAbortException)
                    {
                        /* do nothing */
                    }
                    catch (Exception ex)
                    {
                        LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                    }
                    // Also reached after a logged error, so one unreadable file does not stop
                    // later subtotale.txt events.
                    this.SubtotaleWatcher.EnableRaisingEvents = true;
                }
                finally
                {
                    registration.Dispose();
                }
            });
        }

        /// <summary>
        /// Same task, registration and event toggling as SubtotaleWatcher_Created, but the content
        /// of annulla.txt is never read and the event is raised before the file is unlocked and
        /// deleted.
        /// </summary>
        private void AnnullaWatcher_Created(object sender, FileSystemEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                // Stop cancels CancellationTokenAnnulla to abort this thread while the annulla
                // request runs.
                var registration = this.CancellationTokenAnnulla.Token.Register(Thread.CurrentThread.Abort);
                try
                {
                    this.AnnullaWatcher.EnableRaisingEvents = false;
                    try
                    {
                        this.OnAnnullaRequest?.Invoke(0);
                        Utils.WaitFileUnlock(e.FullPath);
                        if (File.Exists(e.FullPath)) File.Delete(e.FullPath);
                    }
                    catch (ThreadAbortException)
                    {
                        /* do nothing */
                    }
                    catch (Exception ex)
                    {
                        LogService.WriteLog(LogService.Levels.Error, ex.ToString());
                    }
                    this.AnnullaWatcher.EnableRaisingEvents = true;
                }
                finally
                {
                    registration.Dispose();
                }
            });
        }

        /// <summary>
        /// Recreates the connected marker each time it is deleted while the watcher runs, so it
        /// reappears however it was removed; a call to DeleteConnected while watching triggers this
        /// too.
        /// </summary>
        private void ConnectedWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                File.Create($"{this.PathWatcherFolder}connected").Close();
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the watcher's callback thread, polling every 100 ms until apriti.txt is
        /// released; it then deletes the file and logs, raising no event.
        /// </summary>
        private void OpenWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (Utils.IsFileLocked(e.FullPath))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }

            try
            {
                File.Delete(e.FullPath);
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }

            LogService.WriteLog(LogService.Levels.Info, $"apriti.txt created");
        }

        /// <summary>
        /// Answers a checklevels.txt request by replacing levels.xml with a fresh snapshot. The old
        /// file is deleted first, so if building or saving fails the folder holds no levels.xml
        /// rather than stale data.
        /// </summary>
        private void CheckLevelsWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (Utils.IsFileLocked(e.FullPath))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }

            string filename = $"{this.PathWatcherFolder}levels.xml";

            try
            {
                if (File.Exists(filename)) File.Delete(filename);
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }

            // A null-conditional call with a fallback, so a missing subscriber gives an empty list
            // instead of null.
            List<Denomination> levels = this.OnLevelsRequest?.Invoke() ?? new List<Denomination>();

            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("levels");
                doc.AppendChild(root);

                XmlElement coin = doc.CreateElement("coins");
                root.AppendChild(coin);

                XmlElement note = doc.CreateElement("notes");
                root.AppendChild(note);

                XmlElement stacker = doc.CreateElement("stacker");
                root.AppendChild(stacker);

                // Channel numbers restart at 1 in each section and follow the list's order, e.g.
                // recycled coins of 50 then 100 give channel1 value 50 and channel2 value 100
                // under coins.
                int index = 0;
                foreach (var item in levels.Where(x => (x.Type == Denomination.Types.Coin) && (x.Routing == Denomination.Routings.Recycle)))
                {
                    XmlElement el = doc.CreateElement($"channel{++index}");
                    el.SetAttribute("value", item.Value.ToString());
                    el.InnerText = item.Level.ToString();
                    coin.AppendChild(el);
                }

                index = 0;
                foreach (var item in levels.Where(x => (x.Type == Denomination.Types.Note) && (x.Routing == Denomination.Routings.Recycle)))
                {
                    XmlElement el = doc.CreateElement($"channel{++index}");
                    el.SetAttribute("value", item.Value.ToString());
                    el.InnerText = item.Level.ToString();
                    note.AppendChild(el);
                }

                index = 0;
                // Cashbox entries of both coins and notes share this section and its numbering.
                foreach (var item in levels.Where(x => x.Routing == Denomination.Routings.Cashbox))
                {
                    XmlElement el = doc.CreateElement($"channel{++index}");
                    el.SetAttribute("value", item.Value.ToString());
                    el.InnerText = item.Level.ToString();
                    stacker.AppendChild(el);
                }

                // The using block closes the writer, so levels.xml is complete on disk before
                // checklevels.txt is deleted below.
                using (XmlTextWriter writer = new XmlTextWriter(filename, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
                {
                    doc.Save(writer);
                }
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }

            try
            {
                // The request is removed once handled, so the next checklevels.txt raises a new
                // Created event.
                File.Delete(e.FullPath);
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Reads one command, infers the channel's encryption from whether decryption changed the
        /// text, and dispatches the exact text to the matching Commands member.
        /// </summary>
        private void CmdWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (Utils.IsFileLocked(e.FullPath))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }

            try
            {
                string text = File.ReadAllText(e.FullPath);
                string command = this.DecryptString(text);
                // This flag then governs all later replies, including WriteCmdResponse, the
                // transaction files and the refill files.
                this.IsEncrypted = command != text;
                // Matching is exact and case sensitive, so a trailing newline or space in the file
                // sends a known command to the default branch.
                switch (command)
                {
                    case "coins_partial_withdrawal":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.CoinPartialWithdrawal) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    case "coins_total_withdrawal":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.CoinTotalWithdrawal) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    case "notes_partial_transfer":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.NotePartialTransfer) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    case "notes_total_transfer":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.NoteTotalTransfer) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    case "notes_total_withdrawal":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.NoteTotalWithdrawal) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    case "start_refill":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.StartRefill) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    case "stop_refill":
                        {
                            LogService.WriteLog(LogService.Levels.Info, $"cmd -> {command}");
                            if (RaiseCommandRequest(Commands.StopRefill) == false)
                            {
                                LogService.WriteLog(LogService.Levels.Error, $"Failed to execute {command}");
                            }
                        }
                        break;
                    // Only an unknown command gets a cmd_response from this method; known commands
                    // write none here, only the log lines above.
                    default:
                        {
                            LogService.WriteLog(LogService.Levels.Error, $"Unknown command: {command}");
                            File.WriteAllText($"{this.PathWatcherFolder}cmd_response", this.EncryptString("unknown_command", this.IsEncrypted));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }

            // Runs even after a failed read or dispatch, so a bad cmd file is dropped rather than
            // retried.
            try
            {
                File.Delete(e.FullPath);
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Each watcher listens for one exact file name in PathWatcherFolder; all are null before
        /// Start and after Stop.
        /// </summary>
        private FileSystemWatcher SubtotaleWatcher;
        private FileSystemWatcher AnnullaWatcher;
        private FileSystemWatcher ConnectedWatcher;
        private FileSystemWatcher OpenWatcher;
        private FileSystemWatcher CheckLevelsWatcher;
        private FileSystemWatcher CmdWatcher;
        /// <summary>
        /// Written by DecryptAmount and CmdWatcher_Created on the handler threads and read by every
        /// amount and command reply writer.
        /// </summary>
        private bool IsEncrypted;

        /// <summary>
        /// File names are appended with no separator added, so the value must end in one; before
        /// Start it is empty and the public file methods work in the process's current directory.
        /// </summary>
        private string PathWatcherFolder;
        /// <summary>
        /// Created in Start and cancelled in Stop; the subtotale and annulla tasks register against
        /// them to be aborted.
        /// </summary>
        private CancellationTokenSource CancellationTokenSubtotale = null;
        private CancellationTokenSource CancellationTokenAnnulla = null;

        public FileWatcher()
        {
            this.IsEncrypted = false;
            this.PathWatcherFolder = string.Empty;
        }

        /// <summary>
        /// Creates the folder if missing, starts the six watchers, and then clears stale request
        /// files. The request watchers listen only for Created, so the deletions made by
        /// InitializeFolder raise no handlers.
        /// </summary>
        public void Start(string path)
        {
            this.PathWatcherFolder = Utils.FixFolderPath(path);

            if (!Directory.Exists(this.PathWatcherFolder)) Directory.CreateDirectory(this.PathWatcherFolder);


            this.SubtotaleWatcher = new FileSystemWatcher
            {
                Path = this.PathWatcherFolder,
                Filter = "subtotale.txt",
                EnableRaisingEvents = true
            };
            this.SubtotaleWatcher.Created += this.SubtotaleWatcher_Created;

            this.AnnullaWatcher = new FileSystemWatcher
            {
                Path = this.PathWatcherFolder,
                Filter = "annulla.txt",
                EnableRaisingEvents = true
            };
            this.AnnullaWatcher.Created += this.AnnullaWatcher_Created;

            this.ConnectedWatcher = new FileSystemWatcher
            {
                Path = this.PathWatcherFolder,
                Filter = "connected",
                EnableRaisingEvents = true
            };
            this.ConnectedWatcher.Deleted += this.ConnectedWatcher_Deleted;

            this.OpenWatcher = new FileSystemWatcher()
            {
                Path = this.PathWatcherFolder,
                Filter = "apriti.txt",
                EnableRaisingEvents = true,
            };
            this.OpenWatcher.Created += this.OpenWatcher_Created;

            this.CheckLevelsWatcher = new FileSystemWatcher()
            {
                Path = this.PathWatcherFolder,
                Filter = "checklevels.txt",
                EnableRaisingEvents = true,
            };
            this.CheckLevelsWatcher.Created += this.CheckLevelsWatcher_Created;

            this.CmdWatcher = new FileSystemWatcher()
            {
                Path = this.PathWatcherFolder,
                Filter = "cmd",
                EnableRaisingEvents = true,
            };
            this.CmdWatcher.Created += this.CmdWatcher_Created;

            this.CancellationTokenSubtotale = new CancellationTokenSource();
            this.CancellationTokenAnnulla = new CancellationTokenSource();

            this.InitializeFolder();
        }

        /// <summary>
        /// Disables and disposes each watcher before cancelling the tokens, so no new handler task
        /// starts while running ones are aborted; every step checks for null, so Stop before Start
        /// or a second Stop does nothing.
        /// </summary>
        public void Stop()
        {
            if (this.SubtotaleWatcher != null)
            {
                this.SubtotaleWatcher.EnableRaisingEvents = false;
                this.SubtotaleWatcher.Dispose();
                this.SubtotaleWatcher = null;
            }

            if (this.AnnullaWatcher != null)
            {
                this.AnnullaWatcher.EnableRaisingEvents = false;
                this.AnnullaWatcher.Dispose();
                this.AnnullaWatcher = null;
            }

            if (this.ConnectedWatcher != null)
            {
                this.ConnectedWatcher.EnableRaisingEvents = false;
                this.ConnectedWatcher.Dispose();
                this.ConnectedWatcher = null;
            }

            if (this.OpenWatcher != null)
            {
                this.OpenWatcher.EnableRaisingEvents = false;
                this.OpenWatcher.Dispose();
                this.OpenWatcher = null;
            }

            if (this.CheckLevelsWatcher != null)
            {
                this.CheckLevelsWatcher.EnableRaisingEvents = false;
                this.CheckLevelsWatcher.Dispose();
                this.CheckLevelsWatcher = null;
            }

            if (this.CmdWatcher != null)
            {
                this.CmdWatcher.EnableRaisingEvents = false;
                this.CmdWatcher.Dispose();
                this.CmdWatcher = null;
            }

            if (this.CancellationTokenSubtotale != null)
            {
                this.CancellationTokenSubtotale.Cancel();
                this.CancellationTokenSubtotale.Dispose();
                this.CancellationTokenSubtotale = null;
            }

            if (this.CancellationTokenAnnulla != null)
            {
                this.CancellationTokenAnnulla.Cancel();
                this.CancellationTokenAnnulla.Dispose();
                this.CancellationTokenAnnulla = null;
            }
        }

        /// <summary>
        /// Errors are logged rather than thrown, so callers can use it without a try.
        /// </summary>
        public void DeleteSubtotale()
        {
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}subtotale.txt")) File.Delete($"{this.PathWatcherFolder}subtotale.txt");
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        public void DeleteAnnulla()
        {
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}annulla.txt")) File.Delete($"{this.PathWatcherFolder}annulla.txt");
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        /// <summary>
        /// For example, Files.Pagato with 1250 writes 000001250 to pagato.txt, encrypted when
        /// IsEncrypted is set; failures are logged and swallowed.
        /// </summary>
        public void WriteTransactionFile(Files type, int amount)
        {
            try
            {
                File.WriteAllText($"{this.PathWatcherFolder}{type.ToString().ToLower()}.txt", this.EncryptAmount(amount));
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Creates an empty marker and closes its handle at once; unlike the transaction writers,
        /// failures here are ignored without a log line.
        /// </summary>
        public void CreateConnected()
        {
            try
            {
                if (!File.Exists($"{this.PathWatcherFolder}connected")) File.Create($"{this.PathWatcherFolder}connected").Close();
            }
            catch (Exception) { }
        }

        public void DeleteConnected()
        {
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}connected")) File.Delete($"{this.PathWatcherFolder}connected");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Marker counterpart of connected, cleared again by InitializeFolder on each Start.
        /// </summary>
        public void CreateDisconnected()
        {
            try
            {
                if (!File.Exists($"{this.PathWatcherFolder}disconnected")) File.Create($"{this.PathWatcherFolder}disconnected").Close();
            }
            catch (Exception) { }
        }

        public void DeleteDisconnected()
        {
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}disconnected")) File.Delete($"{this.PathWatcherFolder}disconnected");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each deletion has its own try, so one locked file does not stop the rest; the connected
        /// marker is left in place.
        /// </summary>
        public void InitializeFolder()
        {
            // Elimino il file subtotale.txt
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}subtotale.txt")) File.Delete($"{this.PathWatcherFolder}subtotale.txt");
            }
            catch (Exception) { }

            // Elimino il file annulla.txt
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}annulla.txt")) File.Delete($"{this.PathWatcherFolder}annulla.txt");
            }
            catch (Exception) { }

            // Elimino il file checklevels.txt
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}checklevels.txt")) File.Delete($"{this.PathWatcherFolder}checklevels.txt");
            }
            catch (Exception) { }

            // Elimino il file cmd
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}cmd")) File.Delete($"{this.PathWatcherFolder}cmd");
            }
            catch (Exception) { }

            // Elimino il file disconnected
            try
            {
                if (File.Exists($"{this.PathWatcherFolder}disconnected")) File.Delete($"{this.PathWatcherFolder}disconnected");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For example, 70 becomes 000000070 in the form of the last request; it overwrites any
        /// earlier cmd_response, including an unknown_command reply.
        /// </summary>
        public void WriteCmdResponse(int amount)
        {
            try
            {
                File.WriteAllText($"{this.PathWatcherFolder}cmd_response", EncryptString(amount.ToString().PadLeft(9, '0'), IsEncrypted));
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());
            }
        }

        /// <summary>
        /// Writes partial_refill.txt when partial is true, otherwise total_refill.txt; it has no
        /// try, so IO errors reach the caller.
        /// </summary>
        public void WriteRefill(int amount, bool partial)
        {
            File.WriteAllText($"{this.PathWatcherFolder}{(partial ? "partial_refill.txt" : "total_refill.txt")}", EncryptString(amount.ToString().PadLeft(9, '0'), this.IsEncrypted));
        }
    }
}
