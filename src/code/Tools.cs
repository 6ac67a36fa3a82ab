/*
 * Supports a printer driver manager for two printer models. It describes each model and runs
 * system tools such as pnputil and net in a hidden window, capturing their output. It picks
 * devices and driver packages out of that text by splitting it into blank-line-separated blocks
 * and matching model keywords. It also reads the spooler's registry keys to find queues and
 * installed drivers, polls until they disappear, and deletes leftover spool jobs naming those
 * queues. Embedded driver resources are extracted under ProgramData, and ExtractDriver returns the
 * INF path whether or not that resource exists, so HasDriver is the check for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EspoDriverManager
{
    /// <summary>
    /// Describes one model. Folder is both the resource subfolder and the extraction subfolder, and
    /// InfFile is matched against driver package text and joined to the extract path. PrinterName
    /// is compared with a queue's Printer Driver value and used as a driver registry key name, and
    /// IsEspo2 selects which keyword rules apply.
    /// </summary>
    internal class ModelConfig
    {
        public string Name;
        public string Folder;
        public string InfFile;
        public string PrinterName;
        public bool IsEspo2;
    }

    /// <summary>
    /// Result of Run: the exit code plus stdout and stderr lines merged, in arrival order, into one
    /// string.
    /// </summary>
    internal class RunResult
    {
        public int ExitCode;
        public string Output;
    }

    // =================================================================
    //  도구 모음
    // =================================================================
    internal static class Tools
    {
        public const string Version = "3.2.1";
        /// <summary>
        /// Embedded driver resource names start with this prefix, then the model folder and a
        /// slash; ExtractDriver strips it to build relative paths.
        /// </summary>
        public const string ResourcePrefix = "drv/";
        /// <summary>
        /// Spooler root under HKLM; Printers lists queues and holds DefaultSpoolDirectory, and
        /// Environments holds installed drivers per architecture and version.
        /// </summary>
        private const string PrintKey = @"SYSTEM\CurrentControlSet\Control\Print";

        public static string LogDirOverride;

        // ----- 모델 구성 -----
        public static readonly ModelConfig Espo1 = new ModelConfig
        {
            Name = "ESPO 1", Folder = "Driver_Files_ESPO1", InfFile = "Espo.INF",
            PrinterName = "ESPO Printer", IsEspo2 = false
        };
        public static readonly ModelConfig Espo2 = new ModelConfig
        {
            Name = "ESPO 2", Folder = "Driver_Files_ESPO2", InfFile = "ESPO-II.INF",
            PrinterName = "ESPO-II Printer", IsEspo2 = true
        };

        // ----- 윈도우 버전 -----
        public static string WindowsVersion()
        {
            // Any registry failure falls back to plain "Windows", so a string is always returned.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k == null) return "Windows";
                    // A missing value casts to null and concatenates as empty; for example, build
                    // 19041 with no DisplayVersion gives "Windows build 19041 ()".
                    return "Windows build " + (k.GetValue("CurrentBuild") as string)
                         + " (" + (k.GetValue("DisplayVersion") as string) + ")";
                }
            }
            catch { return "Windows"; }
        }

        public static bool IsAdmin()
        {
            WindowsPrincipal p = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // 32비트 프로세스가 64비트 OS에서 System32\pnputil.exe를 호출하면
        // WOW64 파일시스템 리다이렉션으로 SysWOW64(32비트용) pnputil.exe가
        // 실행됩니다. 32비트 프로세스가 64비트 System32의 pnputil.exe를
        // 호출하려면 'Sysnative' 폴더를 경유해야 합니다.
        public static string SystemTool(string exeName)
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Only a 32-bit process on a 64-bit OS is redirected, so Sysnative is tried only then;
            // if that file is absent, the System32 path below is used.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                string sysnative = Path.Combine(win, "Sysnative", exeName);
                if (File.Exists(sysnative)) return sysnative;
            }
            return Path.Combine(Environment.SystemDirectory, exeName);
        }

        // ----- 외부 명령 실행 (진단/pnputil/net용) -----
        public static RunResult Run(string exeName, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = SystemTool(exeName);
            psi.Arguments = arguments;
            // Stream redirection requires UseShellExecute false, and CreateNoWindow keeps the
            // console hidden.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            try
            {
                // Console tools write in the current culture's OEM code page, so decoding with it
                // keeps non-ASCII output readable; if that encoding cannot be obtained, the
                // default decoding stays.
                Encoding oem = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                psi.StandardOutputEncoding = oem;
                psi.StandardErrorEncoding = oem;
            }
            catch { }

            StringBuilder sb = new StringBuilder();
            // Output and error events arrive on separate threads, so appends to the shared builder
            // are serialized on this lock.
            Object gate = new Object();
            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                DataReceivedEventHandler h = (s, e) =>
                {
                    // A null Data marks the end of a stream and is not appended.
                    if (e.Data != null) { lock (gate) { sb.AppendLine(e.Data); } }
                };
                proc.OutputDataReceived += h;
                proc.ErrorDataReceived += h;
                proc.Start();
                // Both streams are drained asynchronously before waiting, so a child that fills
                // one pipe is not stalled while the other is unread.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for both async readers to hit end of
                // stream, so sb is complete when read below.
                proc.WaitForExit();
                RunResult r = new RunResult();
                r.ExitCode = proc.ExitCode;
                r.Output = sb.ToString();
                return r;
            }
        }

        // ----- Device 특정 -----
        // 모델에 속한 장치 중 'USB Printing Support'(USBPRINT) 래퍼인 USB 장치는 제외한다.
        public static List<string> FindModelDevices(ModelConfig model, string enumDevices)
        {
            List<string> result = new List<string>();
            foreach (string block in Blocks(enumDevices))
            {
                if (!IsModelBlock(model, block)) continue;
                // Takes the trimmed text after the first "Instance ID :" label; blocks without one
                // are skipped.
                string iid = FirstGroup(block, @"Instance ID\s*:\s*(.+)");
                if (iid == null) continue;
                // A USB-bus instance that is a USB printing support wrapper is excluded here and
                // reported by FindUsbPrintDevices instead; non-USB instances stay even if the
                // block mentions USBPRINT.
                if (iid.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) && IsUsbPrintBlock(block)) continue;
                result.Add(iid);
            }
            return result;
        }

        // USB Printing Support(USBPRINT) 장치 중 모델에 속한 것만.
        public static List<string> FindUsbPrintDevices(ModelConfig model, string enumDevices)
        {
            List<string> result = new List<string>();
            foreach (string block in Blocks(enumDevices))
            {
                if (!IsUsbPrintBlock(block)) continue;
                // Blocks with an excluded keyword are dropped even when they use USB printing
                // support.
                if (IsNotPrintDriver(block)) continue;
                string iid = FirstGroup(block, @"Instance ID\s*:\s*(.+)");
                if (iid == null ||
                    !iid.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) continue;
                bool matches = IsModelBlock(model, block);
                // When the model keywords fail but the instance ID contains the vendor ID string
                // in this test, the model is chosen by elimination. The second model accepts any
                // block without the plain first-model word, and the first model accepts any block
                // without the -II token. A block naming neither model therefore matches both.
                // Unlike IsModelBlock, the plain-word test here has no word boundaries.
                if (!matches && iid.IndexOf("VID_0FC8", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    bool espo2Name = block.IndexOf("ESPO-II", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool espoName  = !espo2Name && Regex.IsMatch(block, "ESPO", RegexOptions.IgnoreCase);
                    matches = model.IsEspo2 ? !espoName : !espo2Name;
                }
                if (!matches) continue;
                result.Add(iid);
            }
            return result;
        }

        // ----- Driver Package 특정 -----
        public static List<string> FindDriverPackages(ModelConfig model, string enumDrivers)
        {
            List<string> result = new List<string>();
            // Anchors the INF name as the whole value after a colon at a line end (Multiline). For
            // an InfFile of A.INF, a line ending ": a.inf" matches, but ": a.inf.bak" does not.
            string pattern = @":\s*" + Regex.Escape(model.InfFile) + @"\s*$";
            foreach (string block in Blocks(enumDrivers))
            {
                if (IsNotPrintDriver(block)) continue;
                if (!Regex.IsMatch(block, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline)) continue;
                // Only published names of the form oemN.inf, such as oem42.inf, are taken.
                string name = FirstGroup(block, @"Published Name\s*:\s*(oem\d+\.inf)");
                if (name != null) result.Add(name);
            }
            return result;
        }

        // ----- 레지스트리 큐/드라이버 탐색 -----
        private static bool Has(string text, string token)
        {
            return text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string[] Blocks(string text)
        {
            // Splits on two or more consecutive LF or CRLF breaks, so each record becomes one
            // block; a separating line that holds spaces does not split.
            return Regex.Split(text, @"(?:\r?\n){2,}");
        }

        private static string FirstGroup(string text, string pattern)
        {
            Match m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            // Returns the trimmed first group, or null with no match; (.+) stops at the newline,
            // and Trim removes a trailing carriage return.
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        private static bool IsNotPrintDriver(string text)
        {
            // Case-insensitive substring tests; a block containing any of these words is rejected
            // by every caller.
            return Has(text, "Scanner") || Has(text, "FTDI") || Has(text, "PX-Printer");
        }

        // ESPO2 모델은 "ESPO-II"만, ESPO1 모델은 "MELVAVAN" 또는 단어 "ESPO"가 있고
        // "ESPO-II"가 없는 블록과 매칭한다.
        private static bool IsModelBlock(ModelConfig model, string text)
        {
            // Excluded keywords win over model keywords.
            if (IsNotPrintDriver(text)) return false;
            if (model.IsEspo2)
                return Has(text, "ESPO-II");
            // The bounded plain word also matches inside the -II form, because a hyphen is a word
            // boundary, which is why the -II token is then ruled out.
            return (Has(text, "MELVAVAN") ||
                    Regex.IsMatch(text, @"\bESPO\b", RegexOptions.IgnoreCase)) &&
                   !Has(text, "ESPO-II");
        }

        private static bool IsUsbPrintBlock(string text)
        {
            return Has(text, "USB Printing Support") || Has(text, "USBPRINT");
        }

        /// <summary>
        /// Lists queues whose Printer Driver value equals PrinterName ignoring case, reporting each
        /// queue's Name value or, when that is empty, its subkey name.
        /// </summary>
        public static List<string> FindQueues(ModelConfig model)
        {
            List<string> hits = new List<string>();
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(
                PrintKey + @"\Printers"))
            {
                // With no Printers key, the result is an empty list rather than null.
                if (printers == null) return hits;
                foreach (string q in printers.GetSubKeyNames())
                {
                    using (RegistryKey k = printers.OpenSubKey(q))
                    {
                        if (k == null) continue;
                        string driver = k.GetValue("Printer Driver") as string;
                        if (!String.Equals(driver, model.PrinterName, StringComparison.OrdinalIgnoreCase)) continue;
                        string queueName = k.GetValue("Name") as string;
                        hits.Add(String.IsNullOrEmpty(queueName) ? q : queueName);
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// Looks for Environments\&lt;arch&gt;\Drivers\&lt;version&gt;\&lt;PrinterName&gt; under
        /// every architecture and version; the first existing key returns true.
        /// </summary>
        public static bool DriverInstalled(ModelConfig model)
        {
            using (RegistryKey envs = Registry.LocalMachine.OpenSubKey(
                PrintKey + @"\Environments"))
            {
                if (envs == null) return false;
                foreach (string arch in envs.GetSubKeyNames())
                {
                    using (RegistryKey drivers = envs.OpenSubKey(arch + @"\Drivers"))
                    {
                        if (drivers == null) continue;
                        foreach (string version in drivers.GetSubKeyNames())
                        {
                            using (RegistryKey v = drivers.OpenSubKey(version + @"\" + model.PrinterName))
                            {
                                if (v != null) return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Polls every 500 ms until no queues remain or the waited total reaches timeoutMs, then
        /// returns what is left. For example, 2000 gives at most four sleeps and five checks, while
        /// zero or a negative value gives one check.
        /// </summary>
        public static List<string> QueuesLeftAfterWait(ModelConfig model, int timeoutMs)
        {
            List<string> left = FindQueues(model);
            for (int waited = 0; left.Count > 0 && waited < timeoutMs; waited += 500)
            {
                Thread.Sleep(500);
                left = FindQueues(model);
            }
            return left;
        }

        /// <summary>
        /// Same polling as QueuesLeftAfterWait; true means the driver key still existed when time
        /// ran out.
        /// </summary>
        public static bool DriverLeftAfterWait(ModelConfig model, int timeoutMs)
        {
            bool left = DriverInstalled(model);
            for (int waited = 0; left && waited < timeoutMs; waited += 500)
            {
                Thread.Sleep(500);
                left = DriverInstalled(model);
            }
            return left;
        }

        // ----- 잔여 스풀 작업 청소 -----
        // 스풀 폴더의 .SHD에 UTF-16으로 기록된 큐 이름으로 대상 작업을 판별하여
        // .SHD/.SPL 파일을 직접 삭제한다.
        private static bool ContainsBytes(byte[] data, byte[] pattern)
        {
            if (pattern.Length == 0 || data.Length < pattern.Length) return false;
            // Compares at every offset; with 10 data bytes and a 4-byte pattern, offsets 0 through
            // 6 are tried.
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns how many .SHD jobs were deleted.
        /// </summary>
        public static int ClearJobs(List<string> queueNames)
        {
            string spoolDir = null;
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(PrintKey + @"\Printers"))
            {
                if (printers != null) spoolDir = printers.GetValue("DefaultSpoolDirectory") as string;
            }
            // A missing or empty DefaultSpoolDirectory falls back to the Windows
            // System32\spool\PRINTERS folder.
            if (String.IsNullOrEmpty(spoolDir))
            {
                spoolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                        "System32", "spool", "PRINTERS");
            }

            int cleared = 0;
            if (!Directory.Exists(spoolDir)) return cleared;
            foreach (string shd in Directory.GetFiles(spoolDir, "*.SHD"))
            {
                // An error at any step skips the job without counting it, even if its .SHD was
                // already deleted.
                try
                {
                    byte[] data = File.ReadAllBytes(shd);
                    bool hit = false;
                    foreach (string q in queueNames)
                    {
                        // Encoding.Unicode is UTF-16 little-endian, so "AB" is searched as 41 00
                        // 42 00. The test is case-sensitive and matches the name anywhere in the
                        // file.
                        if (ContainsBytes(data, Encoding.Unicode.GetBytes(q))) { hit = true; break; }
                    }
                    if (!hit) continue;
                    // The job data file shares the base name with an .SPL extension; it is deleted
                    // only if present, and the job counts once either way.
                    string spl = Path.ChangeExtension(shd, ".SPL");
                    File.Delete(shd);
                    if (File.Exists(spl)) File.Delete(spl);
                    cleared++;
                }
                catch { }
            }
            return cleared;
        }

        public static string StopSpooler()
        {
            // /y answers yes to stopping dependent services; only the captured text is returned,
            // and the exit code is dropped.
            return Run("net.exe", "stop spooler /y").Output;
        }

        public static string StartSpooler()
        {
            return Run("net.exe", "start spooler").Output;
        }

        // ----- 내장 드라이버 리소스 -----
        public static List<string> DriverResources(ModelConfig model)
        {
            List<string> result = new List<string>();
            string prefix = ResourcePrefix + model.Folder + "/";
            // Collects every embedded resource under drv/<Folder>/, ignoring case; these names
            // keep forward slashes.
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) result.Add(name);
            }
            return result;
        }

        public static bool HasDriver(ModelConfig model)
        {
            // The driver counts as present only if the model's INF itself is a resource, not
            // merely some file in its folder.
            string main = ResourcePrefix + model.Folder + "/" + model.InfFile;
            foreach (string r in DriverResources(model))
            {
                if (String.Equals(r, main, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // ----- 드라이버 리소스 추출 -----
        public static string ExtractDriver(ModelConfig model)
        {
            //  내장 드라이버 파일을 %ProgramData% 아래에 펼쳐 두고 INF 경로를 반환한다.
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Melvavan", "ESPO Printer Setup", "drivers");
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in DriverResources(model))
            {
                // Strips the prefix and converts slashes, so drv/F/sub/x.cat becomes F\sub\x.cat
                // under baseDir.
                string rel = res.Substring(ResourcePrefix.Length).Replace('/', Path.DirectorySeparatorChar);
                string dest = Path.Combine(baseDir, rel);
                // Creates any intermediate folders, and FileMode.Create overwrites files left by
                // an earlier extraction.
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                using (Stream src = asm.GetManifestResourceStream(res))
                using (FileStream dst = new FileStream(dest, FileMode.Create, FileAccess.Write))
                {
                    src.CopyTo(dst);
                }
            }
            // This path is built from the model fields, not from the files copied, so it is
            // returned even when no INF was extracted.
            return Path.Combine(baseDir, model.Folder, model.InfFile);
        }
    }
}
