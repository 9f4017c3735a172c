// Stand-in for the installer host (Windows Installer through InstallUtil), which doesn't run here.
// It does the host's part alone: it creates Installer1, hands it the command line's parameters
// (/target=DIR) and calls Uninstall for /u, else Install.
using System;
using System.Collections;
using System.Configuration.Install;

using CustomAction;

namespace InstallUtil {
    public static class Program {
        public static int Main(string[] args) {
            var installer = new Installer1 { Context = new InstallContext(null, args) };
            var uninstall = Array.IndexOf(args, "/u") >= 0;
            try {
                if(uninstall) {
                    installer.Uninstall(null);
                } else {
                    installer.Install(new Hashtable());
                }
            } catch(Exception ex) {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine(uninstall ? "Uninstall completed." : "Install completed.");
            return 0;
        }
    }
}
