/*
 * Checks a web service for newer releases, reports the result through events, and installs an
 * update through an external launcher. Initialize starts a one-day DispatcherTimer whose ticks
 * call ScanUpdate, and creates the cancellation token source that both background operations
 * register on. Cancel and Deinitialize cancel that source, which aborts a running worker thread.
 * ScanUpdate fills Changelog from entries newer than App.Version and raises UpdateFound or
 * UpdateNotFound. DownloadAndInstallUpdate extracts the archive under UpdateFolderPath, starts the
 * launcher and sets App.UpdateRequested, or raises UpdateFailed; all events fire on pool threads.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Belvero.Source
{
    public class Updater
    {
        public delegate void UpdateHandler();
        public event UpdateHandler UpdateFound;
        public event UpdateHandler UpdateNotFound;
        public event UpdateHandler UpdateFailed;

        private DispatcherTimer _Timer;
        private CancellationTokenSource _CancellationToken;

        /// <summary>
        /// Built by plain concatenation, so the result ends with a separator and file names can be
        /// appended to it directly.
        /// </summary>
        public static string UpdateFolderPath { get { return App.WorkingDirectory + "Update" + Path.DirectorySeparatorChar; } }
        /// <summary>
        /// A relative path, so Process.Start resolves it against the process's current directory,
        /// not against App.WorkingDirectory.
        /// </summary>
        public static string UpdateLauncherApplication { get { return ".\\Tools" + Path.DirectorySeparatorChar + "updater.exe"; } }

        public static string Platform { get { return "windows"; } }
        /// <summary>
        /// Base address of the update service; both requests append their query strings to it.
        /// </summary>
        public static string ApiUrl
        {
            get
            {
                return "https://updates.example/ota/software/client.php";
            }
        }
        /// <summary>
        /// Set only when a newer release is found and cleared at the start of every scan, so after
        /// a failed or empty scan it is empty.
        /// </summary>
        public string Changelog { get; private set; }


        /// <summary>
        /// Deletes the update folder recursively; failures are only logged, so callers need no
        /// exception handling.
        /// </summary>
        public static void Clean()
        {
            try
            {
                if (Directory.Exists(UpdateFolderPath))
                    Directory.Delete(UpdateFolderPath, true);
            }
            catch (Exception ex)
            {
                LogService.WriteLog(LogService.Levels.Error, "Updater: clean or installation failed " + ex.Message);
            }
        }

        /// <summary>
        /// Only configures the timer; it does not tick until Initialize starts it.
        /// </summary>
        public Updater()
        {
            _Timer = new DispatcherTimer();
            _Timer.Interval = TimeSpan.FromDays(1);
            _Timer.Tick += _Timer_Tick;
        }

        /// <summary>
        /// Stop then Start restarts the interval, so the next tick comes one full day after this
        /// one; the scan runs in the background and the tick returns at once.
        /// </summary>
        private void _Timer_Tick(object sender, EventArgs e)
        {
            _Timer.Stop();
            _Timer.Start();
            ScanUpdate();
        }

        /// <summary>
        /// Must run before ScanUpdate or DownloadAndInstallUpdate, since both register on
        /// _CancellationToken, and the first tick comes one day after this call.
        /// </summary>
        public void Initialize()
        {
            _Timer.Start();
            _CancellationToken = new CancellationTokenSource();
        }

        /// <summary>
        /// The source is left cancelled, and registering on a cancelled token runs the callback at
        /// once, so a scan or download started later aborts immediately.
        /// </summary>
        public void Deinitialize()
        {
            _Timer.Stop();

            if (_CancellationToken != null)
                _CancellationToken.Cancel();
        }

        /// <summary>
        /// Replacing the source after cancelling lets later scans and downloads run normally.
        /// </summary>
        public void Cancel()
        {
            if (_CancellationToken != null)
                _CancellationToken.Cancel();

            _CancellationToken = new CancellationTokenSource();
        }

        public void ScanUpdate()
        {
            Task.Factory.StartNew(() =>
            {
                Changelog = string.Empty;

                try
                {
                    using (CancellationTokenRegistration ctr = _CancellationToken.Token.Register(Thread.CurrentThread.Abort))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        // With App.Version 5 and language "en" the query is
                        // "?version=5&platform=windows&language=en&output=changelog".
                        string url = ApiUrl + string.Format("?version={0}&platform={1}&language={2}&output=changelog", App.Version, Platform, App.Language);

                        HttpClientHandler httpHandler = new HttpClientHandler();

                        using (HttpClient httpClient = new HttpClient(httpHandler))
                        {
                            // A request exceeding ten seconds throws, and the outer catch logs it
                            // and raises UpdateNotFound.
                            httpClient.Timeout = TimeSpan.FromSeconds(10);

                            HttpResponseMessage response = httpClient.GetAsync(url).GetAwaiter().GetResult();
                            // A non-200 status reaches the outer catch, which raises
                            // UpdateNotFound rather than UpdateFailed.
                            if (response.StatusCode != HttpStatusCode.OK)
                                throw new Exception("Respose code " + response.StatusCode.ToString() + ", response code message " + response.ReasonPhrase);

                            string changelogJson = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                            try
                            {
                                string changelog = string.Empty;
                                bool release = false;
                                // Expects a JSON array of objects, each with an integer "v"
                                // version and a text "t" entry.
                                JArray lines = JArray.Parse(changelogJson);

                                foreach (JToken token in lines)
                                {
                                    JObject change = token.ToObject<JObject>();

                                    // With App.Version 5 and entries versioned 4, 6 and 7, only 6
                                    // and 7 are kept, giving two " - " lines joined by a newline,
                                    // and UpdateFound is raised.
                                    if (change["v"].ToObject<int>() > App.Version)
                                    {
                                        release = true;

                                        if (!string.IsNullOrEmpty(changelog))
                                            changelog += Environment.NewLine;

                                        changelog += " - " + change["t"].ToObject<string>();
                                    }
                                }

                                if (release)
                                {
                                    LogService.WriteLog(LogService.Levels.Info, "Updater: New update found");
                                    Changelog = changelog;
                                    UpdateFound?.Invoke();
                                }
                                else
                                    UpdateNotFound?.Invoke();
                            }
                            catch (Exception ex)
                            {
                                // A malformed body or a missing "v" or "t" key ends here, and it
                                // is reported as no update rather than as a failure.
                                LogService.WriteLog(LogService.Levels.Error, "Update: exception " + ex.Message);
                                UpdateNotFound?.Invoke();
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // An abort raises no event, so listeners get neither UpdateFound nor
                    // UpdateNotFound.
                    LogService.WriteLog(LogService.Levels.Info, "Updater: Scan aborted");
                }
                catch (Exception ex)
                {
                    LogService.WriteLog(LogService.Levels.Error, "Updater: Scan failed " + ex.Message);
                    UpdateNotFound?.Invoke();
                }
            });
        }

        public void DownloadAndInstallUpdate()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The folder is created before the request, so it exists even if the download
                    // later fails; Clean removes it.
                    if (!Directory.Exists(UpdateFolderPath))
                        Directory.CreateDirectory(UpdateFolderPath);

                    using (CancellationTokenRegistration ctr = _CancellationToken.Token.Register(Thread.CurrentThread.Abort))
                    {
                        string url = ApiUrl + "?version=" + App.Version.ToString() + "&platform=" + Platform + "&language=" + App.Language + "&output=update";

                        HttpClientHandler httpHandler = new HttpClientHandler();

                        using (HttpClient httpClient = new HttpClient(httpHandler))
                        {
                            httpClient.Timeout = TimeSpan.FromSeconds(10);

                            HttpResponseMessage response = httpClient.GetAsync(url).GetAwaiter().GetResult();
                            if (response.StatusCode != HttpStatusCode.OK)
                                throw new Exception("Respose code " + response.StatusCode.ToString() + ", response code message " + response.ReasonPhrase);

                            // The whole archive is read into memory before it is written to disk.
                            byte[] update = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

                            // The name usually comes quoted, as in filename="client.zip".
                            string update_fileName = Path.GetFileName(response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
                            // Path.GetFileName drops any directory part of the header value, and
                            // empty, "." and ".." names are rejected so the write stays inside the
                            // update folder.
                            if (string.IsNullOrEmpty(update_fileName) || update_fileName == "." || update_fileName == "..")
                                throw new Exception("Invalid update file name " + update_fileName);

                            string update_zipName = UpdateFolderPath + update_fileName;
                            // Cuts the last extension, so "client.zip" gives the folder
                            // UpdateFolderPath + "client".
                            string update_folderName = UpdateFolderPath + update_fileName.Replace("." + update_fileName.Split('.')[update_fileName.Split('.').Length - 1], "");

                            File.WriteAllBytes(update_zipName, update);

                            // A folder left by an earlier update is removed first, because
                            // ExtractToDirectory throws when a file it would write already exists.
                            if (Directory.Exists(update_folderName))
                                Directory.Delete(update_folderName, true);

                            ZipFile.ExtractToDirectory(update_zipName, update_folderName);

                            // The archive is deleted once extracted, leaving only the unpacked
                            // folder for the launcher.
                            File.Delete(update_zipName);

                            ProcessStartInfo processStartInfo = new ProcessStartInfo
                            {
                                FileName = UpdateLauncherApplication,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                CreateNoWindow = true,
                                Arguments = string.Empty
                            };

                            // The launcher gets four quoted arguments in order: the application
                            // name, the working directory and the extracted folder without
                            // trailing separators, and the application executable path in the
                            // working directory.
                            processStartInfo.Arguments += "\"" + App.CurrentApplicationName + "\"";
                            processStartInfo.Arguments += " ";
                            processStartInfo.Arguments += "\"" + App.WorkingDirectory.RemoveFolderEndSeparator() + "\"";
                            processStartInfo.Arguments += " ";
                            processStartInfo.Arguments += "\"" + update_folderName.RemoveFolderEndSeparator() + "\"";
                            processStartInfo.Arguments += " ";
                            processStartInfo.Arguments += "\"" + App.WorkingDirectory + "Solvano client.exe\"";

                            // Process.Start does not wait for the launcher, so the flag is set
                            // while it runs; any earlier exception leaves the flag unset.
                            Process.Start(processStartInfo);

                            App.UpdateRequested = true;
                        }
                    }
                }
                catch (ThreadAbortException) {}
                catch (Exception ex)
                {
                    // Any failure from folder creation to launching the tool is logged and
                    // reported through UpdateFailed, whereas an abort passes silently.
                    LogService.WriteLog(LogService.Levels.Error, "Updater: Download and installation failed " + ex.Message);
                    UpdateFailed?.Invoke();
                }
            });
        }
    }
}
