/*
 * Runs UninstallHost on an install folder filled with four small files and checks which of them
 * the uninstall action deletes, with and without a served update list.
 */
using System.IO;
using Xunit;
using static Harness;

public class UninstallTests
{
    static void Uninstall(Harness h)
    {
        // ../outside.txt lands beside the install folder, so the test checks that a listed path
        // leading out of the folder is left alone.
        foreach (string file in new[] { "readme.txt", "data/sample.txt", "other.txt", "../outside.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(h.Dir, file)));
            File.WriteAllText(Path.Combine(h.Dir, file), file);
        }
        // The trailing slash mirrors [TARGETDIR]\ in the installer's CustomActionData.
        var host = h.Start("mono", Path.Combine(Build("examples/UninstallHost"), "UninstallHost.exe") + " " + h.Dir + "/", h.Output);
        Assert.True(host.WaitForExit(60000), "the uninstall did not end");
        Assert.Equal(0, host.ExitCode);
    }

    [Fact]
    public void DeletesTheListedFilesInsideTheFolder()
    {
        using (var h = new Harness())
        {
            h.Serve(List, ("readme.txt", Bytes("r"), "copy"), ("data/sample.txt", Bytes("s"), "copy"), ("../outside.txt", Bytes("o"), "copy"));
            Uninstall(h);
            Assert.False(File.Exists(Path.Combine(h.Dir, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(h.Dir, "data/sample.txt")));
            Assert.True(File.Exists(Path.Combine(h.Dir, "other.txt")));
            Assert.True(File.Exists(Path.Combine(h.Dir, "../outside.txt")));
        }
    }

    [Fact]
    public void WithoutTheList_DeletesNothing()
    {
        using (var h = new Harness())
        {
            // Serve is never called here, so no server listens on the port and no list exists.
            Uninstall(h);
            Assert.True(File.Exists(Path.Combine(h.Dir, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(h.Dir, "data/sample.txt")));
        }
    }
}
