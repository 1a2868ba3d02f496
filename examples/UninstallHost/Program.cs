// Does the Windows Installer's part for the uninstall custom action: hands it the install folder as
// Context.Parameters["dir"] (CustomActionData /dir="[TARGETDIR]\") and calls Uninstall.
// Usage: mono UninstallHost.exe FOLDER/
using System.Collections;
using System.Configuration.Install;

static class Program
{
    static void Main(string[] args)
    {
        var action = new uninstallAction.uninstallerAction();
        action.Context = new InstallContext();
        action.Context.Parameters["dir"] = args[0];
        action.Uninstall(new Hashtable());
    }
}
