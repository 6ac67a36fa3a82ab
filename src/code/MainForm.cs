/*
 * Builds a fixed-size Windows Forms window that installs or removes the printer driver for
 * whichever of the two models is selected. At startup a simplified welcome panel covers the full
 * controls. The welcome buttons hide that panel and then click the matching full-screen button, so
 * both screens run through DoInstall or DoUninstall. Those methods read the radio selection, ask
 * for confirmation, disable the buttons, run system tools through Tools, and report each step
 * through AddStatus. AddStatus writes to the on-screen box and to the log file that StartLog opens
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EspoDriverManager {
    // The one-click welcome screen and the Advanced (ESPO 1 / ESPO 2) screen.
    internal class MainForm : Form {
        /// <summary>
        /// Both radio buttons share modelGroup as their parent, so Windows Forms keeps exactly one
        /// of them checked; SelectedModel reads only radioEspo1.
        /// </summary>
        private RadioButton radioEspo1, radioEspo2;
        /// <summary>
        /// Kept as fields so SetBusy can disable them during a run and the welcome buttons can
        /// forward to them with PerformClick.
        /// </summary>
        private Button installButton, uninstallButton;
        /// <summary>
        /// Read-only multiline box that AddStatus appends to; it has to be created before the first
        /// AddStatus call in the constructor.
        /// </summary>
        private TextBox statusBox;
        /// <summary>
        /// Covers everything below the header until HideWelcome makes it invisible; nothing in this
        /// class shows it again.
        /// </summary>
        private Panel welcomePanel;
        /// <summary>
        /// Full path of the current log file, or null when no folder could be written or a later
        /// append failed; WriteLog does nothing while it is null.
        /// </summary>
        private string logPath;

        /// <summary>
        /// Shorthands for the Segoe UI fonts used across the layout; each call builds a new Font
        /// object.
        /// </summary>
        private static Font UiFont(float size, FontStyle style) { return new Font("Segoe UI", size, style); }
        private static Font UiFont(float size) { return new Font("Segoe UI", size); }

        /// <summary>
        /// Lays out every control at fixed pixel positions, then opens the log and reports admin
        /// rights and whether each model's embedded driver files are present. The groups stack at y
        /// 95, 175, 320 and 465 below the 80-pixel header, so resizing one means shifting the ones
        /// under it.
        /// </summary>
        public MainForm() {
            Text = "ESPO Driver Manager";
            Size = new Size(640, 640);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(240, 240, 240);

            // Header
            Panel header = new Panel();
            header.Location = new Point(0, 0);
            header.Size = new Size(640, 80);
            header.BackColor = Color.FromArgb(44, 62, 80);
            Controls.Add(header);

            Label headerTitle = new Label();
            headerTitle.Text = "ESPO Driver Manager";
            headerTitle.Font = UiFont(18, FontStyle.Bold);
            headerTitle.ForeColor = Color.White;
            headerTitle.Location = new Point(20, 15);
            headerTitle.AutoSize = true;
            header.Controls.Add(headerTitle);

            Label headerSubtitle = new Label();
            headerSubtitle.Text = "v" + Tools.Version + "  |  Supports ESPO 1 and ESPO 2  |  Windows 10/11";
            headerSubtitle.Font = UiFont(9);
            headerSubtitle.ForeColor = Color.FromArgb(189, 195, 199);
            headerSubtitle.Location = new Point(22, 52);
            headerSubtitle.AutoSize = true;
            header.Controls.Add(headerSubtitle);

            // Model Selection Group
            GroupBox modelGroup = new GroupBox();
            modelGroup.Text = "Select Printer Model";
            modelGroup.Font = UiFont(11, FontStyle.Bold);
            modelGroup.Location = new Point(20, 95);
            modelGroup.Size = new Size(580, 70);
            Controls.Add(modelGroup);

            radioEspo1 = new RadioButton();
            radioEspo1.Text = "ESPO 1";
            radioEspo1.Font = UiFont(11);
            radioEspo1.Location = new Point(25, 30);
            radioEspo1.Size = new Size(120, 28);
            modelGroup.Controls.Add(radioEspo1);

            radioEspo2 = new RadioButton();
            radioEspo2.Text = "ESPO 2";
            radioEspo2.Font = UiFont(11);
            radioEspo2.Location = new Point(175, 30);
            radioEspo2.Size = new Size(120, 28);
            // ESPO 2 is the default selection, which is why the welcome screen's buttons act on
            // ESPO 2 while the radio buttons are hidden.
            radioEspo2.Checked = true;
            modelGroup.Controls.Add(radioEspo2);

            // Install Group
            GroupBox installGroup = new GroupBox();
            installGroup.Text = "Install Printer Driver";
            installGroup.Font = UiFont(11, FontStyle.Bold);
            installGroup.Location = new Point(20, 175);
            installGroup.Size = new Size(580, 130);
            Controls.Add(installGroup);

            Label installInstructions = new Label();
            installInstructions.Text = "DO NOT connect the printer USB cable until the install succeeds.\r\nClick Install, wait for success, then plug in USB and power on.";
            installInstructions.Font = UiFont(9);
            installInstructions.ForeColor = Color.FromArgb(211, 84, 0);
            installInstructions.Location = new Point(15, 28);
            installInstructions.Size = new Size(550, 38);
            installGroup.Controls.Add(installInstructions);

            installButton = ActionButton("Install Driver", UiFont(11, FontStyle.Bold), new Point(15, 72),
                new Size(550, 44), Color.FromArgb(39, 174, 96));
            // Install from this screen and from the welcome button both end up here; the welcome
            // button arrives through PerformClick.
            installButton.Click += delegate { DoInstall(); };
            installGroup.Controls.Add(installButton);

            // Uninstall Group
            GroupBox uninstallGroup = new GroupBox();
            uninstallGroup.Text = "Uninstall / Recovery";
            uninstallGroup.Font = UiFont(11, FontStyle.Bold);
            uninstallGroup.Location = new Point(20, 320);
            uninstallGroup.Size = new Size(580, 130);
            Controls.Add(uninstallGroup);

            Label uninstallInstructions = new Label();
            uninstallInstructions.Text = "UNPLUG the printer USB cable before uninstalling.\r\nYou MUST restart your computer after uninstall before reinstalling.";
            uninstallInstructions.Font = UiFont(9);
            uninstallInstructions.ForeColor = Color.FromArgb(192, 57, 43);
            uninstallInstructions.Location = new Point(15, 28);
            uninstallInstructions.Size = new Size(550, 38);
            uninstallGroup.Controls.Add(uninstallInstructions);

            uninstallButton = ActionButton("Uninstall / Recovery", UiFont(11, FontStyle.Bold), new Point(15, 72),
                new Size(550, 44), Color.FromArgb(231, 76, 60));
            uninstallButton.Click += delegate { DoUninstall(); };
            uninstallGroup.Controls.Add(uninstallButton);

            // Status Group
            GroupBox statusGroup = new GroupBox();
            statusGroup.Text = "Status Log";
            statusGroup.Font = UiFont(10);
            statusGroup.Location = new Point(20, 465);
            statusGroup.Size = new Size(580, 125);
            Controls.Add(statusGroup);

            statusBox = new TextBox();
            statusBox.Multiline = true;
            statusBox.ScrollBars = ScrollBars.Vertical;
            statusBox.Font = new Font("Consolas", 9);
            statusBox.Location = new Point(15, 25);
            statusBox.Size = new Size(550, 90);
            statusBox.ReadOnly = true;
            statusBox.BackColor = Color.FromArgb(236, 240, 241);
            statusBox.ForeColor = Color.FromArgb(44, 62, 80);
            statusGroup.Controls.Add(statusBox);

            // Built after the other controls so that its BringToFront puts it above them at child
            // index 0, the position WelcomeOnTop checks.
            BuildWelcomePanel();

            // Opened before the first AddStatus so every startup message also reaches the log
            // file; the path line is skipped when no folder worked.
            StartLog();
            if (logPath != null) { AddStatus("Log file: " + logPath); }

            if (Tools.IsAdmin()) {
                AddStatus("Running as Administrator - Ready.");
            } else {
                AddStatus("WARNING: Not running as Administrator. Install/Uninstall may fail.");
            }
            // Both models are checked regardless of the selection, so a missing resource for
            // either one shows up at startup rather than only when Install is pressed.
            foreach (ModelConfig m in new ModelConfig[] { Tools.Espo1, Tools.Espo2 }) {
                if (Tools.HasDriver(m)) {
                    AddStatus(m.Name + " driver found.");
                } else {
                    AddStatus("WARNING: " + m.Name + " driver files are missing from this program.");
                }
            }
            AddStatus("Select a model above, then click Install or Uninstall.");
        }

        /// <summary>
        /// Shared style for the large colored buttons: flat, borderless, white text and a hand
        /// cursor. The caller supplies the text, font, position, size and color.
        /// </summary>
        private static Button ActionButton(string text, Font font, Point loc, Size size, Color back) {
            return new Button {
                Text = text, Font = font, Location = loc, Size = size,
                BackColor = back, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// The panel starts at y 80 so the header stays visible above it, and it is 560 pixels tall
        /// so it hides all four groups beneath.
        /// </summary>
        private void BuildWelcomePanel() {
            welcomePanel = new Panel();
            welcomePanel.Location = new Point(0, 80);
            welcomePanel.Size = new Size(640, 560);
            welcomePanel.BackColor = Color.FromArgb(240, 240, 240);
            Controls.Add(welcomePanel);

            Label title = new Label();
            // The welcome text names only ESPO 2 and matches the default radio selection; ESPO 1
            // is reached through the Advanced link.
            title.Text = "Install Your ESPO 2 Printer";
            title.Font = UiFont(16, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(44, 62, 80);
            title.Location = new Point(30, 25);
            title.AutoSize = true;
            welcomePanel.Controls.Add(title);

            Label steps = new Label();
            steps.Text = "1.  Make sure the printer USB cable is UNPLUGGED.\r\n\r\n2.  Click the green button below.\r\n\r\n3.  When it says \"success,\" plug in the USB cable and\r\n     turn the printer on.";
            steps.Font = UiFont(12);
            steps.ForeColor = Color.FromArgb(44, 62, 80);
            steps.Location = new Point(35, 80);
            steps.Size = new Size(575, 170);
            welcomePanel.Controls.Add(steps);

            Button welcomeInstall = ActionButton("INSTALL ESPO 2 DRIVER", UiFont(14, FontStyle.Bold),
                new Point(35, 250), new Size(575, 70), Color.FromArgb(39, 174, 96));
            // Hides the panel, then fires the Install button's click so DoInstall runs with the
            // current radio selection, which is ESPO 2 unless it was changed.
            welcomeInstall.Click += delegate {
                HideWelcome();
                installButton.PerformClick();
            };
            welcomePanel.Controls.Add(welcomeInstall);

            Label rule = new Label();
            rule.BorderStyle = BorderStyle.Fixed3D;
            rule.Location = new Point(35, 330);
            rule.Size = new Size(575, 2);
            welcomePanel.Controls.Add(rule);

            Label helpText = new Label();
            helpText.Text = "Printer not working, or a past install didn't finish?";
            helpText.Font = UiFont(10);
            helpText.ForeColor = Color.FromArgb(90, 90, 90);
            helpText.Location = new Point(35, 345);
            helpText.AutoSize = true;
            welcomePanel.Controls.Add(helpText);

            Button welcomeUninstall = ActionButton("UNINSTALL / RECOVERY", UiFont(12, FontStyle.Bold),
                new Point(35, 375), new Size(575, 50), Color.FromArgb(231, 76, 60));
            // Same forwarding as the install button, into DoUninstall with the current selection.
            welcomeUninstall.Click += delegate {
                HideWelcome();
                uninstallButton.PerformClick();
            };
            welcomePanel.Controls.Add(welcomeUninstall);

            LinkLabel advanced = new LinkLabel();
            advanced.Text = "Advanced (ESPO 1) >";
            advanced.Font = UiFont(9);
            advanced.Location = new Point(450, 445);
            advanced.Size = new Size(160, 22);
            // The Advanced link only hides the panel, which exposes the radio buttons so ESPO 1
            // can be chosen.
            advanced.LinkClicked += delegate { HideWelcome(); };
            welcomePanel.Controls.Add(advanced);

            welcomePanel.BringToFront();
        }

        /// <summary>
        /// Hiding is one-way for this form.
        /// </summary>
        public void HideWelcome() {
            welcomePanel.Visible = false;
        }

        /// <summary>
        /// True only while the panel is visible and first in the form's child order, which means it
        /// is drawn above the groups; the self-test reports this value.
        /// </summary>
        public bool WelcomeOnTop() {
            return welcomePanel.Visible && Controls.GetChildIndex(welcomePanel) == 0;
        }

        /// <summary>
        /// Renders only the welcome panel, at 640 by 560, to a PNG at the given path; the bitmap is
        /// disposed once it is saved.
        /// </summary>
        public void SnapWelcome(string path) {
            using (Bitmap bmp = new Bitmap(welcomePanel.Width, welcomePanel.Height)) {
                welcomePanel.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        // ---------------- status + log ----------------
        private void AddStatus(string message) {
            // Null, empty and whitespace-only messages are dropped, so tool output with nothing in
            // it adds no blank line. For example, "  done " at 14:05:09 becomes "[14:05:09] done"
            // in both the box and the log.
            if (message == null) { return; }
            message = message.Trim();
            if (message.Length == 0) { return; }
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
            // ScrollToCaret keeps the newest line in view.
            statusBox.AppendText(line + "\r\n");
            statusBox.ScrollToCaret();
            WriteLog(line);
            // The install and uninstall steps run synchronously on the UI thread, so pumping
            // messages here lets the box repaint between the long tool calls.
            Application.DoEvents();
        }

        /// <summary>
        /// Tries each candidate folder in order: the override if set, a shared folder under the
        /// common application data path, then the temp folder. The first folder where both creating
        /// the directory and writing the header line succeed becomes logPath; any exception moves
        /// on to the next one. If all of them fail, logPath stays null. The file name carries the
        /// start time to the second, so two starts within the same second append to one file.
        /// </summary>
        private void StartLog() {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string[] spots = new string[] {
                Tools.LogDirOverride,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Melvavan", "ESPO Printer Setup", "logs"),
                Path.GetTempPath()
            };
            foreach (string spot in spots) {
                // An unset override is skipped and the standard folders are tried instead.
                if (string.IsNullOrEmpty(spot)) { continue; }
                try {
                    Directory.CreateDirectory(spot);
                    string file = Path.Combine(spot, "ESPO-Setup-" + stamp + ".log");
                    File.AppendAllText(file, "ESPO Printer Setup v" + Tools.Version + "  " +
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " +
                        Tools.WindowsVersion() + (Environment.Is64BitOperatingSystem ? "  64-bit\r\n" : "  32-bit\r\n"));
                    logPath = file;
                    return;
                } catch { }
            }
        }

        /// <summary>
        /// A failed append clears logPath, so after one error the rest of the run logs only to the
        /// screen rather than retrying and failing on every line.
        /// </summary>
        private void WriteLog(string line) {
            if (logPath == null) { return; }
            try { File.AppendAllText(logPath, line + "\r\n"); } catch { logPath = null; }
        }

        // ---------------- install / uninstall ----------------
        private ModelConfig SelectedModel() {
            // Returns ESPO 2 whenever ESPO 1 is not checked.
            return radioEspo1.Checked ? Tools.Espo1 : Tools.Espo2;
        }

        /// <summary>
        /// True only when the user presses OK; Cancel or closing the box gives false.
        /// </summary>
        private bool Confirm(string text, string caption) {
            return MessageBox.Show(this, text, caption, MessageBoxButtons.OKCancel,
                MessageBoxIcon.Exclamation) == DialogResult.OK;
        }

        /// <summary>
        /// Disables both action buttons during a run so a second click cannot start an overlapping
        /// operation. It then pumps messages so the disabled state is drawn before the long work
        /// begins.
        /// </summary>
        private void SetBusy(bool busy) {
            installButton.Enabled = !busy;
            uninstallButton.Enabled = !busy;
            Application.DoEvents();
        }

        /// <summary>
        /// Checks the embedded files and gets the unplugged-cable confirmation before touching the
        /// system, then extracts the selected model's INF and passes it to pnputil to add and
        /// install the driver. Both early returns come before SetBusy(true), so the buttons are
        /// never left disabled.
        /// </summary>
        private void DoInstall() {
            ModelConfig model = SelectedModel();
            AddStatus("Selected model: " + model.Name);

            if (!Tools.HasDriver(model)) {
                AddStatus("ERROR: Driver files for " + model.Name + " are missing from this program.");
                MessageBox.Show(this, "Driver files for " + model.Name + " are missing from this program.\nDownload a fresh copy of ESPO Printer Setup.", "Missing Files", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!Confirm("Is the " + model.Name + " printer USB cable DISCONNECTED?\n\nClick OK only if the cable is NOT plugged in.", "Confirm USB Status")) {
                AddStatus("Install cancelled by user.");
                return;
            }

            SetBusy(true);
            AddStatus("Starting " + model.Name + " driver installation...");
            try {
                string infPath = Tools.ExtractDriver(model);
                // The INF path is quoted so that a path containing spaces stays one argument.
                RunResult result = Tools.Run("pnputil.exe", "/add-driver \"" + infPath + "\" /install");
                AddStatus(result.Output);

                // Exit codes 0 and 3010 both count as success. With 3010 the restart line is
                // logged and a restart note is placed ahead of the connection steps in the dialog.
                // Any other code, for example 1, leads to the warning with the recovery advice.
                if (result.ExitCode == 0 || result.ExitCode == 3010) {
                    AddStatus("SUCCESS - " + model.Name + " driver installed.");
                    string restartNote = "";
                    if (result.ExitCode == 3010) {
                        AddStatus("Windows reports a restart is required. Restart before connecting the printer.");
                        restartNote = "Windows needs a restart first. Restart the computer, then:\n";
                    }
                    MessageBox.Show(this,
                        model.Name + " driver installed successfully!\n\n" + restartNote +
                        "Now:\n1. Connect the " + model.Name + " USB cable\n2. Turn on the printer\n3. Windows will detect and configure it automatically",
                        "Installation Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else {
                    AddStatus("pnputil returned exit code " + result.ExitCode);
                    AddStatus("If install failed, try Uninstall/Recovery first, restart, then install again.");
                    MessageBox.Show(this,
                        "Driver install may have failed (exit code " + result.ExitCode + ").\n\nCheck the status log for details.\nIf needed, use Uninstall/Recovery, restart, then try again.",
                        "Install Result", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception ex) {
                // Any exception from extraction or from the tool run is logged and shown, and the
                // method still falls through to SetBusy(false).
                AddStatus("ERROR: " + ex.Message);
                MessageBox.Show(this, "An error occurred:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            SetBusy(false);
        }

        /// <summary>
        /// Removes the selected model in five ordered passes: printer queues, the model's
        /// unspecified devices, USB printing support devices, the print server driver, and the
        /// driver store packages. Queue, driver and package removal each get one retry around a
        /// Print Spooler restart, and what survives that retry is held in stuck, driverLeft and
        /// packagesLeft for the final report. Nothing runs until both confirmations are accepted.
        /// </summary>
        private void DoUninstall() {
            ModelConfig model = SelectedModel();
            AddStatus("Selected model: " + model.Name);

            if (!Confirm("Is the " + model.Name + " printer USB cable DISCONNECTED?\n\nClick OK only if the cable is UNPLUGGED.", "Confirm USB Status")) {
                AddStatus("Uninstall cancelled by user.");
                return;
            }

            // A second confirmation, separate from the cable check; cancelling either one logs the
            // same message and changes nothing.
            if (!Confirm("After uninstall you MUST restart your computer before reinstalling.\n\nContinue?", "Restart Required")) {
                AddStatus("Uninstall cancelled by user.");
                return;
            }

            SetBusy(true);
            AddStatus("Starting " + model.Name + " driver removal...");

            try {
                // Step 1: printer queues that use this driver
                AddStatus("Step 1: Searching for printer queues that use the '" + model.PrinterName + "' driver...");
                List<string> queues = Tools.FindQueues(model);
                foreach (string queue in queues) {
                    AddStatus("Removing printer queue '" + queue + "'...");
                    // printui /dl deletes the named printer and /q keeps it silent; the name is
                    // quoted because queue names can contain spaces.
                    AddStatus(Tools.Run("printui.exe", "/dl /n \"" + queue + "\" /q").Output);
                }
                if (queues.Count == 0) { AddStatus("No printer queue uses this driver (OK)."); }

                // The queues can survive past the remove call, usually because of a
                // stuck print job. Retry after clearing the jobs.
                List<string> stuck = Tools.QueuesLeftAfterWait(model, 5000);
                // stuck holds the queues still found by QueuesLeftAfterWait with a wait of 5000.
                // When it is empty the recovery block is skipped, and stuck stays empty for the
                // final check.
                if (stuck.Count > 0) {
                    AddStatus("A queue is still present, usually because of a stuck print job.");
                    AddStatus("Stopping the Print Spooler and clearing that queue's jobs...");
                    AddStatus(Tools.StopSpooler());
                    // ClearJobs runs between StopSpooler and StartSpooler, and the text each of
                    // these returns goes to the log.
                    int removed = Tools.ClearJobs(stuck);
                    AddStatus("Stuck print jobs removed: " + removed);
                    AddStatus(Tools.StartSpooler());

                    // Queues are looked up again rather than reusing stuck, so a queue that has
                    // gone away in the meantime is not deleted a second time.
                    foreach (string queue in Tools.FindQueues(model)) {
                        AddStatus("Removing printer queue '" + queue + "' again...");
                        AddStatus(Tools.Run("printui.exe", "/dl /n \"" + queue + "\" /q").Output);
                    }

                    // This second result replaces the first and is the one the completeness check
                    // at the end sees.
                    stuck = Tools.QueuesLeftAfterWait(model, 5000);
                    foreach (string queue in stuck) {
                        AddStatus("WARNING: could not remove printer queue '" + queue + "'.");
                    }
                }

                // Step 2: unspecified PnP devices
                AddStatus("Step 2: Searching for unspecified " + model.Name + " device...");
                // The device list is captured once and both Step 2 and Step 3 parse this same
                // text, so a device removed in Step 2 still appears in the text Step 3 reads.
                string devicesOutput = Tools.Run("pnputil.exe", "/enum-devices").Output;
                List<string> deviceIds = Tools.FindModelDevices(model, devicesOutput);
                foreach (string devId in deviceIds) {
                    AddStatus("Found device: " + devId);
                    AddStatus("Removing device...");
                    // Device IDs are quoted so any spaces or special characters reach pnputil as
                    // one argument.
                    AddStatus(Tools.Run("pnputil.exe", "/remove-device \"" + devId + "\"").Output);
                }
                if (deviceIds.Count == 0) { AddStatus("No unspecified " + model.Name + " device found (OK)."); }

                // Step 3: Microsoft USB Printing Support
                AddStatus("Step 3: Searching for USB Printing Support device...");
                List<string> usbIds = Tools.FindUsbPrintDevices(model, devicesOutput);
                foreach (string usbId in usbIds) {
                    AddStatus("Found USB Printing Support: " + usbId);
                    AddStatus("Removing USB Printing Support device...");
                    AddStatus(Tools.Run("pnputil.exe", "/remove-device \"" + usbId + "\"").Output);
                }
                if (usbIds.Count == 0) { AddStatus("No USB Printing Support device found (OK - may not be connected)."); }

                // Step 4: driver from the print server. If the first attempt leaves
                // the driver in use, restart the Print Spooler and try again.
                AddStatus("Step 4: Removing driver from print server...");
                // driverLeft starts as whether the driver is installed at all. If it is not, the
                // step only logs that, and the flag stays false for the final check.
                bool driverLeft = Tools.DriverInstalled(model);
                if (driverLeft) {
                    // printui /dd deletes the print server driver by its model name, quietly
                    // because of /q.
                    AddStatus(Tools.Run("printui.exe", "/dd /m \"" + model.PrinterName + "\" /q").Output);
                    // A wait of 3000 here, against 5000 for queues; the value after the retry is
                    // the one reported.
                    driverLeft = Tools.DriverLeftAfterWait(model, 3000);
                    if (driverLeft) {
                        AddStatus("Driver is still in use. Restarting the Print Spooler and trying again...");
                        AddStatus(Tools.StopSpooler());
                        AddStatus(Tools.StartSpooler());
                        AddStatus(Tools.Run("printui.exe", "/dd /m \"" + model.PrinterName + "\" /q").Output);
                        driverLeft = Tools.DriverLeftAfterWait(model, 3000);
                    }
                    if (driverLeft) {
                        AddStatus("WARNING: Windows did not remove the print server driver.");
                    } else {
                        AddStatus("Print server driver removed.");
                    }
                } else {
                    AddStatus("Print server driver is already gone (OK).");
                }

                // Step 5: driver package(s) from the driver store
                AddStatus("Step 5: Searching for staged " + model.Name + " driver packages...");
                // Package names come from whatever FindDriverPackages extracts from the
                // enum-drivers output and are passed unquoted to /delete-driver with /uninstall
                // /force.
                List<string> packages = Tools.FindDriverPackages(model, Tools.Run("pnputil.exe", "/enum-drivers").Output);
                foreach (string pkg in packages) {
                    AddStatus("Found " + model.Name + " driver package: " + pkg);
                    AddStatus("Removing " + pkg + " ...");
                    AddStatus(Tools.Run("pnputil.exe", "/delete-driver " + pkg + " /uninstall /force").Output);
                }
                if (packages.Count == 0) { AddStatus("No staged " + model.Name + " driver packages found (may already be removed)."); }

                // A package still in use after the first delete gets a spooler restart
                // and a second delete.
                List<string> packagesLeft = Tools.FindDriverPackages(model, Tools.Run("pnputil.exe", "/enum-drivers").Output);
                // The driver store is enumerated again after the deletes, so packagesLeft reflects
                // the real state; it is also empty when nothing was found in the first place.
                if (packagesLeft.Count > 0) {
                    // Only the packages still present are retried, after a spooler restart.
                    AddStatus("A driver package is still in use. Restarting the Print Spooler and trying again...");
                    AddStatus(Tools.StopSpooler());
                    AddStatus(Tools.StartSpooler());
                    foreach (string pkg in packagesLeft) {
                        AddStatus("Removing " + pkg + " again...");
                        AddStatus(Tools.Run("pnputil.exe", "/delete-driver " + pkg + " /uninstall /force").Output);
                    }
                    packagesLeft = Tools.FindDriverPackages(model, Tools.Run("pnputil.exe", "/enum-drivers").Output);
                    foreach (string pkg in packagesLeft) {
                        AddStatus("WARNING: Windows did not remove driver package " + pkg + ".");
                    }
                }
                // Logged only when packages existed at first and none remain after the deletes and
                // any retry.
                if (packages.Count > 0 && packagesLeft.Count == 0) { AddStatus("Driver package removed."); }

                // A leftover from any of the queue, print server driver or package passes leads to
                // the incomplete report. The dialog lists only the kinds that remain and adds the
                // log path while logging works. SetBusy(false) is called here because this return
                // skips the call at the end of the method.
                if (stuck.Count > 0 || driverLeft || packagesLeft.Count > 0) {
                    AddStatus("----------------------------------------");
                    AddStatus(model.Name + " removal is NOT complete.");
                    AddStatus("NEXT STEPS:");
                    AddStatus("  1. Keep the USB cable UNPLUGGED");
                    AddStatus("  2. RESTART your computer");
                    AddStatus("  3. Run Uninstall / Recovery again");
                    AddStatus("  4. If this message repeats, contact Melvavan Glass USA support");
                    MessageBox.Show(this,
                        "Windows did not remove everything for the " + model.Name + ".\n\n" +
                        (stuck.Count > 0 ? "A printer queue is still installed.\n" : "") +
                        (driverLeft ? "The printer driver is still installed.\n" : "") +
                        (packagesLeft.Count > 0 ? "The driver package is still in the Windows driver store.\n" : "") +
                        "\n1. Keep the printer USB cable unplugged\n2. Restart your computer\n3. Run Uninstall / Recovery again\n\nIf this message repeats, contact Melvavan Glass USA support." +
                        (logPath != null ? "\n\nA log of this run was saved to:\n" + logPath : ""),
                        "Removal Not Complete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetBusy(false);
                    return;
                }

                // Reached only when all three leftover checks are clean.
                AddStatus("----------------------------------------");
                AddStatus(model.Name + " uninstall / recovery complete.");
                AddStatus("NEXT STEPS:");
                AddStatus("  1. Turn OFF the printer");
                AddStatus("  2. Keep the USB cable UNPLUGGED");
                AddStatus("  3. RESTART your computer NOW");
                AddStatus("  4. After reboot, run Install Driver");
                AddStatus("  5. THEN connect USB and power on printer");
                MessageBox.Show(this,
                    model.Name + " driver removal complete.\n\nYOU MUST RESTART YOUR COMPUTER NOW.\n\nAfter restart:\n1. Keep printer OFF and unplugged\n2. Run Install Driver\n3. Then connect USB and power on printer",
                    "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (Exception ex) {
                // Same handling as in DoInstall: log, show, then reach SetBusy(false) below.
                AddStatus("ERROR: " + ex.Message);
                MessageBox.Show(this, "An error occurred:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            SetBusy(false);
        }
    }
}
