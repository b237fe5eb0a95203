/*
 * Routes device commands over one of three transports (serial, network or ASCOM) and keeps one
 * shared instance that holds the active connection type, the consecutive-failure counter and the
 * firmware and mount values. Each connect method first calls Disconnect and records its connection
 * type only when the transport reports success. SendCommand, ExecuteCommandExclusive and
 * Disconnect all take the same lock, so one request and its response finish before another request
 * or a teardown can start. A timeout on a command that CommandResponsePolicy classes as silent
 * becomes an empty response. Any other failure counts toward an automatic disconnect after three
 * in a row.
 */
using System;
using System.Collections.Generic;

namespace QuaroTro.Backend.Services
{
    /// <summary>
    /// 设备通信管理器 - 统一管理串口、网络和ASCOM通信
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Created lazily on the first read of Instance and reused after that, so every caller
        /// shares the same transports, connection type and failure counter.
        /// </summary>
        private static DeviceManager? _instance;
        private static readonly object _lock = new object();
        
        private SerialCommunication _serialComm;
        private NetworkCommunication _networkComm;
        private AscomService _ascomService;
        private ConnectionType _currentConnectionType;
        /// <summary>
        /// Incremented only in HandleSendFailure and reset by a successful send, an accepted silent
        /// timeout or Disconnect; all of these run while the transaction lock is held.
        /// </summary>
        private int _consecutiveFailures; // 记录连续失败次数
        private const int MAX_CONSECUTIVE_FAILURES = 3; // 最大允许连续失败次数
        
        // 统一同一活动客户端的请求包事务。
        // 目的：防止 GU 等查询轮询线程与 GT/RA/GD 等业务命令并发时事务交叠。
        private readonly object _commandTransactionLock = new object();
        
        /// <summary>
        /// GVN 指令的响应值（:GVN#，固件版本）
        /// </summary>
        public string GvnResponse { get; private set; } = string.Empty;
        
        /// <summary>
        /// 赤道仪型号（由 GU 结果解析，#N 默认、#E 赤道仪、#A alt-az、#P 星盘）
        /// </summary>
        public string MountType { get; private set; } = "N";
        
        /// <summary>
        /// The three transports are created once here and reused by every later connect and
        /// disconnect, so reconnecting does not build new objects.
        /// </summary>
        private DeviceManager()
        {
            _serialComm = new SerialCommunication();
            _networkComm = new NetworkCommunication();
            _ascomService = new AscomService();
        }
        
