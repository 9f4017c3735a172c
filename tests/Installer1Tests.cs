/*
 * Tests that drive Installer1 as the installer host would, with a /target parameter, and check the
 * messages of the exceptions it throws. The static constructor runs before any test: it moves the
 * registry under a temporary root, stores a Common AppData folder there and builds the license
 * path from it. Each test makes a fresh installer through NewInstaller and reads the refusal
 * through Refusal.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;
using Xunit;

namespace CustomAction.Tests {
    // One class: a running ACAD changes every other result, so these tests never run in parallel.
    public class Installer1Tests {
        /// <summary>
        /// The tests compare these texts exactly, so any change in wording makes them fail.
        /// </summary>
        private const string AcadMessage = "Fermez AutoCAD avant de relancer l'installation";
        private const string ActivationMessage = "Activez le produit avant de relancer l'installation";
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "CustomActionTests");
        private static readonly string LicensePath;

        static Installer1Tests() {
            // This must be set before the first Registry access so that Mono keeps its registry
            // under Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            var commonAppData = Path.Combine(Root, "ProgramData");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders")
                .SetValue("Common AppData", commonAppData);
            LicensePath = string.Format(@"{0}\LanlaVan\24-26\License.xml", commonAppData);
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
        }

        private static Installer1 NewInstaller() {
            return new Installer1 { Context = new InstallContext(null, new[] { "/target=" + Path.Combine(Root, "target") }) };
        }

        private static string Refusal(Action action) {
            // ThrowsAny accepts derived exception types too, so only the message is checked.
            return Assert.ThrowsAny<Exception>(action).Message;
        }

        [Fact]
        public void BothRefuseWhileAcadRuns() {
            var acad = Path.Combine(Root, "ACAD");
            // The copy of sleep runs under the process name ACAD, and the argument keeps it alive
            // for 60 seconds.
            File.Copy("/bin/sleep", acad, true);
            using(var process = Process.Start(acad, "60")) {
                try {
                    Assert.Equal(AcadMessage, Refusal(() => NewInstaller().Install(new Hashtable())));
                    Assert.Equal(AcadMessage, Refusal(() => NewInstaller().Uninstall(null)));
                } finally {
                    // The process is killed in finally so that a failed assertion can't leave ACAD
                    // running for the other tests.
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        [Fact]
        public void UninstallCompletesWithoutAcad() {
            // This test has no assertion and passes unless Uninstall throws.
            NewInstaller().Uninstall(null);
        }

        [Fact]
        public void InstallRefusesWithoutLicense() {
            // File.Delete doesn't throw when the file is already missing.
            File.Delete(LicensePath);
            Assert.Equal(ActivationMessage, Refusal(() => NewInstaller().Install(new Hashtable())));
        }

        [Theory]
        [InlineData("<License />")]
        [InlineData("<License><Ele><Codes Request=\"84D197B9\" /></Ele></License>")]
        [InlineData("<License><Ele><Codes Request=\"84D197B9469B91AG\" /></Ele></License>")]
        public void InstallRefusesInvalidLicense(string license) {
            File.WriteAllText(LicensePath, license);
            Assert.Equal(ActivationMessage, Refusal(() => NewInstaller().Install(new Hashtable())));
        }
    }
}
