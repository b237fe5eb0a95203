/*
 * Decides whether a USB-to-serial driver for one chip family is installed on Windows by trying
 * four sources in a fixed order and returning the first hit. The sources are: named service keys
 * under the registry Services key whose ImagePath is an existing .sys file; a scan of every
 * service key for a matching .sys name; WMI signed-driver records matched by device or INF name;
 * and WMI PnP devices matched by vendor ID or name that have a bound service. ProbeCh340 and
 * ProbeCp210x only supply the lists each family uses. Read errors are caught and treated as no
 * match, so the probe falls through to the next source. Off Windows nothing is queried and
 * SupportedPlatform is false.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace QuaroTro.Backend.Services
{
    /// <summary>
    /// USB 转串口（虚拟 COM）驱动探测：依次检查已知服务注册表、服务 .sys 路径扫描、WMI 签名驱动和 PnP 设备。
    /// </summary>
    public static class UsbSerialDriverProbe
    {
        private const string ServicesRegistryPath = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Fields are filled differently per source. ImagePath holds the normalized .sys path for
        /// both registry sources, the INF name for signed-driver and the PNPDeviceID for
        /// pnp-device. SysFileExists is true in every Installed result, though only the registry
        /// sources checked a file. ServiceName is empty for the two WMI sources, and DisplayVersion
        /// is set only by registry-service and signed-driver.
        /// </summary>
        public sealed class DriverProbeResult
        {
            public bool Installed { get; set; }
            public string ServiceName { get; set; }
            public string ImagePath { get; set; }
            public bool SysFileExists { get; set; }
            public string DisplayVersion { get; set; }
            public bool SupportedPlatform { get; set; }
            /// <summary>registry-service | registry-scan | signed-driver | pnp-device</summary>
            public string DetectionMethod { get; set; }
            public string MatchedDetail { get; set; }
        }

        /// <summary>
        /// Looked up by exact key name in this order; the first one whose .sys file exists wins.
        /// </summary>
        private static readonly string[] Ch340ServiceNames = new[]
        {
            "CH341SER",
            "CH341SER_A64",
            "CH343SER_A64",
            "CH340",
            "CH341",
            "CH343",
            "CH9102",
        };

        private static readonly string[] Cp210xServiceNames = new[]
        {
            "silabser",
            "CP210x",
            "SiUSBXp",
        };

        /// <summary>
        /// A token matches when it equals the ImagePath file name or appears anywhere in the full
        /// path, ignoring case.
        /// </summary>
        private static readonly string[] Ch340SysTokens = new[]
        {
            "ch341ser.sys",
            "ch341s64.sys",
            "ch343s64.sys",
            "ch340.sys",
            "ch341.sys",
            "ch343.sys",
            "ch9102.sys",
        };

        private static readonly string[] Cp210xSysTokens = new[]
        {
            "silabser.sys",
            "cp210x.sys",
            "siusbxp.sys",
        };

        /// <summary>
        /// The first keyword array is matched against signed-driver device names and PnP device
        /// names, the second against INF names, and the last string is searched for in PNPDeviceID.
        /// </summary>
        public static DriverProbeResult ProbeCh340()
        {
            return ProbeUsbSerialDriver(
                Ch340ServiceNames,
                Ch340SysTokens,
                new[] { "CH340", "CH341", "CH343", "CH9102", "USB-SERIAL CH340", "WCH USB" },
                new[] { "ch340", "ch341", "ch343", "wch.cn", "ch341ser", "ch9102" },
                "VID_1A86");
        }

        public static DriverProbeResult ProbeCp210x()
        {
            return ProbeUsbSerialDriver(
                Cp210xServiceNames,
                Cp210xSysTokens,
                new[] { "CP210", "Silicon Labs" },
                new[] { "cp210", "silabser", "silicon labs", "si_usb" },
                "VID_10C4");
        }

        private static DriverProbeResult ProbeUsbSerialDriver(
            string[] serviceNames,
            string[] sysTokens,
            string[] signedDeviceKeywords,
            string[] signedInfKeywords,
            string pnpVidToken)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return NotSupported();

            // Each later source runs only when every earlier one returned null.
            var byService = ProbeKnownServices(serviceNames);
            if (byService != null)
                return byService;

            var byScan = ProbeAllServicesBySysTokens(sysTokens);
            if (byScan != null)
                return byScan;

            var bySigned = ProbeSignedDrivers(signedDeviceKeywords, signedInfKeywords);
            if (bySigned != null)
                return bySigned;

            var byPnp = ProbePnPEntity(pnpVidToken, signedDeviceKeywords);
            if (byPnp != null)
                return byPnp;

            // Reached only when all four sources found nothing on Windows, which tells callers
            // that the check did run.
            return new DriverProbeResult
            {
                Installed = false,
                SupportedPlatform = true,
            };
        }

        private static DriverProbeResult NotSupported()
        {
            return new DriverProbeResult
            {
                Installed = false,
                SupportedPlatform = false,
            };
        }

        private static DriverProbeResult ProbeKnownServices(string[] serviceNames)
        {
            foreach (var serviceName in serviceNames)
            {
                var service = TryProbeServiceKey(serviceName);
                if (service != null)
                    return service;
            }

            return null;
        }

        private static DriverProbeResult TryProbeServiceKey(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
                return null;

            var servicePath = ServicesRegistryPath + @"\" + serviceName;
            try
            {
                // Opened read-only; a missing service key gives null, and the next name is tried.
                using (var key = Registry.LocalMachine.OpenSubKey(servicePath))
                {
                    if (key == null)
                        return null;

                    // A missing or non-string ImagePath becomes empty, which IsExistingSysFile
                    // rejects, so a leftover key without a driver file does not count as
                    // installed.
                    var imagePathRaw = key.GetValue("ImagePath") as string ?? string.Empty;
                    var imagePath = NormalizeDriverImagePath(imagePathRaw);
                    if (!IsExistingSysFile(imagePath))
                        return null;

                    return new DriverProbeResult
                    {
                        Installed = true,
                        ServiceName = serviceName,
                        ImagePath = imagePath,
                        SysFileExists = true,
                        DisplayVersion = (key.GetValue("DisplayVersion") as string ?? string.Empty).Trim(),
                        SupportedPlatform = true,
                        DetectionMethod = "registry-service",
                        MatchedDetail = serviceName,
                    };
                }
            }
            catch (Exception ex)
            {
                // Errors such as denied registry access are logged and treated as a miss for this
                // name only.
                Console.WriteLine($"✗ 读取串口驱动服务注册表失败 ({serviceName}): {ex.Message}");
                return null;
            }
        }

        private static DriverProbeResult ProbeAllServicesBySysTokens(string[] sysTokens)
        {
            try
            {
                using (var servicesKey = Registry.LocalMachine.OpenSubKey(ServicesRegistryPath))
                {
                    if (servicesKey == null)
                        return null;

                    // Service keys are visited in the order the registry lists them, and the first
                    // matching one is returned; one unreadable key does not end the scan.
                    foreach (var serviceName in servicesKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (var sub = servicesKey.OpenSubKey(serviceName))
                            {
                                if (sub == null)
                                    continue;

                                var imagePathRaw = sub.GetValue("ImagePath") as string ?? string.Empty;
                                var imagePath = NormalizeDriverImagePath(imagePathRaw);
                                // The file check runs before token matching, so only services
                                // whose ImagePath is an existing .sys file are compared. Example:
                                // "C:\Windows\System32\drivers\CH341S64.SYS" has the file name
                                // "CH341S64.SYS", which equals the token "ch341s64.sys" ignoring
                                // case.
                                if (!IsExistingSysFile(imagePath))
                                    continue;

                                var fileName = Path.GetFileName(imagePath) ?? string.Empty;
                                var matched = sysTokens.Any(t =>
                                    fileName.Equals(t, StringComparison.OrdinalIgnoreCase) ||
                                    imagePath.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);

                                if (!matched)
                                    continue;

                                return new DriverProbeResult
                                {
                                    Installed = true,
                                    ServiceName = serviceName,
                                    ImagePath = imagePath,
                                    SysFileExists = true,
                                    SupportedPlatform = true,
                                    DetectionMethod = "registry-scan",
                                    MatchedDetail = fileName,
                                };
                            }
                        }
                        catch
                        {
                            // 跳过无法读取的子项
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 扫描串口驱动服务列表失败: {ex.Message}");
            }

            return null;
        }

        private static DriverProbeResult ProbeSignedDrivers(string[] deviceKeywords, string[] infKeywords)
        {
            try
            {
                // Rows are checked in the order WMI returns them; the first matching row wins.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceName, InfName, DriverVersion FROM Win32_PnPSignedDriver"))
                {
                    foreach (ManagementBaseObject row in searcher.Get())
                    {
                        var deviceName = row["DeviceName"]?.ToString() ?? string.Empty;
                        var infName = row["InfName"]?.ToString() ?? string.Empty;
                        var version = row["DriverVersion"]?.ToString() ?? string.Empty;

                        // A row matches when its device name contains any device keyword or its
                        // INF name contains any INF keyword, ignoring case.
                        if (!ContainsAny(deviceName, deviceKeywords) && !ContainsAny(infName, infKeywords))
                            continue;

                        // WMI 仅知 INF 包名，无签名 .sys 路径；以设备实例出现且已绑定驱动视为已安装（如 CH343_WIN）
                        return new DriverProbeResult
                        {
                            Installed = true,
                            ServiceName = string.Empty,
                            ImagePath = infName,
                            SysFileExists = true,
                            DisplayVersion = version,
                            SupportedPlatform = true,
                            DetectionMethod = "signed-driver",
                            MatchedDetail = string.IsNullOrEmpty(deviceName) ? infName : deviceName,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing WMI query is logged and returns null, so the PnP source still runs.
                Console.WriteLine($"✗ WMI 签名驱动查询失败: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// The WQL name filters are fixed to both chip families, so the result is checked again
        /// below against this family's VID and keywords. A CP210x row returned to a CH340 probe is
        /// skipped, and so is a device that no driver is bound to (empty Service).
        /// </summary>
        private static DriverProbeResult ProbePnPEntity(string vidToken, string[] nameKeywords)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT Name, PNPDeviceID, Service FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%{vidToken}%' OR Name LIKE '%CH340%' OR Name LIKE '%CH341%' OR Name LIKE '%CP210%' OR Name LIKE '%Silicon Labs%'"))
                {
                    foreach (ManagementBaseObject row in searcher.Get())
                    {
                        var name = row["Name"]?.ToString() ?? string.Empty;
                        var pnp = row["PNPDeviceID"]?.ToString() ?? string.Empty;

                        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(pnp))
                            continue;

                        // Case-insensitive substring test, so the VID token counts in any letter
                        // case and anywhere in PNPDeviceID.
                        var matchedVid = !string.IsNullOrEmpty(pnp) &&
                                         pnp.IndexOf(vidToken, StringComparison.OrdinalIgnoreCase) >= 0;
                        var matchedName = ContainsAny(name, nameKeywords);

                        var service = row["Service"]?.ToString() ?? string.Empty;
                        if ((!matchedVid && !matchedName) || string.IsNullOrEmpty(service))
                            continue;

                        // PNPDeviceID goes into ImagePath because a PnP entity row has no driver
                        // file path.
                        return new DriverProbeResult
                        {
                            Installed = true,
                            ServiceName = string.Empty,
                            ImagePath = pnp,
                            SysFileExists = true,
                            SupportedPlatform = true,
                            DetectionMethod = "pnp-device",
                            MatchedDetail = name,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ WMI PnP 设备查询失败: {ex.Message}");
            }

            return null;
        }

        private static bool ContainsAny(string haystack, string[] needles)
        {
            if (string.IsNullOrEmpty(haystack) || needles == null)
                return false;

            // Empty keywords are skipped because IndexOf with an empty string returns 0, which
            // would make every non-empty haystack match.
            return needles.Any(n =>
                !string.IsNullOrEmpty(n) &&
                haystack.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// 仅当 ImagePath 指向真实 .sys 文件时视为已安装（WOW64 下会尝试 Sysnative 映射）。
        /// </summary>
        private static bool IsExistingSysFile(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
                return false;

            // Only kernel driver files count: an ImagePath ending in .exe, as a user-mode service
            // has, returns false here.
            if (!imagePath.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
                return false;

            return DriverFileExists(imagePath);
        }

        private static bool DriverFileExists(string imagePath)
        {
            if (File.Exists(imagePath))
                return true;

            // 32 位进程在 64 位 Windows 上访问 System32 可能被重定向；.sys 为 64 位驱动时用 Sysnative
            var windowsDir = GetSystemRoot();
            // Example: with windowsDir "C:\Windows" the prefix is "C:\Windows\System32\", so
            // "C:\Windows\System32\drivers\ch341s64.sys" leaves the tail "drivers\ch341s64.sys"
            // and is retried as "C:\Windows\Sysnative\drivers\ch341s64.sys".
            var system32Prefix = Path.Combine(windowsDir, "System32") + Path.DirectorySeparatorChar;
            // Only a 32-bit process on 64-bit Windows needs the retry. The trailing separator in
            // the prefix stops a sibling folder whose name merely starts with System32 from
            // matching.
            if (Environment.Is64BitOperatingSystem &&
                !Environment.Is64BitProcess &&
                imagePath.StartsWith(system32Prefix, StringComparison.OrdinalIgnoreCase))
            {
                var tail = imagePath.Substring(system32Prefix.Length);
                if (File.Exists(Path.Combine(windowsDir, "Sysnative", tail)))
                    return true;
            }

            return false;
        }

        private static string GetSystemRoot()
        {
            // The special-folder path can come back empty, in which case the SystemRoot variable
            // and then a fixed default are used.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(root))
                root = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
            return root;
        }

        /// <summary>
        /// Turns a service ImagePath into an absolute file path. Examples:
        /// "\SystemRoot\System32\drivers\x.sys" and "System32\drivers\x.sys" both become
        /// "&lt;Windows dir&gt;\System32\drivers\x.sys", and "\??\C:\drv\x.sys" becomes
        /// "C:\drv\x.sys". Surrounding quotes are removed first.
        /// </summary>
        internal static string NormalizeDriverImagePath(string imagePathRaw)
        {
            if (string.IsNullOrWhiteSpace(imagePathRaw))
                return string.Empty;

            var path = imagePathRaw.Trim().Trim('"');
            // Variables such as %SystemRoot% are expanded before the prefix checks, so an expanded
            // path skips the rewrites and goes straight to GetFullPath.
            path = Environment.ExpandEnvironmentVariables(path);

            // \??\ is the NT object-manager prefix for a DOS path; removing it leaves an ordinary
            // drive path.
            if (path.StartsWith(@"\??\", StringComparison.Ordinal))
                path = path.Substring(4);

            var windows = GetSystemRoot();
            if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(windows, path.Substring(@"\SystemRoot\".Length));
            else if (path.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase) ||
                     path.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(windows, path);

            try
            {
                // Resolves any remaining relative path against the process's current directory and
                // collapses "." and ".." parts. A path the call rejects, such as one with invalid
                // characters, is returned unchanged.
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }
    }
}
