/*
 * Tests the download, verify, unpack and update commands against a local HTTP server that the
 * Storage fixture runs over a temporary folder. The program is started once per command. The
 * constructor clears program state, and Dispose kills the server and deletes its folder. Parts
 * count as already downloaded when they are copied from the served folder into the program's part
 * folder. The tests read Percent values and errors from the JSON lines, or steer a running command
 * by sending the keys P, R and C on its standard input.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace AionClientManager.Tests;

public class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root; the
    /// server starts only when a test calls Start.
    /// </summary>
    readonly Storage storage = new();

    public StorageTests() => Launcher.Reset();
    public void Dispose() => storage.Dispose();

    /// <summary>
    /// File.Copy throws if the part already exists in the program's part folder.
    /// </summary>
    void CopyParts(params string[] names)
    {
        Directory.CreateDirectory(Launcher.Parts);
        foreach (var name in names)
            File.Copy(Path.Combine(storage.ClientDir, name), Path.Combine(Launcher.Parts, name));
    }

    [Fact]
    public void Download_fetches_the_missing_parts_and_keeps_those_already_there()
    {
        storage.AddSplitClient();
        storage.Start();
        Directory.CreateDirectory(Launcher.Parts);
        // The split client has three parts, and client.z01 is given different local content that
        // the download must leave alone.
        File.WriteAllText(Path.Combine(Launcher.Parts, "client.z01"), "already here");

        var lines = Launcher.Run("/download");

        // The last line is the final progress report, which must reach 100.
        Assert.Equal(100, Launcher.Percent(lines[^1]));
        Assert.Equal("already here", File.ReadAllText(Path.Combine(Launcher.Parts, "client.z01")));
        foreach (var name in new[] { "client.z02", "client.zip" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(storage.ClientDir, name)), File.ReadAllBytes(Path.Combine(Launcher.Parts, name)));
        // With every part present, a second download prints nothing.
        Assert.Empty(Launcher.Run("/download"));

        // A part sent chunked, with no Content-Length.
        File.Delete(Path.Combine(Launcher.Parts, "client.zip"));
        string list = Path.Combine(storage.ClientDir, Path.GetFileName(Storage.PartList.AbsolutePath));
        // The part list's links are pointed at a listener on port 8643, so client.zip, the only
        // part now missing, is fetched from it.
        File.WriteAllText(list, File.ReadAllText(list).Replace(Storage.Url, "http://127.0.0.1:8643"));
        using var chunked = new HttpListener { Prefixes = { "http://127.0.0.1:8643/" } };
        chunked.Start();
        // The listener answers a single request with chunked encoding, so the download must finish
        // without knowing the length in advance.
        _ = Task.Run(() => { var context = chunked.GetContext(); context.Response.SendChunked = true; context.Response.OutputStream.Write(File.ReadAllBytes(Path.Combine(storage.ClientDir, "client.zip"))); context.Response.Close(); });
        Assert.Equal(100, Launcher.Percent(Launcher.Run("/download")[^1]));
        Assert.Equal(File.ReadAllBytes(Path.Combine(storage.ClientDir, "client.zip")), File.ReadAllBytes(Path.Combine(Launcher.Parts, "client.zip")));
    }

    [Fact]
    public void Download_pauses_resumes_and_cancels_leaving_no_partial_part()
    {
        Directory.CreateDirectory(storage.ClientDir);
        // A 4,000,000-byte part served at 250,000 bytes per second takes about 16 seconds, which
        // leaves time to pause, resume and cancel mid-download.
        File.WriteAllBytes(Path.Combine(storage.ClientDir, "client.zip"), new byte[4000000]);
        storage.ListParts();
        storage.Start(bytesPerSecond: 250000);

        using var download = new Launcher("/download");
        // The first progress line, awaited for up to 15 seconds, shows that the download has
        // started.
        Assert.True(download.Lines.TryTake(out _, 15000));
        download.Send('P');
        Thread.Sleep(1500); // a read under way when P comes may still report once
        // Lines queued before the pause took effect are drained, and then no new line may arrive
        // for 2.5 seconds.
        while (download.Lines.TryTake(out _)) { }
        Assert.False(download.Lines.TryTake(out _, 2500));

        download.Send('R');
        Assert.True(download.Lines.TryTake(out var resumed, 5000));
        // Progress resumes below 100, so the part is still partial when C is sent.
        Assert.True(Launcher.Percent(resumed) < 100);

        download.Send('C');
        Assert.True(download.Exited());
        // After cancelling, the partial client.zip must be gone rather than kept for a later
        // download.
        Assert.False(File.Exists(Path.Combine(Launcher.Parts, "client.zip")));
    }

    [Fact]
    public void Verify_deletes_only_the_parts_whose_hash_differs()
    {
        storage.AddSplitClient();
        storage.Start();
        CopyParts("client.z02", "client.zip");
        // OpenWrite does not truncate, so only the first byte of client.z02 is overwritten, which
        // changes its hash; client.z01 is absent and client.zip matches.
        using (var part = File.OpenWrite(Path.Combine(Launcher.Parts, "client.z02")))
            part.WriteByte(0xFF);

        var lines = Launcher.Run("/verify");

        // Three lines are expected: the first reports Speed INF, and the last reaches 100. Only
        // the altered part is deleted, and the missing z01 is not fetched.
        Assert.Equal(3, lines.Count);
        Assert.Contains("\"Speed\":INF", lines[0]);
        Assert.Equal(100, Launcher.Percent(lines[2]));
        Assert.Equal(new[] { "client.zip" }, Directory.GetFiles(Launcher.Parts).Select(Path.GetFileName));
    }

    [Fact]
    public void Unpack_needs_every_part_and_extracts_the_split_archive_once()
    {
        string input = storage.AddSplitClient();
        storage.Start();
        CopyParts("client.z01", "client.zip");

        // With client.z02 absent, unpack refuses to start.
        Assert.Equal(new[] { "{\"Error\":\"Client is not downloaded.\"}" }, Launcher.Run("/unpack"));

        CopyParts("client.z02");
        Assert.Equal(100, Launcher.Percent(Launcher.Run("/unpack")[^1]));
        // Each input file must match its extracted copy under the game files folder byte for byte.
        foreach (var file in new[] { "readme.txt", "bin32/AION.bin", "data/pak.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(input, file)), File.ReadAllBytes(Path.Combine(Launcher.GameFiles, file)));

        // A second unpack is refused once the game files exist.
        Assert.Equal(new[] { "{\"Error\":\"Client is already unpacked.\"}" }, Launcher.Run("/unpack"));
    }

    [Fact]
    public void Unpack_cancelled_reports_no_completion_and_leaves_no_game_files()
    {
        Directory.CreateDirectory(storage.ClientDir);
        // Ten zero-filled entries of 20,000,000 bytes each, 200,000,000 in total, keep extraction
        // running long enough to cancel it after the first progress line.
        using (var zip = ZipFile.Open(Path.Combine(storage.ClientDir, "client.zip"), ZipArchiveMode.Create))
            for (int i = 0; i < 10; i++)
                using (var entry = zip.CreateEntry($"data/{i}.bin").Open())
                    entry.Write(new byte[20000000]);
        storage.ListParts();
        storage.Start();
        CopyParts("client.zip");

        using var unpack = new Launcher("/unpack");
        Assert.True(unpack.Lines.TryTake(out _, 15000));
        unpack.Send('C');
        Assert.True(unpack.Exited());
        // The lines left after exit are read to the end, and none may report 100.
        Assert.DoesNotContain(unpack.Lines.GetConsumingEnumerable(), line => Launcher.Percent(line) == 100);
        Assert.False(Directory.Exists(Launcher.GameFiles));
    }

    [Fact]
    public void Unpack_refuses_an_entry_that_points_outside_game_files()
    {
        Directory.CreateDirectory(storage.ClientDir);
        using (var zip = ZipFile.Open(Path.Combine(storage.ClientDir, "client.zip"), ZipArchiveMode.Create))
            using (var entry = new StreamWriter(zip.CreateEntry("../escaped.txt").Open()))
                entry.Write("outside");
        storage.ListParts();
        storage.Start();
        CopyParts("client.zip");

        Assert.Contains("{\"Error\":\"Archive entry '../escaped.txt' points outside", Launcher.Run("/unpack")[^1]);
        Assert.False(File.Exists(Path.Combine(Launcher.Folder, "escaped.txt")));
    }

    [Fact]
    public void Update_needs_the_client_and_replaces_its_files_when_a_newer_version_is_served_slowly()
    {
        // Update files are served from updates under the root: latest.ver names the newest
        // version, and a folder with that name holds game-files.zip.
        string updates = Path.Combine(storage.Root, "updates");
        Directory.CreateDirectory(Path.Combine(updates, "1.0.1"));
        File.WriteAllText(Path.Combine(updates, "latest.ver"), "1.0.0\n");
        using (var zip = ZipFile.Open(Path.Combine(updates, "1.0.1", "game-files.zip"), ZipArchiveMode.Create))
        {
            using (var entry = new StreamWriter(zip.CreateEntry("data/pak.bin").Open()))
                entry.Write("updated");
            // Served at 1000 B/s, the update archive takes longer than the update's 20 s HTTP timeout.
            using (var entry = zip.CreateEntry("data/big.bin").Open())
                entry.Write(RandomNumberGenerator.GetBytes(22000));
        }
        // The client folder holds no parts here, so the part list written is empty; this test
        // serves only the update files.
        storage.ListParts();
        storage.Start(bytesPerSecond: 1000);

        // With no game files at all, update is refused.
        Assert.Equal(new[] { "{\"Error\":\"Can't update the client if it hasn't been installed properly.\"}" }, Launcher.Run("/update", Storage.Url));

        Directory.CreateDirectory(Path.Combine(Launcher.GameFiles, "bin32"));
        File.WriteAllText(Path.Combine(Launcher.GameFiles, "bin32", "AION.bin"), "client");
        // With 1.0.0 served, progress goes only 0, 3, 100, and no client.ver is written.
        Assert.Equal(new double[] { 0, 3, 100 }, Launcher.Run("/update", Storage.Url).Select(Launcher.Percent));
        Assert.False(File.Exists(Path.Combine(Launcher.GameFiles, "client.ver")));

        File.WriteAllText(Path.Combine(updates, "latest.ver"), "1.0.1\n");
        // With 1.0.1 served, the steps 10, 20 and 60 appear, pak.bin is replaced, and client.ver
        // records the version without the trailing newline.
        Assert.Equal(new double[] { 0, 3, 10, 20, 60, 100 }, Launcher.Run("/update", Storage.Url).Select(Launcher.Percent));
        Assert.Equal("updated", File.ReadAllText(Path.Combine(Launcher.GameFiles, "data", "pak.bin")));
        Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(Launcher.GameFiles, "client.ver")));
    }
}
