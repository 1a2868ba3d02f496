/*
 * Sets up, for each test, a fresh install folder holding the updater's build output and the T++
 * stub, plus a server folder that a Python stub serves on a free loopback port. Serve writes the
 * release info, the files and their list there. Programs started through Start run in the install
 * folder, send their HTTP through that server and feed their output into Output or Log. Tests run
 * one at a time because Windows and Key act on every matching window on the display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A new install folder holding the updater's build output and the T++ stand-in, the update server
// stand-in on a free port serving a tree written beside it, and the programs started there.
sealed class Harness : IDisposable
{
    /// <summary>
    /// The served path of the list that sits beside the files that relinfo.xml's url points to.
    /// Tests that rely on the release info pass it to Serve.
    /// </summary>
    public const string List = "app/update/test/info/upinfo.xml";
    static readonly string Tests = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// This is four levels above the test build folder: ROOT/tests/bin/Debug/X/ gives ROOT.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Tests, "../../../.."));
    readonly string top = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly string Dir, Served;
    public readonly int Port;
    /// <summary>
    /// The flag is read only when Serve starts the server, so it must be set before Serve is
    /// called.
    /// </summary>
    public bool Unsized; // the server's answers carry no Content-Length
    public readonly StringBuilder Log = new StringBuilder(), Output = new StringBuilder();
    readonly List<Process> started = new List<Process>();
    readonly List<CountdownEvent> programStreams = new List<CountdownEvent>();

    public Harness()
    {
        Dir = Directory.CreateDirectory(Path.Combine(top, "install")).FullName;
        Served = Path.Combine(top, "server");
        foreach (string file in Directory.GetFiles(Build("tppup")).Append(Path.Combine(Build("stubs/tpp"), "tpp.exe")))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
        // Binding to port 0 lets the system pick a free port. The listener stops at once so that
        // the server stub can bind that port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    // The build output folder of a project of this solution, in the configuration of the tests.
    public static string Build(string project) => Tests.Replace(Path.Combine(Root, "tests"), Path.Combine(Root, project));

    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    public static string Md5(byte[] data) => string.Concat(MD5.Create().ComputeHash(data).Select(b => b.ToString("x2")));

    // Writes the release info, the files under app/update/test/ and their list at listPath, then starts the server.
    public void Serve(string listPath, params (string local, byte[] data, string mode)[] files)
    {
        // This host is never resolved. Started programs send their HTTP through the proxy set in
        // Start, which is the local server.
        string url = "http://update-server.example/app/update/test/";
        Write("app/update/relinfo.xml", Bytes("<relinfo><youngest><url>" + url + "</url></youngest></relinfo>"));
        foreach (var f in files)
            Write("app/update/test/" + f.local, f.data);
        // Each upfile gives the local path, its URL under url, the lowercase hex MD5 of the data
        // and the mode. For example, ("a.txt", "a", "copy") gets the url .../test/a.txt.
        Write(listPath, Bytes("<upinfo>" + string.Concat(files.Select(f => "<upfile><local>" + f.local + "</local><url>" + url + f.local
            + "</url><checksum>" + Md5(f.data) + "</checksum><mode>" + f.mode + "</mode></upfile>")) + "</upinfo>"));
        Start("python3", "-u " + Root + "/stubs/update_server.py " + Served + " " + Port + (Unsized ? " unsized" : ""), Log);
        // A connect succeeds only once the stub listens. A refused connect raises SocketException
        // and polling goes on.
        Until(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, "the server");
    }

    void Write(string path, byte[] data)
    {
        path = Path.Combine(Served, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    public Process Updater() => Start("mono", "tppup.exe", Output);

    public Process Start(string file, string args, StringBuilder sink)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // This lets Mono resolve Windows-style paths, such as the backslash in Config's process
        // name.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
        info.EnvironmentVariables["MONO_PATH"] = Dir;
        Process process = Process.Start(info);
        // The event counts to two, one for each redirected stream. Only those of Output's programs
        // are kept, so Dispose waits for them alone.
        var streams = new CountdownEvent(2);
        if (sink == Output)
            programStreams.Add(streams);
        // A null line marks the end of a stream. The sink is locked because the two streams raise
        // their events on separate threads.
        DataReceivedEventHandler add = (s, e) => { if (e.Data == null) streams.Signal(); else lock (sink) sink.AppendLine(e.Data); };
        process.OutputDataReceived += add;
        process.ErrorDataReceived += add;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        started.Add(process);
        return process;
    }

    public static string Text(StringBuilder sink) { lock (sink) return sink.ToString(); }

    public string Started(string program) => program + " started in " + Dir;

    /// <summary>
    /// Lists every file under the temp folder, sorted, with its MD5. Two snapshots match only if no
    /// file was added, removed or changed.
    /// </summary>
    public string Snapshot() => string.Join("\n", Directory.GetFiles(top, "*", SearchOption.AllDirectories).OrderBy(f => f)
        .Select(f => f + " " + Md5(File.ReadAllBytes(f))));

    public static void Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    // The windows captioned "T++ Updater" (the form and its message boxes), oldest first.
    public static string[] Windows()
    {
        var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --name Updater") { UseShellExecute = false, RedirectStandardOutput = true });
        // Gives one window id per line. Reading to the end before WaitForExit keeps a full pipe
        // from blocking xdotool.
        string ids = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return ids.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public static void Key(string window, string key) =>
        Process.Start(new ProcessStartInfo("xdotool", "key --window " + window + " " + key) { UseShellExecute = false }).WaitForExit();

    // Waits until the programs that print to Output, and every program they started, have closed it; then ends what is left.
    public void Dispose()
    {
        // Each wait is capped at 30 seconds and its result is ignored, so a hung program cannot
        // stop the cleanup.
        foreach (CountdownEvent streams in programStreams)
            streams.Wait(TimeSpan.FromSeconds(30));
        foreach (Process process in started.Where(p => !p.HasExited))
            try { process.Kill(); } catch (System.ComponentModel.Win32Exception) { } // it ended meanwhile
        Directory.Delete(top, true);
    }
}
