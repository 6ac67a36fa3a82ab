using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EspoDriverManager.Tests {
    // The machine the tests run on: its own HKLM, a log folder of its own for each form.
    internal static class Machine {
        public const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";

        static Machine() {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public static string NewFolder() {
            string dir = Path.Combine(Path.GetTempPath(), "espo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An empty SYSTEM hive: no queues, drivers, devices or packages; the spooler running.
        public static void Fresh() {
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        }

        public static MainForm ShowForm() {
            Fresh();
            Tools.LogDirOverride = NewFolder();
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static string Log() {
            return File.ReadAllText(Directory.GetFiles(Tools.LogDirOverride, "ESPO-Setup-*.log").Single());
        }
    }
}
