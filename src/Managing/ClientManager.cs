/*
 * Downloads the split client archive into a temporary folder, checks each part against its hash,
 * extracts the game files into .game-files in the working directory, and applies versioned updates
 * fetched over HTTP. Part descriptors are fetched once in the constructor and shared by every
 * operation, so download, verification and unpacking all walk the same ordered list. Each long
 * operation reports through its own Progress event and checks a cancel flag between files or
 * entries. Unpacking needs every part present and updating needs an unpacked client, so the steps
 * depend on each other in that order.
 */
using AionClientManager.RemoteStorage;
using AionClientManager.Services;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Ionic.Zip;
using static AionCore.Crypto.SHA;
using static System.DateTime;
using static System.IO.Directory;
using static System.IO.Path;
using static System.IO.FileMode;

namespace AionClientManager.Managing
{
    /// <summary>
    /// Program serializes this to one JSON line per event; Percent runs from 0 to 100, and Speed is
    /// in bytes per second, or infinity when verification skipped a missing part.
    /// </summary>
    [DataContract]
    class Progress
    {
        [DataMember]
        public double Percent { get; set; }
        [DataMember]
        public double Speed { get; set; }

        public Progress(double percent, double speed = 0) => (Percent, Speed) = (percent, speed);
    }

    class ClientManager : IDisposable
    {
        readonly IRemoteStorageProvider RemoteStorageProvider;
        /// <summary>
        /// True only when the constructor created the provider itself; only then does Dispose
        /// release it, so a caller-supplied provider stays with its owner.
        /// </summary>
        readonly bool IsDefaultRemoteStorageProvider;
        readonly string ClientDir;

        readonly FileDownloader Downloader;
        /// <summary>
        /// The ordered part descriptors; this order drives both downloading and progress, and each
        /// Name maps to a file under ClientDir.
        /// </summary>
        readonly ClientZipFilePart[] ClientFiles;

        public event Action<Progress> DownloadProgress;
        public event Action<Progress> VerifyIntegrityProgress;
        public event Action<Progress> UnpackProgress;
        public event Action<Progress> UpdateProgress;

        /// <summary>
        /// Set by the Cancel methods, which may run on another thread, and read only between files
        /// or archive entries.
        /// </summary>
        public bool IsIntegrityVerificationCanceled { get; private set; } = false;
        public bool IsClientUnpackingCanceled { get; private set; } = false;

        /// <summary>
        /// Blocks on the provider's descriptor request, so construction waits or fails if the
        /// remote listing does. ClientDir is the hidden temporary client folder, which GetPath
        /// creates if it is absent.
        /// </summary>
        public ClientManager(IRemoteStorageProvider remoteStorageProvider = null)
        {
            RemoteStorageProvider = remoteStorageProvider ?? new GoFileStorageProvider();
            IsDefaultRemoteStorageProvider = remoteStorageProvider == null;

            Downloader = new FileDownloader();
            ClientFiles = RemoteStorageProvider.GetClientZipFilePartDescriptors().Result;

            ClientDir = Temporary.GetPath("client");
        }

        ~ClientManager() => Dispose();

        public void Dispose()
        {
            if (IsDefaultRemoteStorageProvider)
                (RemoteStorageProvider as GoFileStorageProvider)?.Dispose();
            Downloader?.Dispose();
        }

        public async Task DownloadClient()
        {
            // Requires 20 GiB (21,474,836,480 bytes) free on the working drive before any part is
            // fetched.
            LocalStorage.EnsureAvailableFreeSpace(20 * 1024 * 1024 * 1024L);

            // Counting parts already on disk first lets the reported progress start where an
            // earlier run stopped instead of at zero.
            uint filesDownloaded = 0;

            // Check download progress
            foreach (var file in ClientFiles)
                if (File.Exists(Combine(ClientDir, file.Name)))
                    filesDownloaded++;

            // Progress treats every part as the size of the one in flight. With 10 parts, 4 done
            // and the current one half done, percent = 100 * (4T + T/2) / (10T) = 45.
            Action<DownloadProgressEventArgs> onDownloadProgress = (e) =>
            {
                double percent = 100.0 * (e.Total * filesDownloaded + e.Downloaded) / (e.Total * ClientFiles.Length);
                DownloadProgress?.Invoke(new Progress(percent, e.Speed));
            };

            try
            {
                Downloader.OnDownloadProgress += onDownloadProgress;

                foreach (var file in ClientFiles)
                {
                    // A cancel stops only the part in progress; it is seen here before the next
                    // part, and the loop ends.
                    if(Downloader.Cancelled)
                        break;

                    string filePath = Combine(ClientDir, file.Name);

                    // Existing files are skipped, which is how a rerun resumes; the downloader
                    // deletes a cancelled part's file, so that part is fetched again next time.
                    if (!File.Exists(filePath))
                    {
                        // The provider's response is disposed once that part's download finishes
                        // or fails.
                        using (var data = await RemoteStorageProvider.GetRemoteFile(file))
                            await Downloader.Prepare(data, filePath).Download();

                        filesDownloaded++;
                    }
                }
            }
            finally
            {
                // Removing the handler in finally keeps repeated calls from stacking subscribers
                // on the shared Downloader.
                Downloader.OnDownloadProgress -= onDownloadProgress;
            }
        }

