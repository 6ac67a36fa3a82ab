/*
 * Starts the application. With exactly two arguments whose first is /selftest in any letter case,
 * it runs a check without the UI loop that writes a report and screenshots into the given folder
 * and returns 0 or 1 as the exit code; otherwise it runs MainForm and returns 0. The self-test
 * calls the same Tools lookups the uninstall path uses to list what would be removed, then builds
 * a real MainForm off-screen to capture both screens.
 */
using System;
using System.Windows.Forms;

namespace EspoDriverManager {
    internal static class Program {
        /// <summary>
        /// Windows Forms needs the single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // "/selftest <dir>" renders every screen to PNG and dumps the enumeration
            // output the removal parsers work on, then exits. It is read-only: it never
            // runs the install or the remove, and calls no pnputil delete command.
            if (args.Length == 2 && String.Equals(args[0], "/selftest", StringComparison.OrdinalIgnoreCase)) {
                return SelfTest(args[1]);
            }

            Application.Run(new MainForm());
            return 0;
        }

        /// <summary>
        /// Writes selftest.txt into outDir and returns 0 on success. On any exception it writes a
        /// FAILED line with the exception details instead and returns 1.
        /// </summary>
        private static int SelfTest(string outDir) {
            try {
                System.IO.Directory.CreateDirectory(outDir);
                System.Text.StringBuilder report = new System.Text.StringBuilder();
                report.AppendLine("ESPO Printer Setup v" + Tools.Version + " self-test (read-only)");
                report.AppendLine("Admin: " + Tools.IsAdmin() + "   64-bit process: " + Environment.Is64BitProcess);
                report.AppendLine("pnputil: " + Tools.SystemTool("pnputil.exe"));

                // Both enumerations run even when sample files later replace their text, so the
                // reported exit codes come from the real runs while the lengths come from whatever
                // text is parsed.
                RunResult devices = Tools.Run("pnputil.exe", "/enum-devices");
                RunResult drivers = Tools.Run("pnputil.exe", "/enum-drivers");

                // Optional override: drop sample files in the output folder to test parsing
                string devSample = System.IO.Path.Combine(outDir, "sample-devices.txt");
                string drvSample = System.IO.Path.Combine(outDir, "sample-drivers.txt");
                // A sample file in the output folder replaces the real output, so the parsers can
                // be tried against saved text.
                if (System.IO.File.Exists(devSample)) { devices.Output = System.IO.File.ReadAllText(devSample); report.AppendLine("USING sample-devices.txt"); }
                if (System.IO.File.Exists(drvSample)) { drivers.Output = System.IO.File.ReadAllText(drvSample); report.AppendLine("USING sample-drivers.txt"); }

                report.AppendLine("enum-devices exit " + devices.ExitCode + ", " + devices.Output.Length + " chars");
                report.AppendLine("enum-drivers exit " + drivers.ExitCode + ", " + drivers.Output.Length + " chars");

                foreach (ModelConfig m in new ModelConfig[] { Tools.Espo1, Tools.Espo2 }) {
                    report.AppendLine();
                    report.AppendLine(m.Name + " (" + m.PrinterName + ")");
                    report.AppendLine("  embedded INF present: " + Tools.HasDriver(m));
                    // Lists the names of each model's embedded driver resources.
                    foreach (string f in Tools.DriverResources(m)) { report.AppendLine("  file: " + f); }

                    foreach (string q in Tools.FindQueues(m)) { report.AppendLine("  would remove queue: " + q); }
                    report.AppendLine("  print server driver installed: " + Tools.DriverInstalled(m));
                    foreach (string d in Tools.FindModelDevices(m, devices.Output)) { report.AppendLine("  would remove device: " + d); }
                    foreach (string d in Tools.FindUsbPrintDevices(m, devices.Output)) { report.AppendLine("  would remove USB print device: " + d); }
                    foreach (string k in Tools.FindDriverPackages(m, drivers.Output)) { report.AppendLine("  would remove package: " + k); }
                }

                report.AppendLine();
                // Set before the form is constructed so that its StartLog puts the log file in
                // outDir as well.
                Tools.LogDirOverride = outDir;
                using (MainForm form = new MainForm()) {
                    form.StartPosition = FormStartPosition.Manual;
                    // Placed far off-screen and kept off the taskbar so it stays out of sight,
                    // while Show and DoEvents still give it a real layout to draw.
                    form.Location = new System.Drawing.Point(-2000, -2000);
                    form.ShowInTaskbar = false;
                    form.Show();
                    Application.DoEvents();

                    report.AppendLine("Welcome panel on top: " + form.WelcomeOnTop());
                    // The welcome panel is captured before it is hidden; the advanced shot is the
                    // whole form after HideWelcome.
                    form.SnapWelcome(System.IO.Path.Combine(outDir, "screen-welcome.png"));

                    form.HideWelcome();
                    Application.DoEvents();
                    Snap(form, System.IO.Path.Combine(outDir, "screen-advanced.png"));
                    form.Close();
                }
                report.AppendLine("Screens rendered OK.");
                System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "selftest.txt"), report.ToString());
                return 0;
            } catch (Exception err) {
                // If even the failure report cannot be written, that error is swallowed and only
                // exit code 1 remains.
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "selftest.txt"), "FAILED: " + err.ToString()); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Captures the form at its outer width and height and saves the image as a PNG.
        /// </summary>
        private static void Snap(Form f, string path) {
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(f.Width, f.Height)) {
                f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
