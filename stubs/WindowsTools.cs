// Stand-in for the Windows host's pnputil.exe, printui.exe and net.exe, which cannot be had
// off Windows. One program, run under each of the three names; it answers only the calls that
// ESPO Printer Setup makes, and keeps the machine's state in the registry's HKLM, where the
// program itself reads it (under Mono: the folder that MONO_REGISTRY_PATH names).
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace WindowsTools {
    /// <summary>
    /// Acts as one of three Windows tools, chosen by the name it runs under, and turns each call it
    /// recognises into reads and writes of HKLM keys that stand for the driver store, the device
    /// tree, the print queues and drivers, and the spooler's state. Any call it does not recognise
    /// prints an error and returns 87.
    /// </summary>
    internal static class Program {
        private const string DriverStore = @"SYSTEM\DriverDatabase\DriverInfFiles";
        private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";
        private const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";
        // The spooler's state; Windows keeps it in the service manager, which has no stand-in.
        private const string SpoolerKey = @"SYSTEM\CurrentControlSet\Services\Spooler";

        private static int Main(string[] args) {
            string tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string what = args.Length > 1 ? args[1] : null;
            if (tool == "pnputil") {
                Console.WriteLine("Microsoft PnP Utility");
                Console.WriteLine();
                // Only the first two arguments are read, so switches such as /install or /subdirs,
                // which the real pnputil acts on, are silently ignored here.
                if (verb == "/add-driver" && what != null) { return AddDriver(what); }
                if (verb == "/enum-drivers") { return EnumDrivers(); }
                if (verb == "/delete-driver" && what != null) { return DeleteDriverPackage(what); }
                if (verb == "/enum-devices") { return EnumDevices(); }
                if (verb == "/remove-device" && what != null) { return RemoveDevice(what); }
            } else if (tool == "printui" && args.Length > 2) {
                if (verb == "/dl" && args[1] == "/n") { return DeleteQueue(args[2]); }
                if (verb == "/dd" && args[1] == "/m") { return DeletePrinterDriver(args[2]); }
            } else if (tool == "net" && String.Equals(what, "spooler", StringComparison.OrdinalIgnoreCase)) {
                if (verb == "stop") { return SetSpooler(false); }
                if (verb == "start") { return SetSpooler(true); }
            }
            Console.Error.WriteLine(tool + ": this stand-in does not answer: " + String.Join(" ", args));
            return 87;
        }

        // ---------------- pnputil: driver store ----------------
        private static int AddDriver(string inf) {
            Console.WriteLine("Adding driver package:  " + Path.GetFileName(inf));
            string cls = null, provider = null;
            try {
                bool inVersion = false;
                foreach (string raw in File.ReadAllLines(inf)) {
                    string line = raw.Split(';')[0].Trim();
                    if (line.StartsWith("[")) { inVersion = String.Equals(line, "[Version]", StringComparison.OrdinalIgnoreCase); continue; }
                    int eq = line.IndexOf('=');
                    if (!inVersion || eq < 0) { continue; }
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim().Trim('"');
                    if (String.Equals(key, "Class", StringComparison.OrdinalIgnoreCase)) { cls = value; }
                    if (String.Equals(key, "Provider", StringComparison.OrdinalIgnoreCase)) { provider = value; }
                }
                if (cls == null || provider == null) { throw new InvalidDataException("Invalid INF passed as parameter."); }
            } catch (Exception err) {
                Console.WriteLine("Failed to add driver package: " + err.Message);
                return 2;
            }
            // The real pnputil copies the package's files into the driver store; this stub copies
            // nothing and only records these three values under the first free oemN.inf name.
            using (RegistryKey store = Registry.LocalMachine.CreateSubKey(DriverStore)) {
                int n = 1;
                while (Array.IndexOf(store.GetSubKeyNames(), "oem" + n + ".inf") >= 0) { n++; }
                using (RegistryKey pkg = store.CreateSubKey("oem" + n + ".inf")) {
                    pkg.SetValue("Original Name", Path.GetFileName(inf));
                    pkg.SetValue("Provider Name", provider);
                    pkg.SetValue("Class Name", cls);
                }
                Console.WriteLine("Driver package added successfully.");
                Console.WriteLine("Published Name:         oem" + n + ".inf");
            }
            return 0;
        }

        private static int EnumDrivers() {
            using (RegistryKey store = Registry.LocalMachine.OpenSubKey(DriverStore)) {
                if (store == null) { return 0; }
                foreach (string name in store.GetSubKeyNames()) {
                    using (RegistryKey pkg = store.OpenSubKey(name)) {
                        Console.WriteLine("Published Name:     " + name);
                        foreach (string field in new string[] { "Original Name", "Provider Name", "Class Name" }) {
                            Console.WriteLine((field + ":").PadRight(20) + pkg.GetValue(field));
                        }
                        Console.WriteLine();
                    }
                }
            }
            return 0;
        }

        private static int DeleteDriverPackage(string name) {
            using (RegistryKey store = Registry.LocalMachine.OpenSubKey(DriverStore, true)) {
                if (store == null || store.OpenSubKey(name) == null) {
                    Console.WriteLine("Failed to delete driver package: The system cannot find the file specified.");
                    return 2;
                }
                // The real pnputil refuses to delete a package that an installed device still uses
                // unless /force is given; this stub deletes the key with no such check.
                store.DeleteSubKeyTree(name);
            }
            Console.WriteLine("Driver package deleted successfully.");
            return 0;
        }

        // ---------------- pnputil: devices ----------------
        private static int EnumDevices() {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(EnumKey)) {
                if (root != null) { ListDevices(root, ""); }
            }
            return 0;
        }

        // A key with a DeviceDesc value is a device; its path below Enum is its instance ID.
        private static void ListDevices(RegistryKey key, string path) {
            if (key.GetValue("DeviceDesc") != null) {
                Console.WriteLine("Instance ID:                " + path);
                Console.WriteLine("Device Description:         " + key.GetValue("DeviceDesc"));
                Console.WriteLine("Class Name:                 " + key.GetValue("Class"));
                Console.WriteLine("Manufacturer Name:          " + key.GetValue("Mfg"));
                Console.WriteLine("Driver Name:                " + key.GetValue("Driver"));
                Console.WriteLine();
            }
            foreach (string sub in key.GetSubKeyNames()) {
                using (RegistryKey child = key.OpenSubKey(sub)) {
                    ListDevices(child, path.Length == 0 ? sub : path + @"\" + sub);
                }
            }
        }

        private static int RemoveDevice(string instanceId) {
            Console.WriteLine("Removing device:  " + instanceId);
            using (RegistryKey device = Registry.LocalMachine.OpenSubKey(EnumKey + @"\" + instanceId)) {
                if (device == null || device.GetValue("DeviceDesc") == null) {
                    Console.WriteLine("Failed to remove device: The system cannot find the file specified.");
                    return 2;
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(EnumKey + @"\" + instanceId);
            Console.WriteLine("Device removed successfully.");
            return 0;
        }

        // ---------------- printui ----------------
        private static int DeleteQueue(string queue) {
            if (!SpoolerRunning()) { return Refuse("Unable to remove printer: the Print Spooler is not running."); }
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(PrintKey + @"\Printers", true)) {
                string found = null;
                foreach (string q in printers == null ? new string[0] : printers.GetSubKeyNames()) {
                    using (RegistryKey k = printers.OpenSubKey(q)) {
                        string name = k.GetValue("Name") as string;
                        if (String.Equals(String.IsNullOrEmpty(name) ? q : name, queue, StringComparison.OrdinalIgnoreCase)) { found = q; }
                    }
                }
                if (found == null) { return Refuse("Unable to remove printer: the printer name is invalid."); }
                if (HasJob(printers.GetValue("DefaultSpoolDirectory") as string, queue)) {
                    return Refuse("Unable to remove printer: a print job of '" + queue + "' is still in the spool folder.");
                }
                printers.DeleteSubKeyTree(found);
            }
            return 0;
        }

        // A job is a .SHD file of the spool folder whose UTF-16 text names the queue.
        private static bool HasJob(string spoolDir, string queue) {
            if (String.IsNullOrEmpty(spoolDir) || !Directory.Exists(spoolDir)) { return false; }
            foreach (string shd in Directory.GetFiles(spoolDir, "*.SHD")) {
                byte[] data = File.ReadAllBytes(shd);
                for (int start = 0; start < 2 && start < data.Length; start++) {
                    if (Encoding.Unicode.GetString(data, start, data.Length - start).Contains(queue)) { return true; }
                }
            }
            return false;
        }

        private static int DeletePrinterDriver(string driver) {
            if (!SpoolerRunning()) { return Refuse("Unable to remove driver: the Print Spooler is not running."); }
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(PrintKey + @"\Printers")) {
                foreach (string q in printers == null ? new string[0] : printers.GetSubKeyNames()) {
                    using (RegistryKey k = printers.OpenSubKey(q)) {
                        if (String.Equals(k.GetValue("Printer Driver") as string, driver, StringComparison.OrdinalIgnoreCase)) {
                            return Refuse("Unable to remove driver: it is in use by a printer.");
                        }
                    }
                }
            }
            int removed = 0;
            using (RegistryKey envs = Registry.LocalMachine.OpenSubKey(PrintKey + @"\Environments")) {
                foreach (string arch in envs == null ? new string[0] : envs.GetSubKeyNames()) {
                    using (RegistryKey drivers = envs.OpenSubKey(arch + @"\Drivers", true)) {
                        foreach (string version in drivers == null ? new string[0] : drivers.GetSubKeyNames()) {
                            using (RegistryKey v = drivers.OpenSubKey(version, true)) {
                                if (v.OpenSubKey(driver) == null) { continue; }
                                v.DeleteSubKeyTree(driver);
                                removed++;
                            }
                        }
                    }
                }
            }
            return removed > 0 ? 0 : Refuse("Unable to remove driver: the printer driver is unknown.");
        }

        private static int Refuse(string message) {
            Console.WriteLine(message);
            return 1;
        }

        // ---------------- net ----------------
        private static bool SpoolerRunning() {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(SpoolerKey)) {
                return k == null || !"Stopped".Equals(k.GetValue("State"));
            }
        }

        private static int SetSpooler(bool run) {
            if (SpoolerRunning() == run) {
                Console.WriteLine(run ? "The requested service has already been started." : "The Print Spooler service is not started.");
                Console.WriteLine();
                Console.WriteLine("More help is available by typing NET HELPMSG " + (run ? "2182." : "3521."));
                return 2;
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SpoolerKey)) {
                k.SetValue("State", run ? "Running" : "Stopped");
            }
            Console.WriteLine("The Print Spooler service is " + (run ? "starting." : "stopping."));
            Console.WriteLine("The Print Spooler service was " + (run ? "started" : "stopped") + " successfully.");
            return 0;
        }
    }
}
