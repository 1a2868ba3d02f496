/*
 * Runs the updater against the served tree and checks what can be observed from outside: the files
 * in the install folder, the server's request log, the lines printed by the T++ stub or by an
 * installer copied from it, and the updater's windows, which are driven with xdotool keystrokes.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Harness;

public class UpdaterTests
{
    [Fact]
    public void WithoutUpdateInfo_EndsAndChangesNothing()
    {
        using (var h = new Harness())
        {
            File.Delete(Path.Combine(h.Dir, "tpp.exe"));
            // The snapshot covers the whole temp folder, so any write the updater makes fails the
            // test.
            string before = h.Snapshot();
            var updater = h.Updater();
            Assert.True(updater.WaitForExit(60000), "the updater did not end");
            Assert.Equal(0, updater.ExitCode);
            Assert.Equal(before, h.Snapshot());
        }
    }

    [Fact]
    public void UpdatesOutdatedFilesFromReleaseInfo_ThenStartsTpp()
    {
        using (var h = new Harness())
        {
            File.WriteAllText(Path.Combine(h.Dir, "a.txt"), "old a");
            File.WriteAllText(Path.Combine(h.Dir, "b.txt"), "b");
            // A stale .temp file beside a.txt must not stop a.txt from being replaced.
            File.WriteAllText(Path.Combine(h.Dir, "a.txt.temp"), "left by an earlier run");
            h.Unsized = true;
            h.Serve(List, ("a.txt", Bytes("new a"), "copy"), ("b.txt", Bytes("b"), "copy"), ("sub/c.txt", Bytes("c"), "copy"));
            h.Updater();
            Until(() => Text(h.Output).Contains(h.Started("tpp.exe")), "T++ to start");
            Assert.Equal("new a", File.ReadAllText(Path.Combine(h.Dir, "a.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(h.Dir, "sub/c.txt")));
            // b.txt already matches its checksum, so it should never be requested.
            Assert.DoesNotContain("/b.txt", Text(h.Log));
        }
    }

    [Fact]
    public void UpUrlTxt_NamesTheListInsteadOfTheReleaseInfo()
    {
        using (var h = new Harness())
        {
            File.WriteAllText(Path.Combine(h.Dir, "upurl.txt"), "http://update-server.example/other/upinfo.xml");
            h.Serve("other/upinfo.xml", ("a.txt", Bytes("a"), "copy"));
            h.Updater();
            Until(() => Text(h.Output).Contains(h.Started("tpp.exe")), "T++ to start");
            Assert.Equal("a", File.ReadAllText(Path.Combine(h.Dir, "a.txt")));
            Assert.DoesNotContain("relinfo.xml", Text(h.Log));
        }
    }

    [Fact]
    public void ListedUpdater_ReplacesItselfAndTheNewOneUpdates()
    {
        using (var h = new Harness())
        {
            // Bytes appended after the executable leave it runnable but change its checksum, which
            // tells the new updater from the old one.
            byte[] newUpdater = File.ReadAllBytes(Path.Combine(h.Dir, "tppup.exe")).Concat(Bytes("new")).ToArray();
            h.Serve(List, ("a.txt", Bytes("a"), "copy"), ("tppup.exe", newUpdater, "copy"));
            h.Updater();
            // nowselfupdating_tppup.exe must be gone as well, so the wait covers the whole
            // handover and not only the start of T++.
            Until(() => Text(h.Output).Contains(h.Started("tpp.exe")) && !File.Exists(Path.Combine(h.Dir, "nowselfupdating_tppup.exe"))
                && File.ReadAllBytes(Path.Combine(h.Dir, "tppup.exe")).SequenceEqual(newUpdater), "the new updater to run and start T++");
            Assert.Equal("a", File.ReadAllText(Path.Combine(h.Dir, "a.txt")));
        }
    }

    [Fact]
    public void ListedInstaller_RunsAfterTheNotice_BeforeTpp()
    {
        using (var h = new Harness())
        {
            // The installer is a copy of the T++ stub, so when run it prints "setup.exe started
            // in" and the folder.
            h.Serve(List, ("setup.exe", File.ReadAllBytes(Path.Combine(h.Dir, "tpp.exe")), "execute"));
            h.Updater();
            // Two windows means the form plus the notice. Return goes to the newest window, which
            // is the notice.
            Until(() => Windows().Length == 2, "the notice");
            Key(Windows().Last(), "Return");
            Until(() => Text(h.Output).Contains(h.Started("tpp.exe")), "T++ to start");
            string output = Text(h.Output);
            // This fails if setup.exe never ran, giving an index of -1, or if it printed after
            // T++.
            Assert.InRange(output.IndexOf(h.Started("setup.exe")), 0, output.IndexOf(h.Started("tpp.exe")));
        }
    }

    [Fact]
    public void StopButton_StopsTheDownload()
    {
        using (var h = new Harness())
        {
            File.WriteAllText(Path.Combine(h.Dir, "big.bin"), "old");
            // Six million patterned bytes keep the download running long enough to press the
            // button.
            h.Serve(List, ("big.bin", Enumerable.Range(0, 6000000).Select(i => (byte)(i * 7 % 251)).ToArray(), "copy"));
            var updater = h.Updater();
            Until(() => File.Exists(Path.Combine(h.Dir, "big.bin.temp")), "the download");
            // Space is sent to the form, the oldest window, and is expected to press Stop.
            Key(Windows()[0], "space");
            Assert.True(updater.WaitForExit(60000), "the updater did not end");
            Assert.False(File.Exists(Path.Combine(h.Dir, "big.bin.temp")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(h.Dir, "big.bin")));
            // The untimed wait also waits until the redirected output has been read, so Output is
            // complete before the check.
            updater.WaitForExit();
            Assert.DoesNotContain(h.Started("tpp.exe"), Text(h.Output));
        }
    }

    [Theory]
    [InlineData("copy")] // the listed file is missing on the server
    [InlineData("execute")] // the served installer is not the one listed
    public void FailedDownloadOrWrongInstaller_EndsTheUpdateWithoutRunningIt(string mode)
    {
        using (var h = new Harness())
        {
            h.Serve(List, ("setup.exe", File.ReadAllBytes(Path.Combine(h.Dir, "tpp.exe")), mode));
            string served = Path.Combine(h.Served, "app/update/test/setup.exe");
            // Deleting the file makes the download fail. Appending makes the served file's MD5
            // differ from the one in the list.
            if (mode == "copy")
                File.Delete(served);
            else
                File.AppendAllText(served, "changed");
            var updater = h.Updater();
            Assert.True(updater.WaitForExit(60000), "the updater did not end");
            updater.WaitForExit();
            // Neither the installer nor T++ may print its started line.
            Assert.DoesNotContain("started", Text(h.Output));
        }
    }

    [Fact]
    public void RunningTpp_IsReportedAndNothingIsUpdated()
    {
        using (var h = new Harness())
        {
            string tpp = Path.Combine(h.Dir, "tpp.exe");
            // A copy of sleep named tpp.exe runs under the target's name. Its output goes to a
            // throwaway sink.
            File.Copy("/bin/sleep", tpp, true);
            h.Start(tpp, "60", new System.Text.StringBuilder());
            h.Serve(List, ("a.txt", Bytes("a"), "copy"));
            var updater = h.Updater();
            Until(() => Windows().Length == 1, "the message");
            Key(Windows()[0], "Return");
            Assert.True(updater.WaitForExit(60000), "the updater did not end");
            // An empty log means the updater made no request before giving up.
            Assert.Equal("", Text(h.Log));
            Assert.False(File.Exists(Path.Combine(h.Dir, "a.txt")));
        }
    }
}
