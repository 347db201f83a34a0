/*
 * Streams one HTTP response body to a file at a time. Pause, resume and cancel work through an
 * async gate and a flag that the copy loop checks between 16 KiB chunks. Prepare must be called
 * before each Download and refuses while the previous copy is still running. Download then runs
 * the copy on a background task and reports progress at most once a second, plus once at the end.
 * A cancelled or failed download deletes its partial file.
 */
using AionCore.Services;
using AionCore.Synchronization;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace AionClientManager.Services
{
    /// <summary>
    /// Downloaded and Total are in bytes; Speed is bytes per second since the previous report.
    /// </summary>
    struct DownloadProgressEventArgs
    {
        public long Downloaded { get; set; }
        public double Speed { get; set; }
        public long Total { get; set; }
    }

    class FileDownloader : IDisposable
    {
        /// <summary>
        /// Blocking the ramp pauses the copy loop, which waits at Passthrough until the ramp is
        /// released.
        /// </summary>
        AsyncRamp PauseRamp = new AsyncRamp();

        public HttpResponseMessage RemoteFile { get; private set; } = null;
        public string Path { get; private set; } = null;
        public Task Task { get; private set; } = null;

        public bool Cancelled { get; private set; } = false;
        public bool Paused => PauseRamp.Blocked;

        public event Action<DownloadProgressEventArgs> OnDownloadProgress = null;

        ~FileDownloader() => Dispose();

        public void Dispose()
        {
            PauseRamp?.Dispose();
            PauseRamp = null;
        }

        public FileDownloader Prepare(HttpResponseMessage remoteFile, string path)
        {
            Exceptions.ThrowIfNull(remoteFile, nameof(remoteFile));
            Exceptions.ThrowIfEmptyOrWhitespace(path, nameof(path));

            // A null Task counts as finished, so the first Prepare always passes this check.
            if (!(Task?.IsCompleted ?? true))
                throw new Exception("Cannot prepare next download until the previous one finishes.");

            RemoteFile = remoteFile;
            Path = path;

            // Clearing Task allows Download again, and the Resume below ensures a pause left from
            // the previous file can't hold up the new one.
            Task = null;
            Cancelled = false;
            Resume().Wait();

            return this;
        }

        public Task Cancel() 
        {
            // Releasing the ramp after setting the flag wakes a paused loop so that it sees the
            // cancel and stops.
            Cancelled = true;
            return Resume();
        }

        public Task Pause() => PauseRamp.Block();
        public Task Resume() => PauseRamp.Release();

        public Task Download()
        {
            if (Task != null)
                throw new Exception("Downloading of the file was already started.");

            return Task = Task.Run(async () =>
            {
                try
                {
                    using (var dlStream = await RemoteFile.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(Path, FileMode.Create))
                    {
                        byte[] buff = new byte[16384];

                        // Without a Content-Length header, total is 0; reports use max(total,
                        // downloaded), so Total never falls below the bytes received.
                        long total = RemoteFile.Content.Headers.ContentLength ?? 0;
                        long downloaded = 0;

                        long time = DateTime.Now.Ticks;
                        long count = 0;

                        while (!Cancelled)
                        {
                            if (Paused) await PauseRamp.Passthrough();

                            int n = dlStream.Read(buff, 0, buff.Length);
                            if (n == 0) break;

                            fileStream.Write(buff, 0, n);

                            downloaded += n;
                            count += n;

                            long nowTime = DateTime.Now.Ticks;
                            long dt = nowTime - time;

                            // Reports are throttled to about one a second, and speed covers only
                            // the bytes since the last report: 3,000,000 bytes over 15,000,000
                            // ticks (1.5 s) gives 2,000,000 bytes per second.
                            if (dt >= TimeSpan.TicksPerSecond)
                            {
                                var progress = new DownloadProgressEventArgs
                                {
                                    Downloaded = downloaded,
                                    Speed = 1.0 * TimeSpan.TicksPerSecond * count / dt,
                                    Total = Math.Max(total, downloaded)
                                };

                                time = nowTime;
                                count = 0;
                                OnDownloadProgress?.Invoke(progress);
                            }
                        }

                        // A final report is always sent after the loop, so listeners see the last
                        // counts even for a download shorter than a second or one that was
                        // cancelled.
                        OnDownloadProgress?.Invoke(new DownloadProgressEventArgs
                        {
                            Downloaded = downloaded,
                            Speed = 1.0 * TimeSpan.TicksPerSecond * count / (DateTime.Now.Ticks - time),
                            Total = Math.Max(total, downloaded)
                        });
                    }

                    // A cancelled copy leaves an incomplete file, so that file is removed.
                    if (File.Exists(Path) && Cancelled)
                        File.Delete(Path);
                }
                catch (Exception ex)
                {
                    // A failure also removes the partial file, then rethrows to whoever awaits the
                    // task.
                    if (File.Exists(Path))
                        File.Delete(Path);
                    throw ex;
                }
            });
        }
    }
}
