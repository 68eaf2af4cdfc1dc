/*
 * Runs the launcher tree built by example/ against three kinds of store: an address where nothing
 * listens, an HttpListener that gives one fixed body to every request, and the Store from
 * stubs/Store serving a builds folder that the test fills. Each test clicks controls through
 * Scene.Click, which returns only after the main loop has run that click's handlers. The test then
 * checks the notice text, the buttons, the installed game and the version file in the user folder.
 * XDG_DATA_HOME and PATH belong to the whole process, so the constructor sets the first before any
 * tree starts, and Dispose restores the second and deletes the temporary home.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Xunit;

// The tree is built by the example's own code. Each test has its own user folder through
// XDG_DATA_HOME, and the tests of one class run one at a time.
public class LauncherTests : IDisposable
{
    const string Executable = "DayBeforeHeaven.x86_64";
    /// <summary>
    /// Holds everything a test writes, including the user folder and the builds, so the recursive
    /// delete in Dispose removes it all.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Captured before any test prepends a folder, so Dispose can put the original search path back
    /// for the next test.
    /// </summary>
    readonly string path = Environment.GetEnvironmentVariable("PATH");
    readonly string user;
    readonly string game;

    public LauncherTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        user = Path.Combine(home, "godot", "app_userdata", "Launcher");
        // The tests expect the launcher to install into this folder and to look for Executable in
        // it.
        game = Path.Combine(user, "game", "stable");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        Directory.Delete(home, true);
    }

    [Fact]
    public void StartWithNothingInstalledAndNoStore()
    {
        // ClosedStore gives a port that was free a moment ago, so every request fails to connect.
        // With nothing installed, the launch button and the bar stay hidden.
        SceneTree tree = Scene.Start(ClosedStore());
        Assert.False(Scene.Get<Button>(tree, "LaunchButton").Visible);
        Assert.False(Scene.Get<ProgressBar>(tree, "DownloadBar").Visible);
        Assert.Equal("Could not find new version online.", Notice(tree));

        using HttpListener server = Serve("{}", out string apiUrl);
        // A store that answers {} to everything is reachable but names no version, and the test
        // expects the same notice as for no store at all.
        Assert.Equal("Could not find new version online.", Notice(Scene.Start(apiUrl)));
    }

    [Fact]
    public void LaunchStartsTheInstalledGameAndQuits()
    {
        string ran = Path.Combine(home, "ran");
        // The script writes "started" to ran. The game runs as its own process, so WaitFor polls
        // for the file instead of reading it at once.
        InstallGame($"#!/bin/sh\necho started > {ran}\n");
        SceneTree tree = Scene.Start(ClosedStore());
        Assert.True(Scene.Get<Button>(tree, "LaunchButton").Visible);

        Scene.Click(tree, "LaunchButton");
        Assert.True(tree.QuitRequested);
        Assert.Equal("started", WaitFor(ran));

        // The version file from InstallGame is still there, so the hidden button shows that
        // launching depends on the executable being present.
        File.Delete(Path.Combine(game, Executable));
        Assert.False(Scene.Get<Button>(Scene.Start(ClosedStore()), "LaunchButton").Visible);
    }

    [Fact]
    public void LaunchWithConsoleRunsTheConsoleScriptInATerminal()
    {
        string ran = Path.Combine(home, "ran");
        // The fake terminal records its arguments. Its folder goes first in PATH so the launcher
        // finds it before any real one.
        string terminal = Write(Path.Combine(home, "bin", "x-terminal-emulator"), $"#!/bin/sh\necho \"$@\" > {ran}\n", true);
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(terminal) + ":" + path);
        InstallGame("#!/bin/sh\n");
        // Written without the execute bit, so the check at the end shows that the launcher set it.
        string console = Write(Path.Combine(game, "DayBeforeHeaven.sh"), "#!/bin/sh\n");
        SceneTree tree = Scene.Start(ClosedStore());

        // The first click turns the console CheckButton on, so the launch that follows takes the
        // console path.
        Scene.Click(tree, "LaunchWithConsole");
        Scene.Click(tree, "LaunchButton");
        Assert.True(tree.QuitRequested);
        Assert.Equal("-e " + console, WaitFor(ran));
        Assert.True(File.GetUnixFileMode(console).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void UpdateInstallsTheNewestBuildAndCheckFindsTheNext()
    {
        string builds = Path.Combine(home, "builds");
        // Only linux/3 exists and nothing is installed, so the first check at start finds an
        // update.
        AddBuild(builds, 3);
        using Store store = StartStore("YOUR_API_KEY", builds, out string apiUrl);
        SceneTree tree = Scene.Start(apiUrl);
        Assert.Equal("Update available.", Notice(tree));
        Assert.False(Scene.Get<Button>(tree, "UpdateButton").Disabled);

        Scene.Click(tree, "UpdateButton");
        Assert.True(File.GetUnixFileMode(Path.Combine(game, Executable)).HasFlag(UnixFileMode.UserExecute));
        // Version 3 is stored as the eight bytes of a long, as FileAccess.Store64 writes it.
        Assert.Equal(BitConverter.GetBytes(3L), File.ReadAllBytes(Path.Combine(user, "launcher_data-linux")));
        Assert.False(File.Exists(Path.Combine(user, "temp.zip")));
        Assert.True(Scene.Get<Button>(tree, "LaunchButton").Visible);
        Assert.False(Scene.Get<Button>(tree, "LaunchButton").Disabled);
        Assert.Equal("Up to date.", Notice(tree));
        Assert.True(Scene.Get<Button>(tree, "UpdateButton").Disabled);
        Assert.False(Scene.Get<Button>(tree, "CheckUpdateButton").Disabled);
        Assert.False(Scene.Get<ProgressBar>(tree, "DownloadBar").Visible);

        // The Store reads the folder on each request, so after build 4 is added the check compares
        // 4 with the installed 3 and offers the update again.
        AddBuild(builds, 4);
        Scene.Click(tree, "CheckUpdateButton");
        Assert.Equal("Update available.", Notice(tree));
        Assert.False(Scene.Get<Button>(tree, "UpdateButton").Disabled);
    }

    [Theory]
    [InlineData("ANOTHER_KEY", "linux/3")]
    [InlineData("YOUR_API_KEY", "linux")] // the download itself answers 404
    public void UpdateRefusedByTheStoreInstallsNothing(string apiKey, string folder)
    {
        string builds = Path.Combine(home, "builds");
        // With ANOTHER_KEY the launcher's key no longer matches, so the Store answers 403 to the
        // keyed routes. With only linux and no numbered folder, LatestBuild finds no build and the
        // zip route answers 404.
        Directory.CreateDirectory(Path.Combine(builds, folder));
        using Store store = StartStore(apiKey, builds, out string apiUrl);
        SceneTree tree = Scene.Start(apiUrl);

        Scene.Click(tree, "UpdateButton");
        Assert.Equal("Download failed.", Notice(tree));
        foreach (string name in new[] { "LaunchButton", "UpdateButton", "CheckUpdateButton" })
        {
            Assert.False(Scene.Get<Button>(tree, name).Disabled);
        }
        // A refused update leaves no game folder and no version file behind.
        Assert.False(Directory.Exists(game));
        Assert.False(File.Exists(Path.Combine(user, "launcher_data-linux")));
    }

    [Fact]
    public void UpdateWithACorruptArchiveInstallsNothing()
    {
        using HttpListener server = Serve("{\"latest\":\"3\",\"uploads\":[{\"channel_name\":\"linux\",\"build\":{\"upload_id\":1}}],\"url\":\"URL\"}", out string apiUrl);
        SceneTree tree = Scene.Start(apiUrl);

        Scene.Click(tree, "UpdateButton");
        Assert.Equal("Unpacking failed.", Notice(tree));
        Assert.False(Scene.Get<Button>(tree, "UpdateButton").Disabled);
        // Besides the failure notice, the test expects the downloaded temp.zip to be removed and
        // no version to be recorded.
        Assert.False(File.Exists(Path.Combine(user, "temp.zip")));
        Assert.False(File.Exists(Path.Combine(user, "launcher_data-linux")));
    }

    static string Notice(SceneTree tree)
    {
        return Scene.Get<Label>(tree, "NoticeText").Text;
    }

    /// <summary>
    /// Creates any missing parent folders, and when executable is set it adds only the owner's
    /// execute bit to the file's current mode.
    /// </summary>
    static string Write(string file, string text, bool executable = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        if (executable)
        {
            File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
        }
        return file;
    }

    void InstallGame(string script)
    {
        Write(Path.Combine(game, Executable), script, true);
        // Records version 1, which is below the 3 that the store tests add, so any such store
        // offers an update.
        File.WriteAllBytes(Path.Combine(user, "launcher_data-linux"), BitConverter.GetBytes(1L));
    }

    static void AddBuild(string builds, int version)
    {
        Write(Path.Combine(builds, "linux", version.ToString(), Executable), "#!/bin/sh\n", true);
    }

    static string WaitFor(string file)
    {
        // Polls up to 100 times, 100 ms apart, for about ten seconds in all. It also waits while
        // the file is empty, since the script may have created it but not yet written to it. If
        // the file never appears, the ReadAllText below throws and fails the test.
        for (int i = 0; i < 100 && (!File.Exists(file) || File.ReadAllText(file) == ""); i++)
        {
            Thread.Sleep(100);
        }
        return File.ReadAllText(file).Trim();
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port. It is released at once, so nothing
        // holds it until the caller binds it again.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string ClosedStore()
    {
        return $"http://127.0.0.1:{FreePort()}/api/1";
    }

    // Answers every request with the body, where URL stands for the server's own address.
    static HttpListener Serve(string body, out string apiUrl)
    {
        var listener = new HttpListener();
        apiUrl = $"http://127.0.0.1:{FreePort()}/api/1";
        listener.Prefixes.Add(apiUrl.Replace("api/1", ""));
        listener.Start();
        byte[] bytes = Encoding.UTF8.GetBytes(body.Replace("URL", apiUrl));
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerResponse response = (await listener.GetContextAsync()).Response;
                // No status is set, so each answer goes out with HttpListener's default of 200.
                response.OutputStream.Write(bytes);
                response.Close();
            }
        });
        return listener;
    }

    static Store StartStore(string apiKey, string builds, out string apiUrl)
    {
        int port = FreePort();
        var store = new Store(port, apiKey, builds);
        store.Start();
        // Matches the Store's prefix plus api/1, so a keyed route looks like
        // api/1/KEY/game/ID/uploads and splits into the six parts that the Store's Answer checks.
        apiUrl = $"http://127.0.0.1:{port}/api/1";
        return store;
    }
}