        /// <summary>
        /// These act on the downloader, so they affect only the part currently being fetched.
        /// </summary>
        public Task CancelDownload() => Downloader.Cancel();
        public Task PauseDownload() => Downloader.Pause();
        public Task ResumeDownload() => Downloader.Resume();

        public Task VerifyIntegrity()
        {
            // Clearing the flag on each call stops an earlier cancel from ending a new run.
            IsIntegrityVerificationCanceled = false;

            return Task.Run(() =>
            {
                // Cancellation is checked only between parts, so the part being hashed finishes
                // first.
                for (uint i = 0; i < ClientFiles.Length && !IsIntegrityVerificationCanceled; i++)
                {
                    var part = ClientFiles[i];
                    string path = Path.Combine(ClientDir, part.Name);
                    // A missing part reports infinite speed but still advances the percentage.
                    double speed = double.PositiveInfinity;

                    if (File.Exists(path))
                    {
                        bool corrupted = false;
                        long size = 0;
                        long time = Now.Ticks;

                        using (var fStream = new FileStream(path, FileMode.Open))
                        {
                            // Hash reads the whole file and compares the result with the part's
                            // Control string; a mismatch deletes the file so the next download
                            // fetches it again.
                            corrupted = Hash(fStream) != part.Control;
                            size = fStream.Length;
                        }

                        if (corrupted)
                            File.Delete(path);

                        time = Now.Ticks - time;
                        // Bytes per second over the hashing time: 2,000,000,000 bytes in 4 s
                        // (40,000,000 ticks) gives 10^7 * 2e9 / 4e7 = 5e8.
                        speed = 1.0 * TimeSpan.TicksPerSecond * size / time;
                    }

                    // Percent counts parts, not bytes: part 3 of 12 reports 25.
                    VerifyIntegrityProgress?.Invoke(new Progress((i + 1) * 100.0 / ClientFiles.Length, speed));
                }
            });
        }

        public Task CancelIntegrityVerification() => Task.FromResult(IsIntegrityVerificationCanceled = true);

        public Task UnpackClient()
        {
            // The path is relative to the working directory; any existing folder, even a partial
            // one, blocks unpacking until it is deleted.
            if (Exists(".game-files"))
                throw new Exception("Client is already unpacked.");

            LocalStorage.EnsureAvailableFreeSpace(20 * 1024 * 1024 * 1024L);

            return Task.Run(() =>
            {
                long total = 0;
                string zip = string.Empty;
                // Every part must exist. Their sizes are summed into total, and the archive is
                // opened through the part whose name ends in .zip (the last such part if there are
                // several).
                foreach (var part in ClientFiles)
                {
                    string path = Path.Combine(ClientDir, part.Name);
                    if (!File.Exists(path)) throw new Exception("Client is not downloaded.");
                    total += new FileInfo(path).Length;
                    if (part.Name.EndsWith(".zip")) zip = path;
                }

                using (var archive = ZipFile.Read(zip))
                {
                    long processed = 0;
                    long time = Now.Ticks;

                    foreach (var file in archive.Entries)
                    {
                        if (IsClientUnpackingCanceled)
                            break;

                        string path = GetGameFilePath(file.FileName);
                        // Entries ending in either separator are directories: they are created and
                        // then skipped.
                        if (file.FileName.EndsWith(DirectorySeparatorChar.ToString()) || file.FileName.EndsWith(AltDirectorySeparatorChar.ToString()))
                        {
                            CreateDirectory(path);
                            continue;
                        }

                        // Create truncates an existing file, so each entry overwrites whatever is
                        // already there.
                        using (var stream = file.OpenReader())
                        using (var outStream = new FileStream(path, Create))
                            stream.CopyTo(outStream);

                        // Compressed sizes are added up against the summed part sizes: 2.5 GB
                        // processed of 10 GB total reports 25.
                        processed += file.CompressedSize;
                        UnpackProgress?.Invoke(new Progress(100.0 * processed / total, 1.0 * TimeSpan.TicksPerSecond * processed / (Now.Ticks - time)));
                    }

                    // A finished run sends a final 100; a cancelled one removes the whole
                    // .game-files folder, including the entries already written.
                    if (!IsClientUnpackingCanceled)
                        UnpackProgress?.Invoke(new Progress(100, 1.0 * TimeSpan.TicksPerSecond * processed / (Now.Ticks - time)));
                    else if (Exists(".game-files"))
                        Delete(".game-files", true);
                }
            });
        }

