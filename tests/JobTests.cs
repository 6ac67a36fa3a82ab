/*
 * Drives MainForm end to end as xUnit facts. Each test starts from an emptied SYSTEM hive, clicks
 * buttons through Machine.Click, which answers every message box and returns the captions, then
 * checks the result through pnputil.exe output, the registry, the spool folder and the form's
 * single log file. The last fact runs the built executable with /selftest and reads the report it
 * writes instead. HKLM, PATH and Tools.LogDirOverride are shared by the whole process, so Machine
 * turns parallel test runs off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EspoDriverManager.Tests {
    // Each job through MainForm as the program joins it, on the stand-ins of stubs/.
    public class JobTests {
        [Fact]
        public void StartShowsTheWelcomeScreenAndFindsBothDrivers() {
            using (MainForm form = Machine.ShowForm()) {
                Assert.True(form.WelcomeOnTop());
                // Log reads the single ESPO-Setup-*.log in this form's folder, so the read fails
                // if a second log file appears.
                Assert.Contains("ESPO 1 driver found.", Machine.Log());
                Assert.Contains("ESPO 2 driver found.", Machine.Log());
            }
        }

        [Fact]
        public void InstallOfEspo1StagesItsInf() {
            using (MainForm form = Machine.ShowForm()) {
                form.HideWelcome(); // what the "Advanced (ESPO 1) >" link does
                // Find matches only controls whose Visible is true, so the welcome screen is
                // hidden before the model is picked.
                Machine.Find<RadioButton>(form, "ESPO 1").PerformClick();
                // Equality checks both the order of the two boxes and that no other box opened.
                Assert.Equal(new[] { "Confirm USB Status", "Installation Complete" }, Machine.Click(form, "Install Driver"));
                string drivers = Tools.Run("pnputil.exe", "/enum-drivers").Output;
                Assert.Single(Tools.FindDriverPackages(Tools.Espo1, drivers));
                Assert.Empty(Tools.FindDriverPackages(Tools.Espo2, drivers));
                Assert.Contains("SUCCESS - ESPO 1 driver installed.", Machine.Log());
            }
        }

        [Fact]
        public void InstallCancelledAtTheUsbQuestionStagesNothing() {
            using (MainForm form = Machine.ShowForm()) {
                form.HideWelcome();
                // The USB question gets Cancel, and the captions it returns are not checked here.
                Machine.Click(form, "Install Driver", "Confirm USB Status");
                // Every package in /enum-drivers output starts with a Published Name line, so its
                // absence means no package at all in the hive that was just emptied.
                Assert.DoesNotContain("Published Name", Tools.Run("pnputil.exe", "/enum-drivers").Output);
                Assert.Contains("Install cancelled by user.", Machine.Log());
            }
        }

        /// <summary>
        /// Creates or reopens the device key under Enum and sets the description and class that
        /// device enumeration reads back.
        /// </summary>
        private static void Device(string instanceId, string description, string className) {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instanceId)) {
                k.SetValue("DeviceDesc", description);
                k.SetValue("Class", className);
            }
        }

        // A printer that was connected and then unplugged, with a job stuck in its queue.
        [Fact]
        public void UninstallOfEspo2RemovesWhatItsPrinterLeftAndKeepsEspo1() {
            using (MainForm form = Machine.ShowForm()) {
                string spool = Machine.NewFolder();
                using (RegistryKey printers = Registry.LocalMachine.CreateSubKey(Machine.PrintKey + @"\Printers")) {
                    printers.SetValue("DefaultSpoolDirectory", spool);
                    // Each model gets a queue key, a driver key under Version-3 and an INF staged
                    // through pnputil, and staging must exit with 0 before uninstall is tried.
                    foreach (ModelConfig m in new[] { Tools.Espo1, Tools.Espo2 }) {
                        using (RegistryKey q = printers.CreateSubKey(m.PrinterName)) {
                            q.SetValue("Name", m.PrinterName);
                            q.SetValue("Printer Driver", m.PrinterName);
                        }
                        // Only the key's existence is needed, so it is closed at once.
                        Registry.LocalMachine.CreateSubKey(Machine.PrintKey + @"\Environments\Windows x64\Drivers\Version-3\" + m.PrinterName).Close();
                        Assert.Equal(0, Tools.Run("pnputil.exe", "/add-driver \"" + Tools.ExtractDriver(m) + "\" /install").ExitCode);
                    }
                }
                // The .SHD file holds the ESPO 2 printer name as UTF-16 text, and the .SPL file
                // holds the job data; the spool folder must end up empty.
                File.WriteAllBytes(Path.Combine(spool, "FP00001.SHD"), Encoding.Unicode.GetBytes("ESPO-II Printer"));
                File.WriteAllText(Path.Combine(spool, "FP00001.SPL"), "job");
                Device(@"USBPRINT\MELVAVANESPO_PRINTER\7&1&0&USB001", "ESPO Printer", "Printer");
                Device(@"USBPRINT\MELVAVANESPO-II_PRINTER\7&2&0&USB002", "ESPO-II Printer", "Printer");
                // A PrintQueue software device of the ESPO 2 printer, as well as its USBPRINT
                // device.
                Device(@"SWD\PRINTENUM\{0F1E2D3C-0000-4000-8000-000000000002}", "ESPO-II Printer", "PrintQueue");
                Device(@"USB\VID_0FC8&PID_0002\5&3C", "USB Printing Support", "USB");

                // No model is picked here, and the log check at the end expects an ESPO 2 run;
                // every box is answered OK.
                Machine.Click(form, "UNINSTALL / RECOVERY");

                Assert.Equal(new[] { "ESPO Printer" }, Tools.FindQueues(Tools.Espo1));
                Assert.Empty(Tools.FindQueues(Tools.Espo2));
                Assert.Empty(Directory.GetFiles(spool));
                Assert.True(Tools.DriverInstalled(Tools.Espo1));
                Assert.False(Tools.DriverInstalled(Tools.Espo2));
                string devices = Tools.Run("pnputil.exe", "/enum-devices").Output;
                Assert.Single(Tools.FindModelDevices(Tools.Espo1, devices));
                // Comparisons ignore case, so any ESPO-II or VID_0FC8 entry left over, in any
                // casing, fails.
                Assert.DoesNotContain("ESPO-II", devices, StringComparison.OrdinalIgnoreCase);
                Assert.DoesNotContain("VID_0FC8", devices, StringComparison.OrdinalIgnoreCase);
                string drivers = Tools.Run("pnputil.exe", "/enum-drivers").Output;
                Assert.Single(Tools.FindDriverPackages(Tools.Espo1, drivers));
                Assert.Empty(Tools.FindDriverPackages(Tools.Espo2, drivers));
                Assert.Contains("ESPO 2 uninstall / recovery complete.", Machine.Log());
            }
        }

        [Fact]
        public void SelfTestReportsWhatEachModelWouldRemoveFromTheSamples() {
            // No form is shown, so only the hive is reset.
            Machine.Fresh();
            string dir = Machine.NewFolder();
            // The same sample text the parsing facts use, so the report's entries can be checked
            // against those rules.
            File.WriteAllText(Path.Combine(dir, "sample-devices.txt"), ParsingTests.Devices);
            File.WriteAllText(Path.Combine(dir, "sample-drivers.txt"), ParsingTests.Drivers);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EspoDriverManager.exe");
            // Without the shell the child inherits this process's PATH and MONO_REGISTRY_PATH.
            using (Process p = Process.Start(new ProcessStartInfo(exe, "/selftest \"" + dir + "\"") { UseShellExecute = false })) {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            string report = File.ReadAllText(Path.Combine(dir, "selftest.txt"));
            // Splitting at the ESPO 2 heading leaves the ESPO 1 section in models[0] and the ESPO
            // 2 section in models[1].
            string[] models = report.Split(new[] { "ESPO 2 (ESPO-II Printer)" }, StringSplitOptions.None);
            Assert.Contains("embedded INF present: True", models[0]);
            Assert.Contains(@"would remove device: USBPRINT\MELVAVANESPO_PRINTER\7&1&0&USB001", models[0]);
            Assert.Contains(@"would remove USB print device: USB\VID_0FC8&PID_0001\5&3C", models[0]);
            Assert.Contains("would remove package: oem3.inf", models[0]);
            Assert.Contains("embedded INF present: True", models[1]);
            Assert.Contains(@"would remove device: SWD\PRINTENUM\{0F1E2D3C-0000-4000-8000-000000000002}", models[1]);
            Assert.Contains(@"would remove USB print device: USB\VID_0FC8&PID_0002\ESPO-II_SN2", models[1]);
            Assert.Contains("would remove package: oem7.inf", models[1]);
            // TrimEnd drops trailing line breaks, so the screens line must be the report's last
            // text.
            Assert.EndsWith("Screens rendered OK.", report.TrimEnd());
        }
    }
}
