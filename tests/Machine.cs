using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EspoDriverManager.Tests {
    // The machine the tests run on: its own HKLM, the stand-ins of stubs/bin on PATH,
    // a log folder of its own for each form.
    internal static class Machine {
        public const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";

        /// <summary>
        /// Walks up from the test binaries until stubs\bin\pnputil.exe is found. If it never is,
        /// the walk reaches a null directory and the type fails to initialize. That folder is put
        /// first on PATH.
        /// </summary>
        static Machine() {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "bin", "pnputil.exe"))) { root = Path.GetDirectoryName(root); }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Mono keeps its registry under this folder, so each run starts with an empty registry
            // of its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public static string NewFolder() {
            string dir = Path.Combine(Path.GetTempPath(), "espo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An empty SYSTEM hive: no queues, drivers, devices or packages; the spooler running.
        public static void Fresh() {
            // Passing false lets an already empty hive pass without an error.
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        }

        public static MainForm ShowForm() {
            Fresh();
            // This is set before the form exists, so everything the form logs lands in the new
            // folder and Log finds exactly one file.
            Tools.LogDirOverride = NewFolder();
            MainForm form = new MainForm();
            form.Show();
            // Lets the form's load and show handlers run before the test goes on.
            Application.DoEvents();
            return form;
        }

        public static string Log() {
            // Single throws unless exactly one log file exists.
            return File.ReadAllText(Directory.GetFiles(Tools.LogDirOverride, "ESPO-Setup-*.log").Single());
        }

        /// <summary>
        /// Searches depth-first and returns the first visible control of type T with exactly this
        /// text, or null.
        /// </summary>
        public static T Find<T>(Control parent, string text) where T : Control {
            foreach (Control c in parent.Controls) {
                if (c is T && c.Text == text && c.Visible) { return (T)c; }
                T inner = Find<T>(c, text);
                if (inner != null) { return inner; }
            }
            return null;
        }

        // Clicks the button and answers each message box it opens: Cancel where its caption
        // is cancelAt, else OK. Returns the captions in the order they came.
        public static List<string> Click(MainForm form, string button, string cancelAt = null) {
            List<string> captions = new List<string>();
            // A Forms timer ticks on the UI thread inside each message box's modal loop, so
            // PerformClick returns only after every box has been answered.
            using (Timer timer = new Timer { Interval = 50 }) {
                timer.Tick += delegate {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                    if (box == null) { return; }
                    captions.Add(box.Text);
                    // DialogResult is set before Close so the box returns this answer.
                    box.DialogResult = box.Text == cancelAt ? DialogResult.Cancel : DialogResult.OK;
                    box.Close();
                };
                timer.Start();
                Find<Button>(form, button).PerformClick();
            }
            return captions;
        }
    }
}