        public Task CancelClientUnpacking() => Task.FromResult(IsClientUnpackingCanceled = true);

        /// <summary>
        /// Resolves an entry name to a full path under .game-files and throws for anything that
        /// resolves elsewhere: an entry such as '../x.dll' normalizes to outside the folder. The
        /// prefix always ends in a separator, so a sibling such as '.game-files2' cannot pass the
        /// StartsWith test. The parent directory is created so the caller can open the file
        /// directly.
        /// </summary>
        private static string GetGameFilePath(string entryName)
        {
            string baseDir = GetFullPath(".game-files");
            string prefix = baseDir.EndsWith(DirectorySeparatorChar.ToString()) ? baseDir : baseDir + DirectorySeparatorChar;
            string path = GetFullPath(Path.Combine(baseDir, entryName));
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Archive entry '{entryName}' points outside the game files folder.");
            CreateDirectory(GetDirectoryName(path));
            return path;
        }

        public Task UpdateClient(string url)
        {
            // Runs as one background task; progress jumps through fixed checkpoints (0, 3, 10, 20,
            // 60, 100) instead of tracking bytes.
            return Task.Run(async () =>
            {
                // The presence of this executable under bin32 is the test for a completed install.
                if (!File.Exists(Path.Combine(".game-files", "bin32", "AION.bin")))
                    throw new Exception("Can't update the client if it hasn't been installed properly.");

                UpdateProgress?.Invoke(new Progress(0));

                // Without a client.ver file, the installed version is taken to be 1.0.0.
                string clientVer = "1.0.0";
                string versionFile = Path.GetFullPath(Path.Combine(".game-files", "client.ver"));

                if (File.Exists(versionFile))
                    clientVer = File.ReadAllText(versionFile).Trim();

                UpdateProgress?.Invoke(new Progress(3));

                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    string latestVer = (await client.GetStringAsync($"{url}/updates/latest.ver")).Trim();
                    // Versions are compared as trimmed strings, so any difference triggers the
                    // download, not only a newer version.
                    if (clientVer == latestVer)
                    {
                        UpdateProgress?.Invoke(new Progress(100));
                        return;
                    }

                    UpdateProgress?.Invoke(new Progress(10));

                    // The zip goes into the hidden temporary folder, and Create overwrites a file
                    // left from an earlier attempt.
                    string updateDownloadPath = Path.Combine(Temporary.GetPath("update", autoCreateDirectory: true), "game-files.zip");

                    // ResponseHeadersRead returns once the headers arrive, so the body streams to
                    // disk instead of being buffered fully in memory.
                    using (var message = new HttpRequestMessage(HttpMethod.Get, $"{url}/updates/{latestVer}/game-files.zip"))
                    using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                    {
                        UpdateProgress?.Invoke(new Progress(20));
                        response.EnsureSuccessStatusCode();
                        var body = await response.Content.ReadAsStreamAsync();

                        using (var fileStream = new FileStream(updateDownloadPath, Create, FileAccess.ReadWrite))
                            body.CopyTo(fileStream);
                    }

                    UpdateProgress?.Invoke(new Progress(60));

                    using (var archive = ZipFile.Read(updateDownloadPath))
                    {
                        foreach (var file in archive.Entries)
                        {
                            // Entries pass the same containment check as unpacking and overwrite
                            // the existing game files.
                            string path = GetGameFilePath(file.FileName);
                            if (file.FileName.EndsWith(DirectorySeparatorChar.ToString()) || file.FileName.EndsWith(AltDirectorySeparatorChar.ToString()))
                            {
                                CreateDirectory(path);
                                continue;
                            }

                            using (var stream = file.OpenReader())
                            using (var outStream = new FileStream(path, Create, FileAccess.Write))
                                stream.CopyTo(outStream);
                        }
                    }

                    UpdateProgress?.Invoke(new Progress(100));
                    // The version file is written only after extraction, so a failed update keeps
                    // the old version recorded and is retried in full on the next run.
                    File.WriteAllText(versionFile, latestVer);
                }
            });
        }
    }
}