        /// <summary>
        /// 统一 DeviceManager 管理实例；包含单例、共享连接状态与跨传输协议入口。
        /// </summary>
        public static DeviceManager Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // building an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DeviceManager();
                        }
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// 当前连接状态
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Asks the active transport for its live state instead of trusting the stored type
                // alone, so a link that dropped reads false even though the type is still set;
                // None falls to the default and gives false.
                switch (_currentConnectionType)
                {
                    case ConnectionType.Serial:
                        return _serialComm.IsConnected;
                    case ConnectionType.Network:
                        return _networkComm.IsConnected;
                    case ConnectionType.Ascom:
                        return _ascomService != null && _ascomService.IsConnected;
                    default:
                        return false;
                }
            }
        }
        
        /// <summary>
        /// 当前连接类型
        /// </summary>
        public ConnectionType CurrentConnectionType => _currentConnectionType;
        
        /// <summary>
        /// 连接到串口
        /// </summary>
        public bool ConnectSerial(string portName, int baudRate = 9600)
        {
            try
            {
                // Disconnect closes all three transports, whichever was active, and resets
                // GvnResponse and MountType, so values from the previous device do not carry over.
                Disconnect(); // 先断开现有连接
                
                // On failure the type stays None from the Disconnect above, so IsConnected reports
                // false.
                if (_serialComm.Connect(portName, baudRate))
                {
                    _currentConnectionType = ConnectionType.Serial;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into false, so the caller cannot tell a thrown
                // error from a plain refusal.
                Console.WriteLine($"✗ 串口连接失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 连接到网络
        /// </summary>
        public bool ConnectNetwork(string ipAddress, int port = 4030)
        {
            try
            {
                Disconnect(); // 先断开现有连接
                
                if (_networkComm.Connect(ipAddress, port))
                {
                    _currentConnectionType = ConnectionType.Network;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 网络连接失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 连接到ASCOM设备
        /// </summary>
        public object ConnectAscom(string connectionType, string? port = null, int baudRate = 9600, 
                                  string? ip = null, int networkPort = 4030, string ascomDriver = "quarotro")
        {
            try
            {
                Disconnect(); // 先断开现有连接
                
                // 调用 AscomService 的 Connect 方法，传递驱动模式
                object connectResult = _ascomService.Connect(connectionType, port, baudRate, ip, networkPort, ascomDriver);
                
                // 检查 success 字段
                bool success = false;
                // The service result may be a dictionary or an object with a success property,
                // such as an anonymous type, and both shapes are read; a missing or non-bool value
                // leaves success false.
                if (connectResult is Dictionary<string, object> dict)
                {
                    if (dict.ContainsKey("success") && dict["success"] is bool)
                    {
                        success = (bool)dict["success"];
                    }
                }
                else
                {
                    // 尝试反射获取 success 属性
                    var successProp = connectResult.GetType().GetProperty("success");
                    if (successProp != null)
                    {
                        var successValue = successProp.GetValue(connectResult);
                        if (successValue is bool)
                        {
                            success = (bool)successValue;
                        }
                    }
                }
                
                if (success)
                {
                    _currentConnectionType = ConnectionType.Ascom;
                    Console.WriteLine($"✓ ASCOM 连接成功（驱动: {AscomService.ResolveProgId(ascomDriver)}，设备信息将在后续查询中获取）");
                    
                    // 返回简化的成功响应，避免在主线程调用可能阻塞的 ASCOM API
                    return new
                    {
                        success = true,
                        message = "ASCOM 连接成功",
                        connectionType = "ascom",
                        ascomDriver = ascomDriver,
                        ascomProgId = AscomService.ResolveProgId(ascomDriver),
                        device = "N/A",
                        driver = "N/A",
                        mountType = "N"
                    };
                }
                else
                {
                    // On failure the service's own result goes back unchanged, so its message
                    // reaches the caller.
                    return connectResult;
                }
            }
            catch (Exception ex)
            {
                // Thrown errors are reported in the same success/message shape instead of
                // propagating.
                return new
                {
                    success = false,
                    message = ex.Message
                };
            }
        }
        
        /// <summary>
        /// 检查 ASCOM 是否可用
        /// </summary>
        public bool IsAscomAvailable()
        {
            return _ascomService != null && _ascomService.IsAscomAvailable();
        }
        
        /// <summary>
        /// 公开获取 ASCOM 可用性详情（缓存）。
        /// </summary>
        public object GetAscomAvailabilityInfo()
        {
            // Each fallback returns the same field names as a real result, so callers can read the
            // fields without a null check.
            if (_ascomService == null)
            {
                return new
                {
                    isAvailable = false,
                    driverName = string.Empty
                };
            }
            return _ascomService.GetAvailabilityInfo();
        }

        /// <summary>
        /// 获取 OnStep 驱动安装状态。
        /// </summary>
        public object GetOnStepDriverInfo()
        {
            if (_ascomService == null)
            {
                return new
                {
                    isInstalled = false,
                    driverName = string.Empty,
                    driverProgId = AscomService.ProgIdOnStep
                };
            }
            return _ascomService.GetOnStepDriverInfo();
        }

        /// <summary>
        /// 获取 QUAROTRO 驱动安装状态。
        /// </summary>
        public object GetQuaroTroDriverInfo()
        {
            if (_ascomService == null)
            {
                return new
                {
                    isInstalled = false,
                    driverName = string.Empty,
                    driverProgId = AscomService.ProgIdQuaroTro
                };
            }
            return _ascomService.GetQuaroTroDriverInfo();
        }
        
        /// <summary>
        /// 初始化 ASCOM 服务（在页面可见后调用）
        /// </summary>
        public object InitializeAscom()
        {
            // When the service is null, the null-conditional call and ?? return a failure object
            // instead of null.
            return _ascomService?.Initialize() ?? new
            {
                success = false,
                message = "ASCOM 服务未初始化"
            };
        }
        
        /// <summary>
        /// 断开当前连接
        /// </summary>
        public void Disconnect()
        {
            // Taking the transaction lock makes a disconnect wait for any command in flight. The
            // lock is reentrant, so the call from HandleSendFailure, which runs while SendCommand
            // already holds it on the same thread, does not deadlock.
            lock (_commandTransactionLock)
            {
                _serialComm.Disconnect();
                _networkComm.Disconnect();
                _ascomService?.Disconnect();
                _currentConnectionType = ConnectionType.None;
                GvnResponse = string.Empty;
                MountType = "N";
                _consecutiveFailures = 0; // 重置失败计数
            }
        }
        
        /// <summary>
        /// 解析 GU 返回值中反映的赤道仪型号
        /// </summary>
        private string ParseMountType(string guResponse)
        {
            if (string.IsNullOrEmpty(guResponse) || guResponse == "N/A")
                return "N";
            
            // 检查是否包含赤道仪类型字符
            if (guResponse.Contains("E")) return "E"; // 赤道仪
            if (guResponse.Contains("A")) return "A"; // ALT-AZ
            if (guResponse.Contains("P")) return "P"; // 星盘
            
            // 默认为 N
            return "N";
        }
        
        /// <summary>
        /// 设置 GVN 响应值
        /// </summary>
        public void SetGvnResponse(string gvnValue)
        {
            // A null value is stored as empty, so GvnResponse is never null.
            GvnResponse = gvnValue ?? string.Empty;
        }
        
        /// <summary>
        /// 设置赤道仪型号。
        /// </summary>
        public void SetMountType(string mountType)
        {
            // A null value falls back to "N", the same value Disconnect sets.
            MountType = mountType ?? "N";
        }
        
        /// <summary>
        /// 发送命令并获取响应
        /// </summary>
        public string SendCommand(string command)
        {
            // Zero makes the overload below pick the transport's default read timeout, because
            // only values above zero are passed on.
            return SendCommand(command, 0);
        }

        /// <summary>
        /// 发送命令并获取响应，可指定本次请求的读超时
        /// </summary>
        public string SendCommand(string command, int responseTimeoutMs)
        {
            lock (_commandTransactionLock)
            {
                // The check runs inside the lock, so Disconnect cannot tear the link down between
                // this check and the send. This exception is thrown before the try block and
                // therefore does not count as a send failure.
                if (!IsConnected)
                    throw new InvalidOperationException("设备未连接");
                
                try
                {
                    string? response = null;
                    switch (_currentConnectionType)
                    {
                        case ConnectionType.Serial:
                            response = responseTimeoutMs > 0
                                ? _serialComm.SendCommand(command, responseTimeoutMs)
                                : _serialComm.SendCommand(command);
                            break;
                        case ConnectionType.Network:
                            response = responseTimeoutMs > 0
                                ? _networkComm.SendCommand(command, responseTimeoutMs)
                                : _networkComm.SendCommand(command);
                            break;
                        // The ASCOM path has no timeout argument, so responseTimeoutMs has no
                        // effect here.
                        case ConnectionType.Ascom:
                            response = _ascomService.SendCommand(command);
                            break;
                        default:
                            throw new InvalidOperationException("未知的连接类型");
                    }
                    // Any success clears the counter, so only failures in a row add up: fail,
                    // fail, success, fail leaves it at 1.
                    _consecutiveFailures = 0;
                    return response;
                }
                catch (Exception ex)
                {
                    // OnStep 部分控制命令只转发不回传；此时没有等到响应是预期行为。
                    if (ex is TimeoutException && CommandResponsePolicy.IsNoResponseCommand(command))
                    {
                        Console.WriteLine($"! 指令允许无回传，忽略超时: {command}");
                        _consecutiveFailures = 0;
                        return string.Empty;
                    }
                    // The failure is counted before the rethrow, so on the third failure the
                    // device is already disconnected when the exception reaches the caller, and
                    // the next call fails with "设备未连接".
                    HandleSendFailure(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// 序列化一个由 DeviceManager 和 ASCOM 共同参与的临界操作。
        /// </summary>
        public object? ExecuteCommandExclusive(Func<object?> action)
        {
            // A null action is rejected before the lock is taken.
            if (action == null) throw new ArgumentNullException(nameof(action));

            lock (_commandTransactionLock)
            {
                // The action runs while holding the transaction lock. Because the lock is
                // reentrant, the action can call SendCommand on the same thread, and those
                // commands form one sequence that no other thread can interleave with.
                return action();
            }
        }
        
        /// <summary>
        /// 获取可用串口列表
        /// </summary>
        public string[] GetAvailablePorts()
        {
            return _serialComm.GetAvailablePorts();
        }
        
        /// <summary>
        /// 处理命令发送失败的情况
        /// </summary>
        private void HandleSendFailure(Exception ex)
        {
            // Trace: the first and second failures log 1/3 and 2/3; the third reaches 3, which
            // meets the limit, so Disconnect runs and resets the counter to 0.
            _consecutiveFailures++;
            Console.WriteLine($"✗ 命令发送失败 (连续失败 {_consecutiveFailures}/{MAX_CONSECUTIVE_FAILURES}): {ex.Message}");
            
            // 如果连续失败次数达到阈值，自动断开连接
            if (_consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
            {
                Console.WriteLine($"⚠ 连续 {MAX_CONSECUTIVE_FAILURES} 次命令发送失败，自动断开设备连接");
                // An error during the automatic disconnect is only logged, so the caller still
                // gets the original send exception from the rethrow in SendCommand.
                try
                {
                    Disconnect();
                    Console.WriteLine("✓ 设备已自动断开");
                }
                catch (Exception disconnectEx)
                {
                    Console.WriteLine($"✗ 自动断开连接时出错: {disconnectEx.Message}");
                }
            }
        }
    }

    /// <summary>
    /// 指令响应策略。
    /// 某些 OnStep LX200 设置/控制类命令不会返回 ACK 或数据帧，超时属于协议预期结果。
    /// </summary>
    public static class CommandResponsePolicy
    {
        /// <summary>
        /// Looked up by exact match after the command has had its leading ':' and trailing '#'
        /// stripped. The default string comparer is case-sensitive, so "q" does not match "Q".
        /// </summary>
        private static readonly HashSet<string> SilentCommands = new HashSet<string>
        {
            "Q", "Qn", "Qs", "Qe", "Qw",
            "Me", "Mw", "Mn", "Ms", "Mp",
            "RG", "RC", "RM", "RF", "RS",
            "TL", "TQ", "TR", "TK",
            "CM", "CS",
            "hF", "hC",
            "FQ", "FF", "FS", "F+", "F-", "FZ", "FH", "Fh",
            "r+", "r-", "rP", "rR", "rF", "rC", "rc", "r>", "r<", "rQ",
            "LB", "LIG", "LN", "LD", "LL", "L!",
            "U", "B+", "B-",
            "$QZ+", "$QZ-", "$QZZ", "$QZ/", "$QZ!"
        };

        /// <summary>
        /// 判断指令是否属于 OnStep 协议中不回传任何内容的命令。
        /// </summary>
        public static bool IsNoResponseCommand(string command)
        {
            // Null, empty or whitespace-only input is never classed as silent.
            if (string.IsNullOrWhiteSpace(command)) return false;
            // Trimming first, then dropping at most one trailing '#' and one leading ':', turns
            // both " :Mn# " and ":Mn#" into "Mn"; a bare "Mn" passes through unchanged.
            string coreCommand = command.Trim();
            if (coreCommand.EndsWith("#")) coreCommand = coreCommand.Substring(0, coreCommand.Length - 1);
            if (coreCommand.StartsWith(":")) coreCommand = coreCommand.Substring(1);

            // 固定集合涵盖常见的停止、移动、速度、跟踪、同步与调焦等控制命令。
            if (SilentCommands.Contains(coreCommand)) return true;

            // 动态命令类别：带参数的控制与设置命令。
            if (coreCommand.StartsWith("Mgd")) return true;              // :MgdXDYYYYY
            // Length exactly 2: "R3" matches, while "R12" fails here and falls through to the
            // later checks.
            if (coreCommand.Length == 2 && coreCommand.StartsWith("R") && char.IsDigit(coreCommand[1])) return true; // :Rn
            // These prefix tests accept any suffix, so both "RA" and "RE" followed by further
            // characters also match.
            if (coreCommand.StartsWith("RA") || coreCommand.StartsWith("RE")) return true; // :RA / :RE
            // Same length-2 rule as for R: "F1" matches, while "F10" only passes if a later test
            // accepts it.
            if (coreCommand.Length == 2 && coreCommand.StartsWith("F") && char.IsDigit(coreCommand[1])) return true; // :Fn
            if (coreCommand.StartsWith("FR")) return true;                // :FR
            // Unlike the R and F rules above, there is no length cap, so "r1" and "r12" both
            // match.
            if (coreCommand.StartsWith("r") && coreCommand.Length > 1 && char.IsDigit(coreCommand[1])) return true; // :rn
            if (coreCommand.StartsWith("LC")) return true;                // :LC
            // Length of at least 2, so "W1" and "W12" both match, while "WR" is caught separately
            // below.
            if (coreCommand.Length >= 2 && coreCommand.StartsWith("W") && char.IsDigit(coreCommand[1])) return true; // :Wn
            if (coreCommand.StartsWith("EC")) return true;                // :EC
            if (coreCommand.StartsWith("WR")) return true;                // :WR
            if (coreCommand.StartsWith("SX93")) return true;              // :SX93

            // Everything else, including commands that return data, gets false, so a timeout on
            // such a command counts toward the automatic disconnect.
            return false;
        }
    }
    
    /// <summary>
    /// 连接类型枚举
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// None is the enum's default value, so a new manager starts as None, and IsConnected stays
        /// false until a connect succeeds.
        /// </summary>
        None,
        Serial,
        Network,
        Ascom
    }
}
