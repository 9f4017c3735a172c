/*
 * Runs as a .NET installer custom action that stops install or uninstall while any process named
 * ACAD is running. On install it also checks a license file and then launches a settings
 * executable from the installed bundle. Install reads the Request and Activation codes from
 * License.xml, and Control accepts them only when the activation code matches a truncated SHA-256
 * hash of a fixed prefix, the machine serial from GetSerial and the request code. Every failure
 * throws LanlaVanSetupException with a French message, which aborts the setup.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

using Microsoft.Win32;

namespace CustomAction {
    [RunInstaller(true)]
    public partial class Installer1 : Installer {
        public Installer1() {
            InitializeComponent();            
        }

        public override void Install(IDictionary stateSaver) {
            base.Install(stateSaver);

            var prs = Process.GetProcessesByName("ACAD");
            if(prs != null && prs.Length > 0) {
                throw new LanlaVanSetupException(@"Fermez AutoCAD avant de relancer l'installation");
            }

            // The license folder is the "Common AppData" path read from the Shell Folders key.
            var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
            var licensePath = string.Format(@"{0}\LanlaVan\24-26\License.xml"
                                        , regKey.GetValue("Common AppData"));
            if(!File.Exists(licensePath)) {
                throw new LanlaVanSetupException(@"Activez le produit avant de relancer l'installation");
            }
            var xelement = XElement.Load(licensePath);
            // A missing Ele, Codes or attribute leaves the code null, which IsValidCode rejects,
            // so Control returns false.
            var codesEle = xelement?.Element("Ele")?.Element("Codes");
            var actCode = codesEle?.Attribute("Activation")?.Value;
            var reqCode = codesEle?.Attribute("Request")?.Value;
            if(!Control(reqCode, actCode)) {
                throw new LanlaVanSetupException(@"Activez le produit avant de relancer l'installation");
            }
            // "target" is read from the installer context parameters passed to this custom action.
            var bundleDestination = Path.Combine(Context.Parameters["target"], @"LanlaVan_ELE.bundle\Contents");
            // The bundle path is quoted so that spaces in it survive as a single argument.
            Process process = new Process {
                StartInfo = new ProcessStartInfo(Path.Combine(bundleDestination, "Cn_Ele_LayerSettings.exe"), "\"" + bundleDestination + "\"")
            };
            // WaitForExit blocks the install until the tool ends, and its exit code is not
            // checked.
            process.Start();
            process.WaitForExit();

        }

        public override void Uninstall(IDictionary savedState) {
            base.Uninstall(savedState);

            var prs = Process.GetProcessesByName("ACAD");
            if(prs != null && prs.Length > 0) {
                throw new LanlaVanSetupException(@"Fermez AutoCAD avant de relancer l'installation");
            }
        }

        /// <summary>
        /// The request code and the serial must both pass IsValidCode. The activation code must
        /// then equal the hash exactly, in uppercase hex.
        /// </summary>
        private bool Control(string reqCode, string actCode) {
            if(!IsValidCode(reqCode)) {
                return false;
            }
            var serial = GetSerial();
            if(!IsValidCode(serial)) {
                return false;
            }
            var hashStr = GetHash("LICENSE_SALT_PLACEHOLDER" + serial + reqCode);
            return actCode == hashStr;
        }

        private static string GetSerial() {
            string serial = string.Empty;
            // For example, "C:\Windows\system32" gives "C", which is matched against logical disk
            // names such as "C:".
            string drive = Environment.SystemDirectory.Substring(0, 1);
            var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_DiskDrive");
            foreach(var disk in searcher.Get()) {
                foreach(var partition in ((ManagementObject)disk).GetRelated("Win32_DiskPartition")) {
                    foreach(var dlog in ((ManagementObject)partition).GetRelated("Win32_LogicalDisk")) {
                        if(dlog["Name"].ToString() == drive + ":") {
                            foreach(var digit in dlog["VolumeSerialNumber"].ToString().ToCharArray()) {
                                // Each character code is multiplied by 12 and written in hex. For
                                // example, '1' is 49, and 49*12=588 is appended as "24C".
                                serial += string.Format("{0:X}", digit * 12);
                            }
                            // The result is padded with '0' or cut so that it is always 16
                            // characters long.
                            int serialLength = serial.Length;
                            if(serialLength < 16) {
                                for(int i = 0; i < 16 - serialLength; i++) {
                                    serial += "0";
                                }
                            } else {
                                serial = serial.Substring(0, 16);
                            }
                            return serial;
                        }
                    }
                }
            }
            // This fixed value is returned when no logical disk matches the system drive.
            return "84D197B9469B91AA";
        }

        private static bool IsValidCode(string s) {
            long a;
            // The length of 16 keeps the value within a long. For example, "FFFFFFFFFFFFFFFF"
            // parses as -1 and is accepted.
            return (s != null) && s.Length == 16 && long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out a);
        }

        private static string GetHash(string input) {
            using(var sha256 = SHA256.Create()) {
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                var builder = new StringBuilder();
                for(int it = 0; it < hashBytes.Length; it++) {
                    builder.Append(hashBytes[it].ToString("X2"));
                }
                // The 32 hash bytes make 64 uppercase hex characters, and only the first 16 are
                // kept.
                return builder.ToString().Substring(0, 16);
            }
        }

        private class LanlaVanSetupException : Exception {
            public LanlaVanSetupException(string msg) : base(msg)
            {
            }
        }
    }
}
