/*
 * Asks the server for the newest product version for this OS architecture, then downloads the
 * installation manager and the product package to their given paths. Install first fetches the
 * version record and keeps its version string for GetDownloadedAppVersion. It then opens both
 * downloads and drives them in one loop that reads one buffer per download per pass, so both
 * advance side by side. Progress is summed over the two downloads and sent to the callback at most
 * about every 200 ms, and once more at the end. Every chunk checks the shared cancellation token,
 * and every download is disposed whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer.Steps
{
    public class DownloadLatestProductVersionStep : IInstallStep
    {
        private AppInfo _appInfo;
        private string _packageDestPath;
        private string _installationManagerDestPath;
        /// <summary>
        /// Fixed work weight passed in by the caller. The step reports it unchanged and does not
        /// measure bytes.
        /// </summary>
        private double _amountOfWork;
        /// <summary>
        /// Set in Install from the server's answer. It stays null until Install has fetched the
        /// version record.
        /// </summary>
        private string _downloadedAppVersion;
        private CancellationToken _cancelToken;
        private InstallCommand _contextCommand;

        public DownloadLatestProductVersionStep(AppInfo appInfo, string packageDestPath,
            string installationManagerDestPath, double amountOfWork, CancellationToken cancelToken,
            InstallCommand contextCommand)
        {
            _appInfo = appInfo;
            _packageDestPath = packageDestPath;
            _installationManagerDestPath = installationManagerDestPath;
            _amountOfWork = amountOfWork;
            _cancelToken = cancelToken;
            _contextCommand = contextCommand;
        }

        public void Init()
        {
        }

        public double GetTotalAmountOfWork()
        {
            return _amountOfWork;
        }

        /// <summary>
        /// Maps the command to the context query value. Any command other than Install or Update
        /// gives an empty value, so the URL then ends in "?context=".
        /// </summary>
        private string GetContextQueryParam()
        {
            switch (_contextCommand)
            {
                case InstallCommand.Install:
                    return "install";
                case InstallCommand.Update:
                    return "update";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Sends a GET to /organizations/{org}/products/{product}/versions/latest/windows/{arch}
        /// below the base URL and parses the JSON body into a LatestProductVersionResult.
        /// </summary>
        private LatestProductVersionResult GetLatestProductVersion()
        {
            string arch = SystemTools.GetOsArch();

            var request = (HttpWebRequest)WebRequest.Create(RangerBase.GetUrl() +
                                                            "/organizations/" + _appInfo.OrganizationId +
                                                            "/products/" + _appInfo.ProductId +
                                                            "/versions/latest/windows/" + arch +
                                                            "?context=" + GetContextQueryParam());
            request.Method = "GET";
            request.UserAgent = InstallerInfo.UserAgent;

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        return JsonTools.ReadFromStream<LatestProductVersionResult>(stream);
                    }
                }
            }
            catch (WebException e)
            {
                // A 404 means no build exists for this architecture, so it becomes an exception
                // with the localized message, with {ARCH} and {PRODUCT_NAME} filled in. Other web
                // errors, and errors that carry no response, are rethrown unchanged.
                if ((e.Response != null) && (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound))
                {
                    throw new Exception(LocalizedStrings.ArchitectureNotSupported.Replace("{ARCH}", arch)
                        .Replace("{PRODUCT_NAME}", _appInfo.ProductName));
                }
                else
                {
                    throw;
                }
            }
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            Logger.Log("Downloading latest product version");
            statusCallback(new InstallStatus(LocalizedStrings.StatusDownloading, 0));

            var latestVersion = GetLatestProductVersion();
            // Kept before any download starts, so it is set even if a download then fails.
            _downloadedAppVersion = latestVersion.Version;

            var downloads = new List<Download>();
            downloads.Add(new Download(latestVersion.InstallationManagerUrl, _installationManagerDestPath,
                _cancelToken));
            downloads.Add(new Download(latestVersion.PackageUrl, _packageDestPath, _cancelToken));

            long totalSize = 0;
            // A server that sends no Content-Length reports -1: the progress is unknown then.
            bool totalSizeKnown = true;
            // Begin runs for each download in turn before any data is read. If the second Begin
            // throws, the finally still disposes the first download.
            try
            {
                foreach (var download in downloads)
                {
                    download.Begin();
                    // One unknown size makes the whole total unknown. For example, sizes 10485760
                    // and -1 give totalSizeKnown false, and the sum 10485759 is then never shown.
                    totalSizeKnown &= download.TotalSize >= 0;
                    totalSize += download.TotalSize;
                }

                var progressUpdateStopwatch = new Stopwatch();
                progressUpdateStopwatch.Start();
                bool done;
                do
                {
                    // done stays true only when a full pass finds every download finished. Any
                    // download that returns true in this pass forces another pass.
                    done = true;
                    long totalRead = 0;
                    foreach (var download in downloads)
                    {
                        bool workDone = download.Work();
                        if (workDone)
                            done = false;
                        totalRead += download.TotalRead;
                    }

                    // be sure to not cause to many UI updates
                    if (!((progressUpdateStopwatch.ElapsedMilliseconds >= 200) || done))
                        continue;
                    progressUpdateStopwatch.Restart();

                    double progress = totalRead;
                    // With known sizes the ratio is bytes read over bytes expected. For example,
                    // 31457280 of 62914560 gives 0.5 and the label " 30 MB / 60 MB". Without known
                    // sizes the ratio is -1 and only the amount read is shown.
                    double progressRatio = totalSizeKnown ? progress / totalSize : -1;
                    long progressInMb = (long)Math.Round(progress / 1048576);
                    // The .0 makes the division floating point; a long division would truncate
                    // before Math.Round.
                    long totalSizeInMb = (long)Math.Round(totalSize / 1048576.0);
                    string statusLabel = LocalizedStrings.StatusDownloading + (totalSizeKnown
                        ? string.Format(" {0} MB / {1} MB", progressInMb, totalSizeInMb)
                        : string.Format(" {0} MB", progressInMb));
                    statusCallback(new InstallStatus(statusLabel, progressRatio));
                } while (!done);
            }
            finally
            {
                // A cancelled or failed download must not keep its file or connection open.
                foreach (var download in downloads)
                    download.Dispose();
            }

            // don't change the label, just advance the progress bar to 100%
            statusCallback(new InstallStatus(LocalizedStrings.StatusDownloading, 1));
        }

        public string GetDownloadedAppVersion()
        {
            return _downloadedAppVersion;
        }

        public bool NeedReboot()
        {
            return false;
        }

        /// <summary>
        /// Shape of the server's JSON answer; the DataMember names match the JSON keys.
        /// </summary>
        [DataContract]
        public class LatestProductVersionResult
        {
            [DataMember(Name = "version")]
            public string Version;

            [DataMember(Name = "installationManagerUrl")]
            public string InstallationManagerUrl;

            [DataMember(Name = "packageUrl")]
            public string PackageUrl;
        }

        /// <summary>
        /// One HTTP download streamed to a file in 64 KiB chunks. Call Begin once, then call Work
        /// until it returns false, then call Dispose.
        /// </summary>
        private class Download : IDisposable
        {
            private string _url;
            private string _destPath;
            private HttpWebResponse _response;
            private Stream _sourceStream;
            private Stream _destStream;
            private byte[] _buffer = new byte[64 * 1024];
            private long _totalSize;
            private long _totalRead;
            private bool _finished;
            private CancellationToken _cancelToken;

            public Download(string url, string destPath, CancellationToken cancelToken)
            {
                _url = url;
                _destPath = destPath;
                _cancelToken = cancelToken;
            }

            /// <summary>
            /// Opens the response and creates or truncates the destination file, which other
            /// readers may open while it is written. TotalSize takes the response's ContentLength,
            /// which is -1 when the server sends none.
            /// </summary>
            public void Begin()
            {
                Logger.Log("Starting download: " + _url);
                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = "GET";
                request.UserAgent = InstallerInfo.UserAgent;
                _response = (HttpWebResponse)request.GetResponse();
                _sourceStream = _response.GetResponseStream();
                if (_sourceStream == null)
                    throw new Exception("Server did not return any data");
                _destStream = new FileStream(_destPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                _totalSize = _response.ContentLength;
            }

            public long TotalSize => _totalSize;

            public long TotalRead => _totalRead;

            /// <summary>
            /// Reads at most one buffer and appends it to the file. It returns true while data is
            /// written, and false once the stream is exhausted and on every later call. It throws
            /// OperationCanceledException when the token is cancelled.
            /// </summary>
            public bool Work()
            {
                if (_finished)
                    return false;
                _cancelToken.ThrowIfCancellationRequested();

                int bytesRead = _sourceStream.Read(_buffer, 0, _buffer.Length);
                // A zero-byte read marks the end of the stream, so this download's file and
                // response are closed at once, without waiting for the other download.
                if (bytesRead == 0)
                {
                    _finished = true;
                    Dispose();
                    return false;
                }

                _destStream.Write(_buffer, 0, bytesRead);
                _totalRead += bytesRead;
                return true;
            }

            /// <summary>
            /// Each resource is set to null after closing, so a second call does nothing. That
            /// happens when Work has already disposed the download and the finally in Install
            /// disposes it again.
            /// </summary>
            public void Dispose()
            {
                if (_destStream != null)
                {
                    _destStream.Close();
                    _destStream = null;
                }

                if (_sourceStream != null)
                {
                    _sourceStream.Dispose();
                    _sourceStream = null;
                }

                if (_response != null)
                {
                    _response.Dispose();
                    _response = null;
                }
            }
        }
    }
}
