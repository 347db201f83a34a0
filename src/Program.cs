/*
 * Command-line entry point that maps one switch to a ClientManager operation, a hosts-file edit or
 * a folder cleanup. Progress is written to standard output as one JSON object per line. While an
 * operation runs, a background reader on standard input turns the characters C, P and R into
 * cancel, pause and resume calls. Any failure, including invalid usage, is printed as a single
 * JSON line with an Error field instead of propagating.
 */
using AionClientManager.Managing;
using AionClientManager.Services;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using static AionCore.Serialization.Json;
using static AionClientManager.Services.Temporary;
using System.Linq;
using AionCore.Resources;

namespace AionClientManager
{
    class Program
    {
        /// <summary>
        /// Runs before Main. When the runtime can't find the DotNetZip assembly, it is loaded from
        /// an embedded resource. The working directory is moved to the executable's folder, so
        /// every relative path (.game-files, .tmp, the free-space drive) resolves there wherever
        /// the program was started.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {

                if (e.Name == "DotNetZip, Version=1.16.0.0, Culture=neutral, PublicKeyToken=6583c7c814667745")
                    return ManifestResourceManager.Load("Resources/DotNetZip.dll");

                else return null;
            };
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        }

        /// <summary>
        /// Starts an endless stdin reader and returns at once. It is never awaited, so it stops
        /// only when the process exits. Characters other than C, P and R, including line breaks,
        /// are ignored, and a missing callback does nothing.
        /// </summary>
        static void RunMessageLoop(Func<Task> onCancel = null, Func<Task> onPause = null, Func<Task> onResume = null)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    switch (Console.In.Read())
                    {
                        case 'C':
                            await (onCancel?.Invoke() ?? Task.CompletedTask);
                            break;
                        case 'P':
                            await (onPause?.Invoke() ?? Task.CompletedTask);
                            break;
                        case 'R':
                            await (onResume?.Invoke() ?? Task.CompletedTask);
                            break;
                    }
                }
            });
        }

        static async Task Download()
        {
            // Disposing the manager after the await releases the default storage provider and the
            // downloader.
            using (var manager = new ClientManager())
            {
                manager.DownloadProgress += (progress) => Console.WriteLine(progress.ToJson());
                RunMessageLoop(manager.CancelDownload, manager.PauseDownload, manager.ResumeDownload);
                await manager.DownloadClient();
            }
        }

        static async Task VerifyIntegrity()
        {
            using (var manager = new ClientManager())
            {
                manager.VerifyIntegrityProgress += (progress) => Console.WriteLine(progress.ToJson());
                RunMessageLoop(manager.CancelIntegrityVerification);
                await manager.VerifyIntegrity();
            }
        }

        static async Task Unpack()
        {
            using (var manager = new ClientManager())
            {
                manager.UnpackProgress += (progress) => Console.WriteLine(progress.ToJson());
                RunMessageLoop(manager.CancelClientUnpacking);
                await manager.UnpackClient();
            }
        }

        /// <summary>
        /// Replaces every hosts line whose last token, after any '#' comment is dropped, equals the
        /// domain. For example, 'ADDR name # note' trims to 'ADDR name', and its last token is
        /// 'name'. A matching line becomes 'ip&lt;TAB&gt;domain'. The match is exact and
        /// case-sensitive, duplicates are all replaced, and if no line matches the entry is
        /// appended.
        /// </summary>
        static void Link(string serverIp, string serviceDomain)
        {
            string entry = $"{serverIp}\t{serviceDomain}";
            string[] hosts = File.ReadAllLines(@"C:\Windows\System32\drivers\etc\hosts");

            bool found = false;
            for (uint i = 0; i < hosts.Length; i++)
                if (hosts[i].Split('#')[0].Trim().Split(' ', '\t').Last() == serviceDomain)
                {
                    hosts[i] = entry;
                    found = true;
                }

            if (found) File.WriteAllLines(@"C:\Windows\System32\drivers\etc\hosts", hosts);
            else File.WriteAllLines(@"C:\Windows\System32\drivers\etc\hosts", hosts.Concat(new[] { entry }));
        }

        static async Task Update(string url)
        {
            using (var manager = new ClientManager())
            {
                manager.UpdateProgress += (progress) => Console.WriteLine(progress.ToJson());
                // Update offers no cancel, pause or resume, but the reader is still started.
                RunMessageLoop();
                await manager.UpdateClient(url);
            }
        }

        static void Main(string[] args)
        {
            // The usage text is indented with tabs in the source. Trim removes the outer
            // whitespace, and the Replace calls strip the leading tab runs, keeping the inner tabs
            // that align the descriptions.
            string help = ("\r\n" +
                "\t\t\t\t\tInvalid usage. Usage: 'AionClientManager /command [options]'\r\n" +
                "\t\t\t\t\tAvailable commands:\r\n" +
                "\t\t\t\t\t\t/download\t\t\t\t\t- Downloads the client archive parts to a temporary folder. Skips downloading of already existing parts.\r\n" +
                "\t\t\t\t\t\t/verify\t\t\t\t\t\t- Verifies downloaded client archive parts. Removes corrupted ones.\r\n" +
                "\t\t\t\t\t\t/unpack\t\t\t\t\t\t- Unpacks the client from client archive parts.\r\n" +
                "\t\t\t\t\t\t/link <server_ip_address> <service_domain>\t- Links the provided IP to the provided domain in Hosts file.\r\n" +
                "\t\t\t\t\t\t/update <client_domain>\t\t\t\t- Updates the client using the provided domain, if an update exists.\r\n" +
                "\t\t\t\t\t\t/delete\t\t\t\t\t\t- Deletes (unpacked) game files.\r\n" +
                "\t\t\t\t\t\t/clean\t\t\t\t\t\t- Cleans temporary files (including downloaded client archive parts).\r\n" +
                "\t\t\t\t")
                .Trim().Replace("\t\t\t\t\tInvalid usage.", "Invalid usage.")
                .Replace("\t\t\t\t\tAvailable commands:", "Available commands:")
                .Replace("\t\t\t\t\t/", "/");

            try
            {
                // Operand rules: /link takes exactly two operands, /update exactly one, and every
                // other command none. Breaking a rule raises the usage text as the error.
                if (args.Length == 0
                    || args[0] == "/link" && args.Length != 3
                    || args[0] == "/update" && args.Length != 2
                    || (args.Length != 1 && args[0] != "/link" && args[0] != "/update"))
                    throw new Exception(help);

                switch (args[0])
                {
                    case "/download":
                        // Wait blocks Main on the async work and wraps failures in
                        // AggregateException, which the catch unwraps.
                        Download().Wait();
                        break;

                    case "/verify":
                        VerifyIntegrity().Wait();
                        break;

                    case "/unpack":
                        Unpack().Wait();
                        break;

                    case "/link":
                        Link(args[1], args[2]);
                        break;

                    case "/update":
                        Update(args[1]).Wait();
                        break;

                    case "/delete":
                        if (Directory.Exists(".game-files"))
                            Directory.Delete(".game-files", true);
                        break;

                    case "/clean":
                        Clean();
                        break;

                    default:
                        throw new Exception($"Unknown command: '{args[0]}'");
                }
            }
            catch (Exception ex)
            {
                // Only the first inner exception is reported.
                if (ex is AggregateException ae)
                    ex = ae.InnerExceptions[0];

                // Backslashes are doubled first, so the escapes added afterwards aren't doubled
                // again. Quotes become the entity &quot; instead of an escaped quote, and CR, LF
                // and tab become JSON escapes, so the message fits on one line.
                Console.WriteLine("{\"Error\":\"" + ex.Message.Replace("\\", "\\\\").Replace("\"", "&quot;").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"}");
            }
        }
    }
}
