using AionClientManager.RemoteStorage;
using AionClientManager.Services;
using AionCore.Crypto;
using Ionic.Zip;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace AionClientManager.Installing
{
    /// <summary>
    /// Responsible to download, unpack and verify client when required.
    /// </summary>
    internal class Installer : IDisposable
    {
        /// <summary>
        /// Event that is fired when progress occurs during client download.
        /// </summary>
        public event Action<Progress> DownloadProgress;

        /// <summary>
        /// Event that is fired when progress occurs during client integrity verification.
        /// </summary>
        public event Action<Progress> VerifyIntegrityProgress;

        /// <summary>
        /// Event that is fired when progress occurs during client unpack.
        /// </summary>
        public event Action<Progress> UnpackProgress;

        /// <summary>
        /// The storage provider that responsible for finding and retrieving client remote file.
        /// </summary>
        private readonly IRemoteStorageProvider RemoteStorageProvider;

        /// <summary>
        /// Gets whether default remote storage provider is used or not.
        /// </summary>
        private readonly bool IsDefaultRemoteStorageProvider;

        /// <summary>
        /// The directory where client is downloaded.
        /// </summary>
        private readonly string ClientDir;

        /// <summary>
        /// Object that can download a file and pause, resume or cancel the download.
        /// </summary>
        private readonly FileDownloader Downloader;

        /// <summary>
        /// Descriptor of all remote client files to download.
        /// </summary>
        private readonly ClientZipFilePart[] ClientFiles;

        /// <summary>
        /// Gets whether client integrity verification is cancelled or not.
        /// </summary>
        public bool IsIntegrityVerificationCanceled { get; private set; }

        /// <summary>
        /// Gets whether client unpacking is cancelled or not.
        /// </summary>
        public bool IsClientUnpackingCanceled { get; private set; }

        /// <summary>
        /// Creates a new instance of installer.
        /// </summary>
        public Installer(IRemoteStorageProvider remoteStorageProvider = null)
        {
            // A provider passed in stays owned by the caller; only the one created here is
            // disposed in Dispose.
            this.RemoteStorageProvider = remoteStorageProvider ?? new GoFileStorageProvider();
            // This must be set from the argument, not the field, so that Dispose can tell an
            // injected provider from the default one.
            this.IsDefaultRemoteStorageProvider = remoteStorageProvider == null;
            this.ClientDir = Temporary.GetPath("client");
            this.Downloader = new FileDownloader();
            // The constructor blocks until the remote part list is fetched, so every later method
            // can rely on ClientFiles.
            this.ClientFiles = this.RemoteStorageProvider.GetClientZipFilePartDescriptors().Result;

            Directory.CreateDirectory(this.ClientDir);
        }

        /// <summary>
        /// Ensures that downloader is dispossed.
        /// </summary>
        ~Installer()
        {
            this.Dispose();
        }

        /// <summary>
        /// Releases any unmanaged resources used by the class.
        /// </summary>
        public void Dispose()
        {
            if (this.IsDefaultRemoteStorageProvider)
                (this.RemoteStorageProvider as GoFileStorageProvider)?.Dispose();

            this.Downloader.Dispose();
        }

        /// <summary>
        /// Downloads client and raises an event when progress occurs.
        /// </summary>
        public async Task DownloadClient()
        {
            // The free space check runs before any part is fetched, so a short disk fails fast.
            LocalStorage.EnsureAvailableFreeSpace(21474836480); //20 GBytes

            // Parts already on disk are counted first so that a resumed download starts from the
            // right percentage.
            uint filesDownloaded = 0;
            foreach (var file in this.ClientFiles)
            {
                if (File.Exists(Path.Combine(this.ClientDir, file.Name)))
                    filesDownloaded++;
            }

            Action<DownloadProgressEventArgs> onDownloadProgress = (e) =>
            {
                // Every finished part is weighted as one full current Total, so parts are treated
                // as equal in size. With 4 parts, 1 done, and 50 of 100 bytes of the current part,
                // the result is 100 * (100 + 50) / 400 = 37.5.
                double percentCompleted = 100d * (e.Total * filesDownloaded + e.Downloaded) / (e.Total * this.ClientFiles.Length);
                this.DownloadProgress?.Invoke(new Progress(percentCompleted, e.Speed));
            };

            try
            {
                this.Downloader.OnDownloadProgress += onDownloadProgress;

                foreach (var file in this.ClientFiles)
                {
                    // Cancellation is checked only between parts; a part in progress is left to
                    // the downloader.
                    if (this.Downloader.Cancelled)
                        break;

                    var filePath = Path.Combine(this.ClientDir, file.Name);
                    // An existing part is never fetched again. VerifyIntegrity deletes bad parts
                    // so that the next run fetches them again.
                    if (File.Exists(filePath))
                        continue;

                    using (HttpResponseMessage remoteFile = await this.RemoteStorageProvider.GetRemoteFile(file))
                        await this.Downloader.Prepare(remoteFile, filePath).Download();

                    filesDownloaded++;
                }
            }
            finally
            {
                // The handler captures this run's counter, so it must be removed before another
                // run adds its own.
                this.Downloader.OnDownloadProgress -= onDownloadProgress;
            }
        }

        /// <summary>
        /// Cancels the client downloading.
        /// </summary>
        public Task CancelDownload() => this.Downloader.Cancel();

        /// <summary>
        /// Pauses the client downloading.
        /// </summary>
        public Task PauseDownload() => this.Downloader.Pause();

        /// <summary>
        /// Resumes the client downloading.
        /// </summary>
        public Task ResumeDownload() => this.Downloader.Resume();

        /// <summary>
        /// Verifies downloaded client integrity and raises an event when progress occurs.
        /// </summary>
        public Task VerifyIntegrity()
        {
            this.IsIntegrityVerificationCanceled = false;

            return Task.Run(() =>
            {
                for (uint i = 0; i < this.ClientFiles.Length && !this.IsIntegrityVerificationCanceled; i++)
                {
                    var file = this.ClientFiles[i];
                    var filePath = Path.Combine(this.ClientDir, file.Name);
                    // A missing part reports infinite speed, since no bytes were read for it.
                    double processingSpeed = double.PositiveInfinity;

                    if (File.Exists(filePath))
                    {
                        bool isChanged = false;
                        long fileSize = 0;

                        long begin = DateTime.Now.Ticks;
                        using (FileStream fs = new FileStream(filePath, FileMode.Open))
                        {
                            isChanged = SHA.Hash(fs) != file.Control;
                            fileSize = fs.Length;
                        }
                        // The delete happens after the stream is closed, because an open handle
                        // would block it.
                        if (isChanged)
                            File.Delete(filePath);

                        long duration = DateTime.Now.Ticks - begin;
                        // Ticks are 1/10,000,000 of a second. For example, 50,000,000 bytes in
                        // 5,000,000 ticks (0.5 s) gives 100,000,000 bytes per second.
                        processingSpeed = 1d * TimeSpan.TicksPerSecond * fileSize / duration;
                    }
                    // Progress counts parts, not bytes. The 2nd of 4 parts reports 50.
                    this.VerifyIntegrityProgress?.Invoke(new Progress(100d * (i + 1) / this.ClientFiles.Length, processingSpeed));
                }
            });
        }

        /// <summary>
        /// Cancels the client downloaded integrity verification.
        /// </summary>
        public Task CancelIntegrityVerification() => Task.FromResult(this.IsIntegrityVerificationCanceled = true);

        /// <summary>
        /// Unpacks the client and raises an event when progress occurs.
        /// </summary>
        public Task UnpackClient()
        {
            // The path is relative to the current directory, so it must match the one used for
            // extraction below.
            if (Directory.Exists(".game-files"))
                throw new Exception("Client is already unpacked.");

            LocalStorage.EnsureAvailableFreeSpace(21474836480); //20 GBytes

            return Task.Run(() =>
            {
                var totalSize = 0L;
                var zipFilePath = string.Empty;

                foreach (var file in this.ClientFiles)
                {
                    var filePath = Path.Combine(this.ClientDir, file.Name);
                    if (!File.Exists(filePath))
                        throw new Exception("Client is not downloaded.");

                    // The total includes every part, so progress is measured against the whole
                    // download.
                    totalSize += new FileInfo(filePath).Length;

                    // Only the part named .zip is opened. The other parts count only toward the
                    // size total.
                    if (file.Name.EndsWith(".zip"))
                        zipFilePath = filePath;
                }

                using (ZipFile zip = ZipFile.Read(zipFilePath))
                {
                    long processed = 0;
                    long time = DateTime.Now.Ticks;
                    // The trailing separator stops the prefix test from accepting a sibling folder
                    // such as ".game-files2".
                    string baseDir = Path.GetFullPath(".game-files").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (ZipEntry file in zip.Entries)
                    {
                        if (this.IsClientUnpackingCanceled)
                            break;

                        // Resolving the full path first exposes ".." or rooted entry names, so the
                        // check below sees the real target.
                        string filePath = Path.GetFullPath(Path.Combine(".game-files", file.FileName));
                        if (!filePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                            throw new Exception($"Client archive entry '{file.FileName}' points outside of the game files directory.");
                        // Archive entries that end in "/" are directories and carry no data.
                        if (file.FileName.EndsWith("/"))
                            Directory.CreateDirectory(filePath);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                            using (var stream = file.OpenReader())
                            {
                                using (FileStream streamWriter = new FileStream(filePath, FileMode.Create))
                                    stream.CopyTo(streamWriter);
                            }                            
                            // Compressed sizes are summed against on-disk part sizes, so the
                            // percent can stay under 100 until the final report.
                            processed += file.CompressedSize;
                            this.UnpackProgress?.Invoke(new Progress(100d * processed / totalSize, GetSpeed()));
                        }
                    }

                    // This final report makes listeners see 100 when every entry is unpacked; a
                    // cancelled unpack removes its partial folder instead, so that it can start again.
                    if (!this.IsClientUnpackingCanceled)
                        this.UnpackProgress?.Invoke(new Progress(100, GetSpeed()));
                    else if (Directory.Exists(".game-files"))
                        Directory.Delete(".game-files", true);

                    // Speed is how many bytes are processed per second.
                    // time is in ticks that is 1⁄10,000,000 of second.
                    // Therefore, to get bytes per second we multiple bytes on 10,000,000 and divide to time.
                    double GetSpeed() => 1d * TimeSpan.TicksPerSecond * processed / (DateTime.Now.Ticks - time);
                }
            });
        }

        /// <summary>
        /// Cancels the client unpakcing.
        /// </summary>
        public Task CancelClientUnpacking() => Task.FromResult(this.IsClientUnpackingCanceled = true);
    }
}
