/*
 * Tests argument handling and the commands that only touch local files. Each command runs as its
 * own program process through Launcher, and the tests check its JSON lines and the files it
 * leaves. The constructor clears program state first, so each test starts with no game files, no
 * .tmp folder and no hosts file.
 */
using System.Text.Json;

namespace AionClientManager.Tests;

public class CommandTests
{
    public CommandTests() => Launcher.Reset();

    [Fact]
    public void Wrong_arguments_print_usage_and_unknown_commands_are_named()
    {
        // Each argument set has a count its command doesn't accept, and only the error's prefix is
        // checked.
        foreach (var args in new[] { new string[0], new[] { "/link", "1.2.3.4" }, new[] { "/update" }, new[] { "/delete", "extra" } })
            Assert.StartsWith("Invalid usage.", JsonDocument.Parse(Launcher.Run(args)[0]).RootElement.GetProperty("Error").GetString());

        Assert.Equal(new[] { "{\"Error\":\"Unknown command: '/nothing'\"}" }, Launcher.Run("/nothing"));
    }

    [Fact]
    public void Link_replaces_the_line_of_the_domain_or_appends_one()
    {
        File.WriteAllLines(Launcher.HostsFile, new[] { "127.0.0.1\tlocalhost", "9.9.9.9 notgame.example", "10.0.0.1\tgame.example # old" });

        Assert.Empty(Launcher.Run("/link", "1.2.3.4", "game.example"));
        Assert.Empty(Launcher.Run("/link", "5.6.7.8", "login.example"));

        // The tab-separated game.example line is replaced in place with its comment dropped,
        // notgame.example, which only ends with that name, is kept, and login.example is appended.
        Assert.Equal(new[] { "127.0.0.1\tlocalhost", "9.9.9.9 notgame.example", "1.2.3.4\tgame.example", "5.6.7.8\tlogin.example" }, File.ReadAllLines(Launcher.HostsFile));
    }

    [Fact]
    public void Delete_removes_game_files_and_clean_empties_tmp()
    {
        Directory.CreateDirectory(Path.Combine(Launcher.GameFiles, "bin32"));
        Directory.CreateDirectory(Launcher.Parts);
        File.WriteAllText(Path.Combine(Launcher.Parts, "client.zip"), "part");
        File.WriteAllText(Path.Combine(Launcher.Folder, ".tmp", "file"), "temporary");

        Assert.Empty(Launcher.Run("/delete"));
        Assert.False(Directory.Exists(Launcher.GameFiles));

        Assert.Empty(Launcher.Run("/clean"));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Launcher.Folder, ".tmp")));
    }
}
