namespace ALBELOR.Updater.Tests;

using System.Net;
using System.Net.Sockets;

using Xunit;

//one class, so that no two runs share Client's static HttpClient at once
public class UpdaterTests
{
    readonly string served = Directory.CreateTempSubdirectory().FullName;
    readonly string program = Directory.CreateTempSubdirectory().FullName;

    static void Write(string folder, string path, string text)
    {
        var filePath = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, text);
    }

    string Read(string path) => File.ReadAllText(Path.Combine(program, path));

    string Serve()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
        socket.Stop();
        UpdateServer.Serve(url, served);
        return url;
    }

    [Fact]
    public void UpdatesChangedAndMissingFilesOnly()
    {
        Write(served, "changed.txt", "new");
        Write(served, "sub dir/missing.txt", "added");
        Write(served, "current.txt", "same");
        Write(program, "changed.txt", "old");
        Write(program, "current.txt", "same");
        Write(program, "unlisted.txt", "mine");
        var written = new DateTime(2020, 1, 1);
        File.SetLastWriteTime(Path.Combine(program, "current.txt"), written);

        Program.Main([Serve(), program]);

        Assert.Equal("new", Read("changed.txt"));
        Assert.Equal("added", Read("sub dir/missing.txt"));
        Assert.Equal(written, File.GetLastWriteTime(Path.Combine(program, "current.txt")));
        Assert.Equal("mine", Read("unlisted.txt"));
    }
}
