/*
 * Tests ResumableDownloadable against a local TestServer, using real files in the game folder and
 * real registry values. Each test builds a fresh random zip and clears the files that earlier
 * tests leave behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using settlers_installer.shared.constants;
using settlers_installer.shared.download;
using Xunit;

namespace settlers_installer.shared.Tests
{
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// The same key that ResumableDownloadable reads versions from.
        /// </summary>
        private const string GameKey = @"HKEY_CURRENT_USER\Software\Settlers United\S4\Game";
        /// <summary>
        /// Where the relative zip path given in Create resolves.
        /// </summary>
        private static readonly string ZipPath = Constants.S4HE_AppPath + @"\.settlers-united\.hdpatch\test.zip";

        private readonly byte[] payload = new byte[1 << 20];
        private readonly byte[] zip;
        private readonly TestServer server;

        public DownloadTests()
        {
            // A fixed seed makes every run produce the same random payload; random data barely
            // compresses, so the zip is far larger than one read buffer.
            new Random(4).NextBytes(payload);
            using (MemoryStream stream = new MemoryStream())
            {
                // The archive must be disposed before ToArray so that its central directory is
                // written; ToArray still works on the closed MemoryStream.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                using (Stream entry = archive.CreateEntry("settings/payload.bin").Open())
                {
                    entry.Write(payload, 0, payload.Length);
                }
                zip = stream.ToArray();
            }
            // The version body "2.0" becomes RemoteVersion for every instance made by Create.
            server = new TestServer(new Dictionary<string, byte[]> { ["/zip"] = zip, ["/version"] = Encoding.ASCII.GetBytes("2.0") });
            Directory.CreateDirectory(Path.GetDirectoryName(ZipPath));
            File.Delete(ZipPath);
            // A leftover partial file would make the first download resume instead of starting
            // fresh.
            File.Delete(ZipPath + ".part");
            if (Directory.Exists(Constants.S4HE_AppPath + @"\TestPatch"))
                Directory.Delete(Constants.S4HE_AppPath + @"\TestPatch", true);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// The check file is the payload's extracted location, so HasUpdateAvailable depends on
        /// whether extraction has happened.
        /// </summary>
        private ResumableDownloadable Create(string name, CancellationToken token)
        {
            return new ResumableDownloadable(name, @"\.settlers-united\.hdpatch\test.zip", @"\TestPatch", @"\TestPatch\settings\payload.bin",
                server.Url + "zip", server.Url + "version", token);
        }

        [Fact]
        public async Task DownloadExtractAndRecordLikeMainWindow()
        {
            ResumableDownloadable downloadable = Create("TestUpdate", CancellationToken.None);
            List<double> progress = new List<double>();
            int completions = 0;
            // The events are static and keep handlers from earlier tests, so each handler filters
            // on its own instance.
            ResumableDownloadable.AddProgressChangedEventHandler((s, e) => { if (s == downloadable) progress.Add(e.Progress); });
            ResumableDownloadable.AddCompleteEventHandler((s, e) => { if (s == downloadable) completions++; });

            await downloadable.DownloadFile();

            Assert.NotEmpty(progress);
            // The final chunk makes done equal total, so the last value is exactly 100.
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.Equal(1, completions);
            // The class never writes this value itself; IsZipAvailable needs it to match
            // RemoteVersion.
            Registry.SetValue(GameKey, "HDPatchTestUpdateVersionDownloaded", downloadable.RemoteVersion);
            Assert.True(downloadable.IsZipAvailable());
            Directory.CreateDirectory(Constants.S4HE_AppPath + @"\TestPatch\settings");
            // A stale file proves that extraction overwrites.
            File.WriteAllText(Constants.S4HE_AppPath + @"\TestPatch\settings\payload.bin", "older install");
            Assert.True(await downloadable.ExtractFile());
            Assert.Equal(payload, File.ReadAllBytes(Constants.S4HE_AppPath + @"\TestPatch\settings\payload.bin"));
            Registry.SetValue(GameKey, "HDPatchTestUpdateVersionInstalled", downloadable.RemoteVersion);
            // The installed version now matches and the check file exists, so no update is
            // reported.
            Assert.False(downloadable.HasUpdateAvailable());
        }

        [Fact]
        public async Task StopKeepsThePartialAndResumeAsksForTheRest()
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            ResumableDownloadable downloadable = Create("TestResume", cts.Token);
            int completions = 0;
            // Send blocks the download until this handler returns, so cancelling on the first
            // progress event stops the download after one chunk.
            ResumableDownloadable.AddProgressChangedEventHandler((s, e) => { if (s == downloadable) cts.Cancel(); });
            ResumableDownloadable.AddCompleteEventHandler((s, e) => { if (s == downloadable) completions++; });

            await downloadable.DownloadFile();

            long partial = new FileInfo(ZipPath + ".part").Length;
            // At least one chunk was written, yet less than the whole zip.
            Assert.InRange(partial, 1, zip.Length - 1);
            Assert.Equal(0, completions);
            Assert.False(downloadable.IsZipAvailable());

            // The old token is already cancelled; the next DownloadFile reads this new one.
            downloadable.CancellationToken = new CancellationTokenSource().Token;
            await downloadable.DownloadFile();

            // The resumed request asks for exactly the bytes after the partial file.
            Assert.Equal($"bytes={partial}-", server.Ranges[server.Ranges.Count - 1]);
            Assert.Equal(zip, File.ReadAllBytes(ZipPath));
            Assert.Equal(1, completions);
        }

        [Fact]
        public void UpdateAndZipRules()
        {
            // FreePort returns a port that nothing listens on, so the version request fails and
            // RemoteVersion is null; the null zip URL is never used.
            ResumableDownloadable offline = new ResumableDownloadable("TestRules", @"\.settlers-united\.hdpatch\test.zip", "", @"\TestPatch\none",
                null, $"http://127.0.0.1:{TestServer.FreePort()}/version", CancellationToken.None);
            Assert.Null(offline.RemoteVersion);
            Assert.False(offline.HasUpdateAvailable());

            ResumableDownloadable downloadable = Create("TestRules", CancellationToken.None);
            Registry.SetValue(GameKey, "HDPatchTestRulesVersionInstalled", "1.0");
            Assert.True(downloadable.HasUpdateAvailable());
            Registry.SetValue(GameKey, "HDPatchTestRulesVersionInstalled", "2.0");
            // Still true: the installed version matches, but the check file was deleted in the
            // constructor.
            Assert.True(downloadable.HasUpdateAvailable());

            File.WriteAllBytes(ZipPath, zip);
            Registry.SetValue(GameKey, "HDPatchTestRulesVersionDownloaded", "1.0");
            // The zip exists, but its recorded version differs from "2.0".
            Assert.False(downloadable.IsZipAvailable());
        }

        [Fact]
        public async Task BrokenZipIsLoggedAndNotInstalled()
        {
            ResumableDownloadable downloadable = Create("TestBroken", CancellationToken.None);
            File.WriteAllText(ZipPath, "not a zip");

            // Opening text as a zip throws, which ExtractFile logs under the patch name.
            Assert.False(await downloadable.ExtractFile());
            Assert.Contains("Extract Error TestBroken", File.ReadAllText(Constants.S4HE_AppPath + @"\.settlers-united\.hdpatch\installer.log"));
        }
    }
}
