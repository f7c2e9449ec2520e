using System.Diagnostics;
using System.Net.Sockets;
using Manager = LandaLia.FtpProfileStore;

namespace LandaLia.Tests;

/// <summary>
/// Starts Debian's pyftpdlib on 127.0.0.1, on the default FTP port because a profile has no port
/// field. It allows anonymous logins, so no password is stored (DPAPI is Windows-only).
/// </summary>
public sealed class LoopbackFtpServer : IDisposable
{
    public readonly string Root = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "ftp")).FullName;
    private readonly Process _server;

    public LoopbackFtpServer()
    {
        File.WriteAllText(Path.Combine(Root, "hello.txt"), "hello");
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p 21 -d \"{Root}\"")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        })!;
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", 21);
                return;
            }
            catch (SocketException) when (tries < 50 && !_server.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
    }
}

public class FtpProfileTests : IClassFixture<LoopbackFtpServer>
{
    private readonly LoopbackFtpServer _server;

    public FtpProfileTests(LoopbackFtpServer server) => _server = server;

    [Fact]
    public async Task ProfilesAreSavedRenamedConnectedAndDeleted()
    {
        Manager.SaveProfile(" Local ", "127.0.0.1", "anonymous", "", null);
        var saved = Assert.Single(Manager.GetProfiles(), p => p.Name == "Local");
        Assert.Equal(("127.0.0.1", "anonymous"), (saved.Host, saved.User));

        // A save under the name it was loaded with renames the profile instead of adding one.
        Manager.SaveProfile("Loopback", "127.0.0.1", "anonymous", "", "local");
        Assert.Equal(new[] { "Loopback" }, Manager.GetProfiles().Select(p => p.Name));

        using (var client = await Manager.ConnectProfileAsync("LOOPBACK"))
        {
            Assert.NotNull(client);
            Assert.Contains(await client.GetListing("/"), entry => entry.Name == "hello.txt");
        }

        Assert.Null(await Manager.ConnectProfileAsync("Local"));
        Manager.DeleteProfile("loopback");
        Assert.Empty(Manager.GetProfiles());
    }
}
