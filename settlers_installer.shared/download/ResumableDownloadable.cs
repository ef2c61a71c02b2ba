/*
 * Downloads a patch zip over HTTP into a ".part" file, resumes that file after a stop, reports
 * progress and completion through static events, and unpacks the finished zip into the game
 * folder. The constructor fetches the remote version once. HasUpdateAvailable and IsZipAvailable
 * compare that version with per-name registry values, which this class reads but never writes.
 * ExtractFile opens the zip that a completed DownloadFile renames into place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using settlers_installer.shared.constants;
using settlers_installer.shared.html;
using settlers_installer.shared.log;

namespace settlers_installer.shared.download
{
    // A zip of the patch that downloads into "<zip>.part", resumes from that file with a Range request and unpacks into the game folder.
    public class ResumableDownloadable : IDownloadable
    {
        /// <summary>
        /// Holds the version values; GetVersion builds their names.
        /// </summary>
        private const string GameKey = @"HKEY_CURRENT_USER\Software\Settlers United\S4\Game";

        /// <summary>
        /// Static, so handlers added for any instance fire for every instance; receivers tell
        /// instances apart by the sender, and there is no way to remove a handler.
        /// </summary>
        private static event EventHandler<DownloadbleCompletedEventArgs> DownloadCompleted;
        private static event EventHandler<DownloadbleProgressEventArgs> ProgressChanged;

        private readonly string zipPath;
        private readonly string extractPath;
        private readonly string checkFilePath;
        private readonly string url;

        /// <summary>
        /// Path arguments are appended to the game folder with no separator added, so they must
        /// begin with a backslash, for example @"\TestPatch". The version is fetched here, blocking
        /// the caller, and is null when that request fails.
        /// </summary>
        public ResumableDownloadable(string name, string zipPath, string extractPath, string checkFilePath, string url, string versionUrl, CancellationToken cancellationToken)
        {
            Name = name;
            this.zipPath = Constants.S4HE_AppPath + zipPath;
            this.extractPath = Constants.S4HE_AppPath + extractPath;
            this.checkFilePath = Constants.S4HE_AppPath + checkFilePath;
            this.url = url;
            RemoteVersion = Html.GetHTML(versionUrl);
            CancellationToken = cancellationToken;
        }

        public string Name { get; }

        public string RemoteVersion { get; }

        /// <summary>
        /// Settable so a caller can supply a fresh token after a stop; DownloadFile reads it once,
        /// when it starts.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        public static void AddCompleteEventHandler(EventHandler<DownloadbleCompletedEventArgs> handler)
        {
            DownloadCompleted += handler;
        }

        public static void AddProgressChangedEventHandler(EventHandler<DownloadbleProgressEventArgs> handler)
        {
            ProgressChanged += handler;
        }

        /// <summary>
        /// A null remote version, as when offline, never reports an update. Otherwise, with remote
        /// "2.0", an installed "1.0" gives true, and so does an installed "2.0" whose check file is
        /// missing.
        /// </summary>
        public bool HasUpdateAvailable()
        {
            return RemoteVersion != null && (GetVersion("Installed") != RemoteVersion || !File.Exists(checkFilePath));
        }

        public bool IsZipAvailable()
        {
            return File.Exists(zipPath) && GetVersion("Downloaded") == RemoteVersion;
        }

        /// <summary>
        /// With Name "TestUpdate" and state "Installed" this reads
        /// "HDPatchTestUpdateVersionInstalled"; it gives null when the value is absent or is not a
        /// string.
        /// </summary>
        private string GetVersion(string state)
        {
            return Registry.GetValue(GameKey, $"HDPatch{Name}Version{state}", null) as string;
        }

        // Returns at once; the events come on the caller's synchronization context.
        public Task DownloadFile()
        {
            // With no current context, the base SynchronizationContext runs Send directly on the
            // worker thread.
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            CancellationToken token = CancellationToken;
            return Task.Run(() => Download(context, token));
        }

        private void Download(SynchronizationContext context, CancellationToken token)
        {
            string partPath = zipPath + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
                // The size of the partial file is where the Range request starts.
                long offset = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (offset > 0)
                    request.AddRange(offset);

                // Aborting on cancel interrupts a blocked GetResponse or Read; the exception this
                // raises is caught by the cancellation filter below.
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // A server that ignores Range answers 200 with the whole body, so the download
                    // restarts at zero and FileMode.Create truncates the partial file.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        offset = 0;
                    // With a partial file of 300000 bytes and a 206 response of 748576 bytes,
                    // total is 1048576, and one more 81920-byte read reports about 36.4 percent.
                    long total = offset + response.ContentLength;
                    long done = offset;
                    Stopwatch watch = Stopwatch.StartNew();
                    byte[] buffer = new byte[81920];
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partPath, offset > 0 ? FileMode.Append : FileMode.Create))
                    {
                        int read;
                        while (!token.IsCancellationRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            // The speed counts only bytes received in this call, not the bytes
                            // resumed from disk.
                            DownloadbleProgressEventArgs progress = new DownloadbleProgressEventArgs(100.0 * done / total, (done - offset) / watch.Elapsed.TotalSeconds);
                            // Send waits for the handlers, so a handler that cancels the token
                            // stops the loop before the next read.
                            context.Send(_ => ProgressChanged?.Invoke(this, progress), null);
                        }
                    }
                }
                // A stop noticed by the loop condition becomes an exception here, so the partial
                // file is not renamed and no completion is raised.
                token.ThrowIfCancellationRequested();
                // File.Move fails when the target exists, so an older zip is removed first;
                // deleting a missing file does not throw.
                File.Delete(zipPath);
                File.Move(partPath, zipPath);
                context.Send(_ => DownloadCompleted?.Invoke(this, new DownloadbleCompletedEventArgs()), null);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Stopped: the partial download stays for the next call.
            }
            catch (Exception e)
            {
                Logger.LogError("Download Error " + Name + " Version: " + RemoteVersion + ": " + e.Message);
            }
        }

        // Unpacks every entry into the extract path, overwriting what an older install left there.
        public Task<bool> ExtractFile()
        {
            return Task.Run(() =>
            {
                try
                {
                    using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string target = Path.Combine(extractPath, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Entries with an empty Name are directory entries, for which creating
                            // the directory is enough.
                            if (entry.Name != "")
                                entry.ExtractToFile(target, true);
                        }
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure, including a file that is not a zip, is logged and reported as
                    // false.
                    Logger.LogError("Extract Error " + Name + " Version: " + RemoteVersion + ": " + e.Message);
                    return false;
                }
            });
        }
    }
}
