/*
 * Runs the real client end to end against the GameServer program. The shared Desk fixture finds
 * the repository root, starts a virtual X display, starts the server on a free port and waits for
 * /world to answer. Each test launches the client with --server plus its own flags, acts through
 * xdotool clicks and typing, and waits for the client to exit after its first drawn frame. It then
 * checks the screenshot's PNG header and, where a session was saved, the company the server now
 * holds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

/// <summary>
/// The client as the program joins it: the server stand-in on a free loopback port, the client in
/// a real window under Xvfb, driven with xdotool where a person would click and type.
/// </summary>
public sealed class ClientEndToEndTests : IClassFixture<ClientEndToEndTests.Desk>
{
    public sealed class Desk : IDisposable
    {
        public readonly string Root, Build, Server;
        public readonly HttpClient Http;
        readonly Process xvfb, server;

        public Desk()
        {
            // The loop below walks up from the test binaries to the folder holding
            // TowerDefense.slnx; at the file-system root GetDirectoryName gives null, so a missing
            // solution file ends in an exception rather than an endless loop.
            Root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "TowerDefense.slnx"))) Root = Path.GetDirectoryName(Root)!;
            // Build is the test output path relative to tests, for example bin/Debug/<framework>/
            // when tests run from tests/bin/Debug/<framework>/; the server and client dlls are
            // then looked up under that same relative path in their own project folders.
            Build = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
            // Port 0 makes the system choose a free loopback port; the listener is stopped before
            // the server starts so that the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            // Display :91 at 1400x900 holds the client's 1360 x 860 frame; the same display number
            // is given to the client and to xdotool.
            xvfb = Process.Start("Xvfb", ":91 -screen 0 1400x900x24")!;
            server = Process.Start("dotnet", $"\"{Path.Combine(Root, "stubs/GameServer", Build, "GameServer.dll")}\" {Server}")!;
            Http = new HttpClient { BaseAddress = new Uri(Server) };
            // Polls /world up to 100 times, 200 ms apart (about 20 seconds); only the
            // AggregateException that .Result raises for a failed request is retried, while a
            // non-success status throws from EnsureSuccessStatusCode outside that catch.
            for (var i = 0; i < 100; i++)
            {
                try { Http.GetAsync("world").Result.EnsureSuccessStatusCode(); return; }
                catch (AggregateException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("The server stand-in did not start.");
        }

        public Process Client(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Root, "TowerDefenseClient", Build, "TowerDefenseClient.dll"));
            // --server comes first so every client talks to the fixture's server; the test's own
            // flags follow.
            foreach (var arg in new[] { "--server", Server }.Concat(args)) start.ArgumentList.Add(arg);
            start.Environment["DISPLAY"] = ":91";
            return Process.Start(start)!;
        }

        public void Dispose()
        {
            // Kill(true) ends each process together with its child processes.
            server.Kill(true);
            xvfb.Kill(true);
            Http.Dispose();
        }
    }

    readonly Desk desk;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder and both
    /// can use the name session.json.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("client-test").FullName;

    public ClientEndToEndTests(Desk desk) => this.desk = desk;

    static void XDoTool(string args)
    {
        var tool = Process.Start(new ProcessStartInfo("xdotool", args) { Environment = { ["DISPLAY"] = ":91" } })!;
        // Fails the test, naming the arguments, when xdotool runs longer than 30 seconds or exits
        // non-zero.
        Assert.True(tool.WaitForExit(30000) && tool.ExitCode == 0, "xdotool " + args);
    }

    static void Finished(Process client)
    {
        // The client is started with --exit-after-frame, so it must exit by itself; 90 seconds
        // covers its startup and the clicks sent before it.
        Assert.True(client.WaitForExit(90000), "the client never drew company state");
        Assert.Equal(0, client.ExitCode);
    }

    /// <summary>The PNG signature and an IHDR chunk with the client's 1360 x 860 frame.</summary>
    static void AssertFrame(string png)
    {
        var bytes = File.ReadAllBytes(png);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, bytes[..4]);
        // PNG stores the IHDR width and height big-endian at bytes 16 to 19 and 20 to 23;
        // reversing them lets BitConverter read them on a little-endian machine.
        Assert.Equal((1360, 860), (BitConverter.ToInt32([.. bytes[16..20].Reverse()]), BitConverter.ToInt32([.. bytes[20..24].Reverse()])));
    }

    [Fact]
    public async Task TypingANameFoundsTheCompanyAndSavesTheSession()
    {
        string session = Path.Combine(folder, "session.json"), png = Path.Combine(folder, "signin.png");
        var client = desk.Client("--session", session, "--skip-report", "--screenshot", png, "--exit-after-frame");
        // The name field and the FOUND COMPANY button of the sign-in screen; press and release are
        // held apart so that the canvas sees both.
        XDoTool("search --sync --name \"Tower Defense Company\" mousemove --window %1 600 360 mousedown 1 sleep 0.3 mouseup 1 sleep 0.3 type --delay 50 \"Iron Wolves\"");
        // The second click lands 60 pixels below the first, on the FOUND COMPANY button; the first
        // call already waited for the window with --sync.
        XDoTool("search --name \"Tower Defense Company\" mousemove --window %1 600 420 mousedown 1 sleep 0.3 mouseup 1");
        Finished(client);
        AssertFrame(png);
        // The client wrote companyId and token to the session file; fetching the company with that
        // token as Bearer proves the server holds a company with the typed name.
        var saved = JsonDocument.Parse(File.ReadAllText(session)).RootElement;
        using var request = new HttpRequestMessage(HttpMethod.Get, "companies/" + saved.GetProperty("companyId").GetString());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", saved.GetProperty("token").GetString());
        var state = await (await desk.Http.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Iron Wolves", state.GetProperty("company").GetProperty("name").GetString());
    }

    [Fact]
    public async Task ASavedSessionResumesAndDrawsTheCompanyWithItsReport()
    {
        // The company is founded straight over HTTP, and the response body, with companyId and
        // token, becomes the session file the client resumes from.
        var founded = await (await desk.Http.PostAsJsonAsync("companies", new { name = "Resumed Company" })).Content.ReadFromJsonAsync<JsonElement>();
        string session = Path.Combine(folder, "session.json"), png = Path.Combine(folder, "resumed.png");
        File.WriteAllText(session, founded.GetRawText());
        // Unlike the first test, this run omits --skip-report and asks for the CAMP tab.
        var client = desk.Client("--session", session, "--tab", "CAMP", "--screenshot", png, "--exit-after-frame");
        Finished(client);
        AssertFrame(png);
    }
}
