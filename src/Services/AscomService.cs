/*
 * Wraps a late-bound ASCOM telescope driver for the backend. It checks whether the ASCOM Platform
 * assemblies load, reports Platform and driver versions from assembly metadata with registry
 * fallbacks, and opens, uses and closes one driver connection. Connect maps a driver name to a
 * ProgID, writes serial or network settings into the ASCOM Profile for that ProgID, and polls
 * until they read back. It then creates the DriverAccess telescope and sets Connected. SendCommand
 * passes '#'-terminated raw strings through the driver until Disconnect or Dispose releases it,
 * and one lock object serializes these state changes and commands.
 */
using System;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace QuaroTro.Backend.Services
{
    /// <summary>
    /// ASCOM 通讯服务
    /// </summary>
    public class AscomService : IDisposable
    {
        /// <summary>
        /// Late-bound DriverAccess telescope created in Connect; dynamic dispatch resolves
        /// Connected, CommandString and Dispose at run time, so a missing member fails only when
        /// called. Null means no driver object is held.
        /// </summary>
        private dynamic _telescope;
        /// <summary>
        /// Taken by Initialize, Connect, Disconnect, SendCommand and IsConnected, so a command
        /// cannot interleave with a reconnect; C# locks are re-entrant, which lets Connect call
        /// Disconnect while holding it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Filled by IsAscomAvailable when all three types resolve, and reloaded at the start of
        /// each Connect; Initialize and ReadProfileValue depend on _profileType being set by one of
        /// them first.
        /// </summary>
        private Type _telescopeType;
        private Type _utilType;
        private Type _profileType;
        /// <summary>
        /// Profile instance used for reads and writes; replaced by each Initialize and Connect call
        /// and dropped by Dispose.
        /// </summary>
        private dynamic _profile;
        /// <summary>
        /// Set true by Initialize and by a successful Connect, cleared only by Dispose.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set only after the driver reports Connected and cleared by Disconnect; SendCommand
        /// refuses to run while it is false.
        /// </summary>
        private bool _isConnected;

        // 与 quarotro-driver (Program.cs) 及 OnStep ASCOM 驱动 (Telescope.cs ServedClassName) 一致
        public const string ProgIdOnStep = "ASCOM.OnStep.Telescope";
        public const string ProgIdQuaroTro = "ASCOM.QUAROTRO.Telescope";

        /// <summary>
        /// 将前端/配置中的驱动名转为 ASCOM ProgID。
        /// 未与已注册驱动一致的任何值（含空）默认 TRITON ProgID。
        /// </summary>
        public static string ResolveProgId(string ascomDriver)
        {
            // Null, empty or whitespace falls back to the QUAROTRO ProgID. So does any unknown
            // name, through the default branch below.
            if (string.IsNullOrWhiteSpace(ascomDriver))
                return ProgIdQuaroTro;

            // Matching ignores case and surrounding spaces, so " OnStep " gives the OnStep ProgID;
            // "quarotro" and "triton" both give the QUAROTRO ProgID, and so does any other text.
            switch (ascomDriver.Trim().ToLowerInvariant())
            {
                case "onstep":
                    return ProgIdOnStep;
                case "quarotro":
                case "triton":
                    return ProgIdQuaroTro;
                default:
                    return ProgIdQuaroTro;
            }
        }

        /// <summary>
        /// Profile 生效轮询间隔（ms）
        /// </summary>
        private const int PROFILE_POLL_INTERVAL_MS = 1000;

        /// <summary>
        /// Profile 生效等待超时（ms）
        /// </summary>
        private const int PROFILE_WAIT_TIMEOUT_MS = 30000;

        /// <summary>
        /// 检查是否安装了 ASCOM
        /// </summary>
        public bool IsAscomAvailable()
        {
            try
            {
                // Type.GetType returns null when an assembly or type cannot be found, so absence
                // leads to false; other load errors are caught below.
                Type telescopeType = Type.GetType("ASCOM.DriverAccess.Telescope, ASCOM.DriverAccess");
                Type utilType = Type.GetType("ASCOM.Utilities.Util, ASCOM.Utilities");
                Type profileType = Type.GetType("ASCOM.Utilities.Profile, ASCOM.Utilities");

                bool isAvailable = telescopeType != null && utilType != null && profileType != null;
                // The cached type fields are overwritten only when all three types resolve, so a
                // failed check leaves earlier values in place.
                if (isAvailable)
                {
                    _telescopeType = telescopeType;
                    _utilType = utilType;
                    _profileType = profileType;
                }

                return isAvailable;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ ASCOM 检查失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取 ASCOM 可用性信息（含 Platform 版本）
        /// </summary>
        public object GetAvailabilityInfo()
        {
            // The availability check also refreshes the cached types. The version lookup runs even
            // when ASCOM is unavailable, and a null version becomes an empty string, so the caller
            // always gets a string.
            var isAvailable = IsAscomAvailable();
            var version = TryGetPlatformVersion();
            return new
            {
                available = isAvailable,
                version = version ?? string.Empty
            };
        }

        /// <summary>
        /// 从已加载的 ASCOM 程序集或注册表获取 Platform 版本号
        /// </summary>
        public static string TryGetPlatformVersion()
        {
            try
            {
                // Util's assembly is tried first, then DriverAccess's, then the registry; the
                // first nonblank version wins.
                Type utilType = Type.GetType("ASCOM.Utilities.Util, ASCOM.Utilities");
                if (utilType != null)
                {
                    var version = FormatAssemblyVersion(utilType.Assembly);
                    if (!string.IsNullOrWhiteSpace(version))
                        return version;
                }

                Type telescopeType = Type.GetType("ASCOM.DriverAccess.Telescope, ASCOM.DriverAccess");
                if (telescopeType != null)
                {
                    var version = FormatAssemblyVersion(telescopeType.Assembly);
                    if (!string.IsNullOrWhiteSpace(version))
                        return version;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取 ASCOM 程序集版本失败: {ex.Message}");
            }

            // Reached when both assemblies are missing, give no version, or throw.
            return TryGetPlatformVersionFromRegistry();
        }

        private static string FormatAssemblyVersion(Assembly assembly)
        {
            if (assembly == null)
                return null;

            // The informational version is preferred. Any text from the first "+" on is cut off,
            // as in the example below.
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informationalVersion != null && !string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion))
            {
                // e.g. "6.7.3+build" -> "6.7.3"
                var raw = informationalVersion.InformationalVersion.Trim();
                var plusIndex = raw.IndexOf('+');
                // Requiring plusIndex > 0 keeps a string that starts with '+' whole rather than
                // cutting it to empty.
                if (plusIndex > 0)
                    raw = raw.Substring(0, plusIndex);
                return raw;
            }

            var version = assembly.GetName().Version;
            return version?.ToString();
        }

        private static string TryGetPlatformVersionFromRegistry()
        {
            // The native key is tried before the WOW6432Node view; in each, the first nonblank
            // value among the three names is returned trimmed.
            string[] roots =
            {
                @"SOFTWARE\ASCOM\Platform",
                @"SOFTWARE\WOW6432Node\ASCOM\Platform"
            };

            foreach (var root in roots)
            {
                // An exception on one root, such as denied access, is swallowed so the other root
                // is still tried.
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null)
                            continue;

                        foreach (var valueName in new[] { "Version", "PlatformVersion", "DisplayVersion" })
                        {
                            var value = key.GetValue(valueName) as string;
                            if (!string.IsNullOrWhiteSpace(value))
                                return value.Trim();
                        }
                    }
                }
                catch
                {
                    // ignore registry errors
                }
            }

            // Null when neither root has a usable value; GetAvailabilityInfo turns this into an
            // empty string.
            return null;
        }

        /// <summary>
        /// 获取 OnStep ASCOM 驱动信息（Profile ID 为 ASCOM.OnStep.Telescope）
        /// </summary>
        public object GetOnStepDriverInfo()
        {
            return GetDriverInfo(ProgIdOnStep, "onstep");
        }

        /// <summary>
        /// 获取 QUAROTRO 驱动信息
        /// </summary>
        public object GetQuaroTroDriverInfo()
        {
            return GetDriverInfo(ProgIdQuaroTro, "quarotro");
        }

        private object GetDriverInfo(string progId, string registryKeyword)
        {
            // The version is looked up only for a registered ProgID; otherwise, and when nothing
            // is found, it is reported as an empty string, never null.
            var isRegistered = IsDriverProgIdRegistered(progId);
            var version = isRegistered
                ? (TryGetDriverVersionForProgId(progId, registryKeyword) ?? string.Empty)
                : string.Empty;

            return new
            {
                available = isRegistered,
                version = version,
                progId = progId
            };
        }

        /// <summary>
        /// 检测指定 ASCOM 驱动 ProgID 是否已注册
        /// </summary>
        public static bool IsDriverProgIdRegistered(string progId)
        {
            // Null, empty or blank ProgIDs are reported unregistered without touching COM or the
            // registry.
            if (string.IsNullOrWhiteSpace(progId))
                return false;

            try
            {
                // GetTypeFromProgID returns null rather than throwing for an unknown ProgID; the
                // registry check below is a second chance when it returns null or throws.
                var type = Type.GetTypeFromProgID(progId.Trim());
                if (type != null)
                    return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检测 ProgID {progId} 失败: {ex.Message}");
            }

            return IsProgIdRegisteredInRegistry(progId.Trim());
        }

        private static bool IsProgIdRegisteredInRegistry(string progId)
        {
            try
            {
                // Only the presence of the HKEY_CLASSES_ROOT subkey named by the ProgID is tested;
                // any registry exception counts as not registered.
                using (var classKey = Registry.ClassesRoot.OpenSubKey(progId))
                {
                    return classKey != null;
                }
            }
            catch
            {
                return false;
            }
        }

        private static string TryGetDriverVersionForProgId(string progId, string registryKeyword)
        {
            try
            {
                // The version comes from the assembly of the type the ProgID resolves to; when
                // that yields nothing, the keyword search in the registry follows.
                var type = Type.GetTypeFromProgID(progId);
                if (type != null)
                {
                    var version = FormatAssemblyVersion(type.Assembly);
                    if (!string.IsNullOrWhiteSpace(version))
                        return version;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取驱动 {progId} 程序集版本失败: {ex.Message}");
            }

            return TryGetDriverVersionFromRegistry(registryKeyword);
        }

        private static string TryGetDriverVersionFromRegistry(string registryKeyword)
        {
            if (string.IsNullOrWhiteSpace(registryKeyword))
                return null;

            string[] ascomRoots =
            {
                @"SOFTWARE\ASCOM",
                @"SOFTWARE\WOW6432Node\ASCOM"
            };

            foreach (var root in ascomRoots)
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null)
                            continue;

                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            // Substring match ignoring case, so keyword "onstep" selects any
                            // subkey with "OnStep" anywhere in its name. Subkeys are visited in
                            // GetSubKeyNames order, and the first one holding a nonblank Version,
                            // DriverVersion or DisplayVersion wins; matching subkeys with none of
                            // these are passed over.
                            if (subKeyName.IndexOf(registryKeyword, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;

                            using (var subKey = key.OpenSubKey(subKeyName))
                            {
                                if (subKey == null)
                                    continue;

                                foreach (var valueName in new[] { "Version", "DriverVersion", "DisplayVersion" })
                                {
                                    var value = subKey.GetValue(valueName) as string;
                                    if (!string.IsNullOrWhiteSpace(value))
                                        return value.Trim();
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        }

        /// <summary>
        /// 初始化 ASCOM
        /// </summary>
        public object Initialize()
        {
            // Needs _profileType from an earlier successful IsAscomAvailable or Connect; if it is
            // null, CreateInstance throws and the catch returns success=false with the exception
            // message.
            lock (_lock)
            {
                try
                {
                    // 创建 Profile 管理器
                    _profile = Activator.CreateInstance(_profileType);

                    _isInitialized = true;
                    return new
                    {
                        success = true,
                        message = "ASCOM 初始化成功"
                    };
                }
                catch (Exception ex)
                {
                    return new
                    {
                        success = false,
                        message = "ASCOM 初始化失败: " + ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// 读取 ASCOM Profile 中的值
        /// </summary>
        private string ReadProfileValue(string progId, string key)
        {
            // Null before Initialize or Connect has created a profile.
            if (_profile == null || _profileType == null)
                return null;
            // The two-string GetValue overload is looked up by reflection on every call; a missing
            // overload or a non-string result gives null.
            var profileRead = _profileType.GetMethod("GetValue",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new Type[] { typeof(string), typeof(string) },
                null);

            if (profileRead == null)
                return null;

            return profileRead.Invoke(_profile, new object[] { progId, key }) as string;
        }

        /// <summary>
        /// 等待 ASCOM Profile 配置写入并生效（替代固定等待）
        /// </summary>
        private bool WaitForProfileValue(string progId, string key, string expectedValue, out string lastValue)
        {
            lastValue = null;
            // Polls until the read value matches or 30000 ms pass; with 1000 ms sleeps that is
            // about 30 reads. The sleep blocks the calling thread while Connect holds the lock, so
            // other callers of this service wait as well.
            var deadline = DateTime.UtcNow.AddMilliseconds(PROFILE_WAIT_TIMEOUT_MS);
            while (DateTime.UtcNow < deadline)
            {
                lastValue = ReadProfileValue(progId, key);
                // Both sides are trimmed and compared ignoring case, so a stored "com3 " matches
                // an expected "COM3". A null expected value matches only a null read, not an empty
                // string.
                if (string.Equals(lastValue?.Trim(), expectedValue?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[ASCOM] Profile 已生效: {key} = {lastValue}");
                    return true;
                }

                Console.WriteLine($"[ASCOM] 等待 Profile 生效: {key}，当前={(string.IsNullOrEmpty(lastValue) ? "(空)" : lastValue)}，目标={expectedValue}");
                Thread.Sleep(PROFILE_POLL_INTERVAL_MS);
            }

            return false;
        }

        /// <summary>
        /// ascomDriver: "onstep" | "quarotro" 等，对应 RegisterAscomProfile / ASCOM Profile注册表
        /// </summary>
        public object Connect(string connectionType, string port = null, int baudRate = 9600, string ip = null, int networkPort = 4030, string ascomDriver = "quarotro")
        {
            // The whole connect, including the Profile waits, runs under the lock.
            lock (_lock)
            {
                string progId = ResolveProgId(ascomDriver);
                try
                {
                    Console.WriteLine($"[ASCOM] 使用驱动 ProgID: {progId} (ascomDriver={ascomDriver})");

                    // 再次连接前先释放上一次的驱动（已连接或连接失败遗留的）
                    if (_telescope != null)
                        Disconnect();

                    // Types are resolved again on each connect instead of trusting the cached
                    // ones, so Connect works without a prior IsAscomAvailable or Initialize.
                    _telescopeType = Type.GetType("ASCOM.DriverAccess.Telescope, ASCOM.DriverAccess");
                    _utilType = Type.GetType("ASCOM.Utilities.Util, ASCOM.Utilities");
                    _profileType = Type.GetType("ASCOM.Utilities.Profile, ASCOM.Utilities");

                    if (_telescopeType == null || _utilType == null || _profileType == null)
                    {
                        return new
                        {
                            success = false,
                            message = "ASCOM 驱动未安装，请安装 ASCOM Platform。"
                        };
                    }

                    // A fresh Profile replaces any earlier one; WriteValue is found by its
                    // three-string overload (ProgID, key, value).
                    _profile = Activator.CreateInstance(_profileType);
                    var profileWrite = _profileType.GetMethod("WriteValue",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(string), typeof(string), typeof(string) },
                        null);
                    if (profileWrite == null)
                    {
                        return new
                        {
                            success = false,
                            message = "未找到 WriteValue 方法，请检查 ASCOM Profile 设置"
                        };
                    }

                    // A null connectionType throws here and is returned by the catch below as a
                    // failure. Any value other than serial, network or wifi skips all Profile
                    // writes, so the driver uses whatever settings the Profile already holds.
                    if (connectionType.ToLower() == "serial")
                    {
                        // The baud rate is stored as text, e.g. 9600 becomes "9600". Only Com Port
                        // is read back afterwards, as the sign that the writes have taken effect.
                        profileWrite.Invoke(_profile, new object[] { progId, "Com Port", port });
                        profileWrite.Invoke(_profile, new object[] { progId, "Baud Rate", baudRate.ToString() });
                        profileWrite.Invoke(_profile, new object[] { progId, "TraceEnabled", "true" });
                        profileWrite.Invoke(_profile, new object[] { progId, "DTR Control", "false" });
                        profileWrite.Invoke(_profile, new object[] { progId, "Error Correction", "true" });
                        profileWrite.Invoke(_profile, new object[] { progId, "Auto Date/Time", "true" });
                        if (!WaitForProfileValue(progId, "Com Port", port, out var confirmedPort))
                        {
                            return new
                            {
                                success = false,
                                message = $"ASCOM Profile 串口配置未在 {PROFILE_WAIT_TIMEOUT_MS / 1000} 秒内生效（当前: {(string.IsNullOrEmpty(confirmedPort) ? "空" : confirmedPort)}，目标: {port}）"
                            };
                        }
                    }
                    else if (connectionType.ToLower() == "network" || connectionType.ToLower() == "wifi")
                    {
                        // Host and port are joined with a colon, e.g. ip "scope" and 4030 give
                        // "scope:4030", and a null ip gives ":4030". Com Port then receives the
                        // literal "IP Address" to select network mode.
                        var ipAddress = ip + ":" + networkPort.ToString();
                        profileWrite.Invoke(_profile, new object[] { progId, "Com Port", "IP Address" });
                        profileWrite.Invoke(_profile, new object[] { progId, "IP Address", ipAddress });
                        profileWrite.Invoke(_profile, new object[] { progId, "TraceEnabled", "true" });
                        profileWrite.Invoke(_profile, new object[] { progId, "DTR Control", "false" });
                        // Both keys must read back before the driver is created; each wait can
                        // last 30 seconds, so a Profile that never updates delays the failure by
                        // up to 60.
                        if (!WaitForProfileValue(progId, "Com Port", "IP Address", out var confirmedPort))
                        {
                            return new
                            {
                                success = false,
                                message = $"ASCOM Profile 网络模式未在 {PROFILE_WAIT_TIMEOUT_MS / 1000} 秒内生效（Com Port 当前: {(string.IsNullOrEmpty(confirmedPort) ? "空" : confirmedPort)}，目标: IP Address）"
                            };
                        }

                        if (!WaitForProfileValue(progId, "IP Address", ipAddress, out var confirmedIp))
                        {
                            return new
                            {
                                success = false,
                                message = $"ASCOM Profile IP 地址未在 {PROFILE_WAIT_TIMEOUT_MS / 1000} 秒内生效（当前: {(string.IsNullOrEmpty(confirmedIp) ? "空" : confirmedIp)}，目标: {ipAddress}）"
                            };
                        }
                    }

                    // The DriverAccess wrapper takes the ProgID and loads that driver; setting
                    // Connected true opens the link using the Profile values written above.
                    _telescope = Activator.CreateInstance(_telescopeType, new object[] { progId });
                    _telescope.Connected = true;

                    // Connected is read back because the driver may leave it false without
                    // throwing; in that case _telescope stays set until the next Connect or
                    // Disconnect disposes it.
                    if (_telescope.Connected)
                    {
                        _isConnected = true;
                        _isInitialized = true;
                        return new
                        {
                            success = true,
                            message = "ASCOM 连接成功",
                            connectionType = connectionType,
                            ascomDriver = ascomDriver,
                            ascomProgId = progId
                        };
                    }
                    else
                    {
                        return new
                        {
                            success = false,
                            message = "无法连接到望远镜，请检查设备状态。"
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from creating the driver or setting Connected ends here, with
                    // the exception message appended.
                    return new
                    {
                        success = false,
                        message = "无法使用 ASCOM 模式连接，请安装 ASCOM Platform 及对应驱动（OnStep 或 QUAROTRO）。错误信息：" + ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                try
                {
                    // A driver object left from a failed connect is released here too.
                    if (_telescope != null)
                    {
                        // Connected is set false before Dispose so the driver closes its link
                        // before the wrapper is released; nulling the field lets IsConnected and
                        // SendCommand see that no driver is held.
                        _telescope.Connected = false;
                        _telescope.Dispose();
                        _telescope = null;
                    }
                    _isConnected = false;
                }
                catch (Exception ex)
                {
                    // If Connected or Dispose throws, the exception is only logged: _telescope
                    // stays set and _isConnected keeps its value, because both assignments come
                    // after the throwing call.
                    Console.WriteLine($"✗ ASCOM 断开连接失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 发送 ASCOM 命令（协议命令使用 # 作为终止符）
        /// ASCOM 层职责：自动添加 # 终止符、去除响应末尾的 #
        /// </summary>
        public string SendCommand(string command)
        {
            lock (_lock)
            {
                // Checks the flag and a held driver, not the driver's own Connected state;
                // IsConnected performs that check.
                if (!_isConnected || _telescope == null)
                {
                    throw new InvalidOperationException("ASCOM 设备未连接");
                }

                try
                {
                    // 协议命令：如果缺少 # 终止符则自动添加，发送时确保格式正确
                    if (!command.EndsWith("#"))
                    {
                        // Example: "ABC" is sent as "ABC#", while "ABC#" goes out unchanged. A
                        // null command throws inside the try, is logged and rethrown.
                        command += "#";
                    }

                    // 记录发送日志（去除 # 终止符后再显示，提高可读性）
                    Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] → [ASCOM] 发送: {command.TrimEnd('#')}");

                    // The true argument asks the driver to send the string as is. TrimEnd removes
                    // every trailing '#', so "123#" gives "123" and "12##" gives "12"; a null
                    // reply becomes an empty string.
                    string result = ((string)_telescope.CommandString(command, true))?.TrimEnd('#') ?? string.Empty;

                    // 仅在响应非空时记录日志（ASCOM 对无响应命令可能返回空字符串）
                    if (!string.IsNullOrEmpty(result))
                    {
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ← [A接收: 接收响应: {result}");
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ [ASCOM] 命令发送失败: {ex.Message}");
                    // The bare throw rethrows the original exception with its stack trace, so
                    // callers see the driver's error after the log line.
                    throw;
                }
            }
        }

        /// <summary>
        /// 检查连接状态
        /// </summary>
        public bool IsConnected
        {
            // Reads the driver's Connected property on every call, so a link the driver has
            // dropped reads false even while _isConnected is still true.
            get { lock (_lock) { return _isConnected && (_telescope != null && _telescope.Connected); } }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Disconnect does nothing to the driver when none is held, so Dispose may run before
            // any connect or more than once; dropping the profile makes a later Initialize or
            // Connect create a new one.
            Disconnect();
            _profile = null;
            _isInitialized = false;
        }
    }
}
