/*
 * Runs the updater end to end. Each test fills a served folder and a program folder, starts
 * UpdateServer on a free loopback port, then runs Program.Main in-process or as a child process
 * and checks the program folder. The cases cover selective downloading, credentials, waiting for
 * processes started from the program folder, and a hash mismatch.
 */
namespace ALBELOR.Updater.Tests;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Xunit;

//one class, so that no two runs share Client's static HttpClient at once
public class UpdaterTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty temporary
    /// folders.
    /// </summary>
    readonly string served = Directory.CreateTempSubdirectory().FullName;
    readonly string program = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Parent directories are created first, so nested paths such as "sub dir/missing.txt" can be
    /// written.
    /// </summary>
    static void Write(string folder, string path, string text)
    {
        var filePath = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, text);
    }

    string Read(string path) => File.ReadAllText(Path.Combine(program, path));

    string Serve(string? user = null, string? pwd = null)
    {
        // Port 0 lets the operating system choose a free port; the socket is then stopped so
        // HttpListener can bind that port.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
        socket.Stop();
        UpdateServer.Serve(url, served, user, pwd);
        return url;
    }

    [Fact]
    public void UpdatesChangedAndMissingFilesOnly()
    {
        Write(served, "changed.txt", "new");
        // The space in the folder name checks that the server URL-decodes request paths.
        Write(served, "sub dir/missing.txt", "added");
        Write(served, "current.txt", "same");
        Write(program, "changed.txt", "old");
        Write(program, "current.txt", "same");
        Write(program, "unlisted.txt", "mine");
        // A fixed old timestamp proves current.txt is left unwritten when its hash already
        // matches.
        var written = new DateTime(2020, 1, 1);
        File.SetLastWriteTime(Path.Combine(program, "current.txt"), written);

        Program.Main([Serve(), program]);

        Assert.Equal("new", Read("changed.txt"));
        Assert.Equal("added", Read("sub dir/missing.txt"));
        Assert.Equal(written, File.GetLastWriteTime(Path.Combine(program, "current.txt")));
        Assert.Equal("mine", Read("unlisted.txt"));
    }

    [Theory]
    [InlineData("u:p@", null, null)]
    [InlineData("", "u", "p")]
    [InlineData("", "u", "wrong")]
    public void LogsInWithCredentialsFromUrlOrArguments(string userInfo, string? user, string? pwd)
    {
        Write(served, "file.txt", "data");
        var url = Serve("u", "p").Replace("//", "//" + userInfo);
        string[] args = user == null ? [url, program] : [url, program, user, pwd!];

        if (pwd == "wrong")
        {
            // With a wrong password, the server's 401 surfaces as an HttpRequestException and
            // nothing is written to the program folder.
            Assert.Contains("401", Assert.Throws<HttpRequestException>(() => Program.Main(args)).Message);
            Assert.Empty(Directory.GetFiles(program));
        }
        else
        {
            Program.Main(args);
            Assert.Equal("data", Read("file.txt"));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WaitsForProcessRunningFromProgramFolder(bool servedFileChangesMeanwhile)
    {
        var name = Guid.NewGuid() + ".txt";
        Write(served, name, "new");
        Write(program, name, "old");
        // The copied sleep runs from the program folder for 3 seconds; it is the process that
        // --wait must wait for.
        File.Copy("/bin/sleep", Path.Combine(program, "sleep"));
        using var running = Process.Start(Path.Combine(program, "sleep"), "3");
        var url = Serve();

        var update = Task.Run(() => Program.Main([url, "--wait", program]));

        if (servedFileChangesMeanwhile)
        {
            // The served file changes 1.5 seconds in, while the updater still waits. The test then
            // expects an md5 hash error, the old file kept, and the newer content left in the temp
            // folder.
            await Task.Delay(1500);
            Write(served, name, "newer");
            Assert.Contains("md5 hash error", (await Assert.ThrowsAsync<Exception>(() => update)).Message);
            Assert.Equal("old", Read(name));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(Path.GetTempPath(), name)));
        }
        else
        {
            await update;
            // The update only completes after the sleep process has exited.
            Assert.True(running.HasExited);
            Assert.Equal("new", Read(name));
        }
    }

    [Fact]
    public void WaitSkipsTheUpdatersOwnProcessInProgramFolder()
    {
        Write(served, "file.txt", "data");
        // Copying the test build output puts the Updater executable itself in the program folder.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        using var updater = Process.Start(Path.Combine(program, "Updater"), [Serve(), program, "--wait"]);

        // The updater must not wait for its own process; the 20-second limit turns a hang into a
        // failure.
        var exited = updater.WaitForExit(20000);
        updater.Kill();
        Assert.True(exited);
        Assert.Equal("data", Read("file.txt"));
    }
}
