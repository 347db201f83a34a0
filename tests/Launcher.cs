using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AionClientManager.Tests;

/// <summary>Starts the built program under mono as a launcher does, one command a process, and reads its JSON lines.</summary>
public sealed class Launcher : IDisposable
{
    internal static string Metadata(string key) => typeof(Launcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    public static readonly string Folder = Path.GetFullPath(Metadata("ProgramFolder"));
    public static readonly string HostsFile = Path.Combine(Folder, @"C:\Windows\System32\drivers\etc\hosts");
    public static readonly string GameFiles = Path.Combine(Folder, ".game-files");
    public static readonly string Parts = Path.Combine(Folder, ".tmp", "client");

    readonly Process process;
    public readonly BlockingCollection<string> Lines = new();

    public Launcher(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Folder, "AionClientManager.exe"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data == null) Lines.CompleteAdding(); else Lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public static List<string> Run(params string[] args)
    {
        using var launcher = new Launcher(args);
        return launcher.Lines.GetConsumingEnumerable().ToList();
    }

    public void Send(char key) { process.StandardInput.Write(key); process.StandardInput.Flush(); }
    /// <summary>Mono's thread pool now and then holds the process for up to a minute after its last line.</summary>
    public bool Exited() => process.WaitForExit(70000);
    public void Dispose() { if (!process.WaitForExit(30000)) process.Kill(); process.Dispose(); }

    public static double Percent(string line) => double.Parse(Regex.Match(line, "\"Percent\":([^,}]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>Removes the program's state, so that every test begins with none.</summary>
    public static void Reset()
    {
        foreach (var dir in new[] { GameFiles, Path.Combine(Folder, ".tmp") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        File.Delete(HostsFile);
    }
}

/// <summary>The storage stand-in of stubs/ serving a temporary folder at the shipped ClientFilesUrl.</summary>
public sealed class Storage : IDisposable
{
    public static readonly Uri PartList = new(XDocument.Load(Path.Combine(Launcher.Folder, "AionClientManager.exe.config"))
        .Descendants("add").First(e => (string)e.Attribute("key") == "ClientFilesUrl").Attribute("value").Value);
    public static readonly string Url = PartList.GetLeftPart(UriPartial.Authority);

    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    public string ClientDir => Path.GetDirectoryName(Path.Combine(Root, PartList.AbsolutePath.TrimStart('/')));
    Process server;

    public void Start(int bytesPerSecond = 0)
    {
        server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Launcher.Metadata("StorageStub"), Root, PartList.Port.ToString(), bytesPerSecond.ToString() }, RedirectStandardError = true });
        server.BeginErrorReadLine();
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(100))
            try { using var probe = new TcpClient(PartList.Host, PartList.Port); return; }
            catch (SocketException) when (wait.ElapsedMilliseconds < 10000) { }
    }

    /// <summary>Writes the part list of the parts in the client folder, each Control the part's SHA-256.</summary>
    public void ListParts()
    {
        Directory.CreateDirectory(ClientDir);
        var names = Directory.GetFiles(ClientDir).Select(Path.GetFileName).Where(n => n != Path.GetFileName(PartList.AbsolutePath)).Order().ToArray();
        var entries = names.Select(n => $"{{\"Name\":\"{n}\",\"Control\":\"{Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(ClientDir, n))))}\",\"Link\":\"{new Uri(PartList, n)}\"}}");
        File.WriteAllText(Path.Combine(ClientDir, Path.GetFileName(PartList.AbsolutePath)), "[" + string.Join(",", entries) + "]");
    }

    /// <summary>Zips a small client into a split archive (client.z01, client.z02, client.zip) with no folder entries,
    /// a file at the root first, and lists its parts. Returns the client's folder.</summary>
    public string AddSplitClient()
    {
        string input = Path.Combine(Root, "input");
        Directory.CreateDirectory(Path.Combine(input, "bin32"));
        Directory.CreateDirectory(Path.Combine(input, "data"));
        File.WriteAllText(Path.Combine(input, "readme.txt"), "client");
        File.WriteAllBytes(Path.Combine(input, "bin32", "AION.bin"), RandomNumberGenerator.GetBytes(150000));
        File.WriteAllBytes(Path.Combine(input, "data", "pak.bin"), RandomNumberGenerator.GetBytes(120000));
        Directory.CreateDirectory(ClientDir);
        using (var zip = Process.Start(new ProcessStartInfo("zip") { ArgumentList = { "-q", "-r", "-D", "-s", "100k", Path.Combine(ClientDir, "client.zip"), "readme.txt", "bin32", "data" }, WorkingDirectory = input }))
            zip.WaitForExit();
        ListParts();
        return input;
    }

    public void Dispose()
    {
        server?.Kill();
        server?.WaitForExit();
        Directory.Delete(Root, true);
    }
}
