// The program's jobs, run as a user runs them: the built program and its stand-ins are started as
// processes, with local application data in a temporary folder. The program's mutex is
// machine-wide, so the tests run one at a time.
using System.Diagnostics;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests : IDisposable
{
    const string Relay = "localhost:5080/autoplexfollow/";
    static readonly string Built = AppContext.BaseDirectory;
    static readonly HttpClient Http = new();
    readonly string data = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> started = new();

    // A started process and what it has printed so far.
    class Run
    {
        public Process Process;
        public readonly StringBuilder Output = new();
        public string Text { get { lock (Output) return Output.ToString(); } }

        public void WaitFor(string text)
        {
            for (int i = 0; i < 100 && !Text.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Text);
        }

        // Ends the standard input that the companion shares, and waits for the process to end.
        public string End()
        {
            Process.StandardInput.Close();
            Assert.True(Process.WaitForExit(10000));
            Process.WaitForExit();
            return Text;
        }
    }

    Run Start(string file, string args, string workingDirectory, params (string, string)[] environment)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = workingDirectory };
        info.Environment["XDG_DATA_HOME"] = data;
        info.Environment["AUTOPLEX_RELAY_URL"] = "ws://" + Relay;
        foreach (var (name, value) in environment)
            info.Environment[name] = value;
        var run = new Run { Process = Process.Start(info) };
        run.Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (run.Output) run.Output.Append(e.Data + "\n"); };
        run.Process.BeginOutputReadLine();
        started.Add(run.Process);
        return run;
    }

    // The program beside the tests, with the companion stand-in and the placeholder zip, or a copy
    // in a folder of its own; a copy finds TenPlay.exe in its working directory.
    Run StartProgram(string folder = null, string workingDirectory = null, params (string, string)[] environment) =>
        Start(Path.Combine(folder ?? Built, "AutoPlex10"), "", workingDirectory ?? Built, environment);

    static string CopyProgram(byte[] zip)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(Built, "AutoPlex10*").Append(Path.Combine(Built, "Newtonsoft.Json.dll")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        if (zip != null)
            File.WriteAllBytes(Path.Combine(folder, "ms-playwright.zip"), zip);
        return folder;
    }

    Run StartRelay()
    {
        var relay = Start(Path.Combine(Built, "Relay"), "5080", Built);
        relay.WaitFor("listening");
        return relay;
    }

    // The relay stand-in, and the program whose companion follows alice through it.
    Run StartFollowingAlice()
    {
        StartRelay();
        var program = StartProgram(null, null, ("TENPLAY_USER_ID", "alice"));
        program.WaitFor("웹소켓 연결 성공!");
        return program;
    }

    static string Send(HttpMethod method, string userId, string body = "") =>
        Http.Send(new HttpRequestMessage(method, "http://" + Relay + userId) { Content = new StringContent(body) }).Content.ReadAsStringAsync().Result.Trim();

    public void Dispose()
    {
        foreach (var process in started.Where(p => !p.HasExited))
            process.Kill(true);
    }

    [Fact]
    public void SecondCopyStartsNothing()
    {
        var first = StartProgram();
        first.WaitFor("TenPlay: connected");
        Assert.Equal("이미 실행 중인 인스턴스가 있습니다.\n", StartProgram().End());
        first.End();
    }

    [Fact]
    public void FirstStartUnpacksTheBrowserRuntime()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("chromium/VERSION").Open()))
            writer.Write("156");
        StartProgram(CopyProgram(zip.ToArray())).End();
        Assert.Equal("156", File.ReadAllText(Path.Combine(data, "ms-playwright/chromium/VERSION")));
    }

    [Fact]
    public void BrowserRuntimeBranches()
    {
        // An existing folder is left alone, and the zip, here broken, is not read.
        string broken = CopyProgram(new byte[] { 1, 2, 3 });
        Directory.CreateDirectory(Path.Combine(data, "ms-playwright"));
        string output = StartProgram(broken).End();
        Assert.Contains("압축 해제 생략", output);
        Assert.DoesNotContain("[ERROR]", output);

        // A zip that can't be unpacked is logged, and the service and the companion still start.
        Directory.Delete(Path.Combine(data, "ms-playwright"));
        var run = StartProgram(broken);
        run.WaitFor("TenPlay: connected");
        Assert.Contains("[ERROR] 압축 해제 중 오류 발생", run.End());

        // A missing zip ends the program at once, before the service and the companion start.
        var missing = StartProgram(CopyProgram(null));
        Assert.True(missing.Process.WaitForExit(10000));
        output = missing.End();
        Assert.Contains("[ERROR] 압축 파일을 찾을 수 없습니다", output);
        Assert.DoesNotContain("TenPlay", output);
    }

    [Fact]
    public void ProgramEndsWhenTheCompanionEnds()
    {
        var run = StartProgram();
        run.WaitFor("TenPlay: connected");
        Assert.False(run.Process.WaitForExit(500));
        run.End();
    }

    [Fact]
    public void FollowForwardsEachMessageToTheCompanion()
    {
        var program = StartFollowingAlice();
        // The large message arrives in several fragments.
        string small = "{\"n\":1}", large = "{\"text\":\"" + string.Concat(Enumerable.Repeat("가나다", 1000)) + "\"}";
        Assert.Equal("1", Send(HttpMethod.Post, "alice", small));
        Assert.Equal("1", Send(HttpMethod.Post, "alice", large));
        program.WaitFor("TenPlay: " + large + "\n");
        Assert.Contains("TenPlay: " + small + "\n", program.End());
    }

    [Fact]
    public void MessageThatIsNotJsonIsSkipped()
    {
        var program = StartFollowingAlice();
        Send(HttpMethod.Post, "alice", "not json");
        program.WaitFor("메시지 수신 오류");
        Assert.Equal("1", Send(HttpMethod.Post, "alice", "{\"n\":2}"));
        program.WaitFor("TenPlay: {\"n\":2}");
        program.End();
    }

    [Fact]
    public void WithoutLocalConnectionMessageIsOnlyLoggedAndRelayCloseEndsTheConnection()
    {
        // The test makes the companion's connection; the companion that the program starts only
        // waits for its input.
        StartRelay();
        string folder = CopyProgram(null);
        Directory.CreateDirectory(Path.Combine(data, "ms-playwright"));
        File.Copy("/bin/cat", Path.Combine(folder, "TenPlay.exe"));
        var program = StartProgram(folder, folder);
        ClientWebSocket local = null;
        for (int i = 0; i < 50 && local?.State != WebSocketState.Open; i++)
        {
            Thread.Sleep(100);
            local = new ClientWebSocket();
            local.ConnectAsync(new Uri("ws://localhost:7010/?userId=bob"), CancellationToken.None).ContinueWith(_ => { }).Wait();
        }
        program.WaitFor("웹소켓 연결 성공!");
        local.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();

        Assert.Equal("1", Send(HttpMethod.Post, "bob", "{\"n\":3}"));
        program.WaitFor("[수신] {\"n\":3}");
        Assert.Equal("1", Send(HttpMethod.Delete, "bob"));
        program.WaitFor("웹소켓 연결이 종료되었습니다.");
        Assert.DoesNotContain("오류", program.End());
    }
}
