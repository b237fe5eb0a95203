/*
 * Turns connection-related HTTP requests into calls on the shared DeviceManager singleton and
 * static serial helpers, returning anonymous objects that the web server serializes to JSON. Every
 * public method catches its exceptions and returns an object with success = false and the
 * exception message in error, so the caller gets a result envelope in either case. Connect is the
 * main path: it reads the request dictionary, opens a serial or network link, verifies the device
 * with :GVP, and records the :GVN version and the parsed :GU mount type on DeviceManager. If
 * verification fails it disconnects again. ASCOM connections are handed to DeviceManager without
 * that check, and the ASCOM check methods read DeviceManager's returned objects by reflection.
 */
using System;
using System.Collections.Generic;
using QuaroTro.Backend.Services;

namespace QuaroTro.Backend.Controllers
{
    /// <summary>
    /// Connection API Controller
    /// </summary>
    public class ConnectionController
    {
        /// <summary>
        /// Holds DeviceManager.Instance, so connection state set through this controller lives in
        /// that singleton rather than in the controller instance.
        /// </summary>
        private readonly DeviceManager _deviceManager;

        public ConnectionController()
        {
            _deviceManager = DeviceManager.Instance;
        }

        /// <summary>
        /// Get available serial ports
        /// </summary>
        public object GetSerialPorts()
        {
            try
            {
                // ports.Length feeds count; if the port list came back null, reading Length throws
                // and the catch below reports the exception message instead.
                var ports = _deviceManager.GetAvailablePorts();
                return new { success = true, ports = ports, count = ports.Length };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Same envelope as GetSerialPorts, but the list comes from the static SerialCommunication
        /// helper rather than from the device manager.
        /// </summary>
        public object GetSupportedUsbSerialPorts()
        {
            try
            {
                var ports = SerialCommunication.GetSupportedUsbSerialPorts();
                return new { success = true, ports = ports, count = ports.Length };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Get specifically identified CH340 serial ports
        /// </summary>
        public object GetCH340SerialPorts()
        {
            try
            {
                var ports = SerialCommunication.GetCH340Ports();
                return new { success = true, ports = ports, count = ports.Length };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Probe installed USB serial drivers for CH340 and CP210x
        /// </summary>
        public object GetUsbSerialDrivers()
        {
            try
            {
                // Both probes always run, and each result is passed through ToDriverDto, so a null
                // probe result still yields a filled-in object instead of a JSON null.
                var ch340 = UsbSerialDriverProbe.ProbeCh340();
                var cp210x = UsbSerialDriverProbe.ProbeCp210x();

                // platform is the PlatformID enum name of the running OS, reported alongside the
                // two probe results.
                return new
                {
                    success = true,
                    platform = Environment.OSVersion.Platform.ToString(),
                    ch340 = ToDriverDto(ch340),
                    cp210x = ToDriverDto(cp210x)
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Null string fields are replaced with empty strings, so the client receives "" rather
        /// than null; a null result maps to a not-installed, unsupported entry.
        /// </summary>
        private static object ToDriverDto(UsbSerialDriverProbe.DriverProbeResult result)
        {
            if (result == null)
            {
                return new
                {
                    installed = false,
                    supportedPlatform = false,
                    serviceName = string.Empty,
                    imagePath = string.Empty,
                    sysFileExists = false,
                    displayVersion = string.Empty
                };
            }

            return new
            {
                installed = result.Installed,
                supportedPlatform = result.SupportedPlatform,
                serviceName = result.ServiceName ?? string.Empty,
                imagePath = result.ImagePath ?? string.Empty,
                sysFileExists = result.SysFileExists,
                displayVersion = result.DisplayVersion ?? string.Empty,
                detectionMethod = result.DetectionMethod ?? string.Empty,
                matchedDetail = result.MatchedDetail ?? string.Empty
            };
        }

        /// <summary>
        /// Connect to device
        /// </summary>
        public object Connect(Dictionary<string, object> data)
        {
            try
            {
                // data is null when the HTTP request had no body or an empty body, because the
                // server's body reader returns null in those cases.
                if (data == null)
                {
                    return new { success = false, error = "请求数据为空" };
                }

                // The type is lowercased, so "Serial" and "SERIAL" both match. A missing key or a
                // null value leaves connectionType null, which falls through to the unknown-type
                // error.
                var connectionType = data.ContainsKey("type") ? data["type"]?.ToString()?.ToLower() : null;

                if (connectionType == "serial")
                {
                    var port = data.ContainsKey("port") ? data["port"]?.ToString() : null;
                    // 9600 baud is used unless the request supplies baudRate.
                    var baudRate = 9600;
                    
                    if (data.ContainsKey("baudRate"))
                    {
                        // Convert.ToInt32 accepts a JSON number or a numeric string. A value such
                        // as "fast" throws FormatException, which the outer catch turns into an
                        // error response.
                        baudRate = Convert.ToInt32(data["baudRate"]);
                    }

                    // The port check runs after the baud rate is parsed, so a bad baudRate is
                    // reported even when port is also missing.
                    if (string.IsNullOrEmpty(port))
                    {
                        return new { success = false, error = "请指定串口号" };
                    }

                    // 先建立串口连接
                    var result = _deviceManager.ConnectSerial(port, baudRate);
                    // Verification needs an open link, so it only runs after ConnectSerial
                    // succeeds. The order is :GVP to identify the device, then :GVN for the
                    // version, then :GU for the mount type, with both results stored on
                    // DeviceManager.
                    if (result)
                    {
                        // 验证设备是否为 On-Step 设备 - 发送 :GVP# 命令
                        try
                        {
                            // The reply must contain the exact case-sensitive substring "On-Step".
                            // An empty reply or any other text disconnects the link and echoes the
                            // reply in the error message.
                            var gvpResponse = _deviceManager.SendCommand(":GVP");
                            
                            // On-Step 设备的产品名称返回 "On-Step"
                            if (string.IsNullOrEmpty(gvpResponse) || !gvpResponse.Contains("On-Step"))
                            {
                                // 非 On-Step 设备，断开连接
                                _deviceManager.Disconnect();
                                return new 
                                { 
                                    success = false, 
                                    error = $"设备验证失败：未识别为 OnStep 设备 (返回: {gvpResponse})",
                                    type = "serial",
                                    port = port,
                                    baudRate = baudRate
                                };
                            }
                            
                            // 是 On-Step 设备，获取版本号 - 发送 :GVN# 命令
                            var gvnResponse = _deviceManager.SendCommand(":GVN");
                            
                            // 保存版本号到 DeviceManager
                            _deviceManager.SetGvnResponse(gvnResponse);
                            
                            // 获取机架类型 - 发送 :GU# 命令
                            var guResponse = _deviceManager.SendCommand(":GU");
                            // The raw :GU reply is reduced to a one-letter code before it is
                            // stored, so DeviceManager keeps only that code.
                            var mountType = ParseMountType(guResponse);
                            _deviceManager.SetMountType(mountType);
                            
                            // The success payload echoes the connection parameters and the raw
                            // :GVP and :GVN replies, so the client can show what the device
                            // reported.
                            return new { 
                                success = true, 
                                message = "串口连接成功", 
                                type = "serial",
                                port = port,
                                baudRate = baudRate,
                                gvpResponse = gvpResponse,
                                gvnResponse = gvnResponse,
                                mountType = mountType
                            };
                        }
                        catch (Exception verifyEx)
                        {
                            // 验证失败，断开连接
                            _deviceManager.Disconnect();
                            // Any exception while sending the verification commands leaves the
                            // link closed before this error is returned, so a failed check does
                            // not leave DeviceManager connected.
                            return new 
                            { 
                                success = false, 
                                error = $"设备验证失败：{verifyEx.Message}",
                                type = "serial",
                                port = port,
                                baudRate = baudRate
                            };
                        }
                    }
                    else
                    {
                        // ConnectSerial returned false, so no link was opened and no verification
                        // commands are sent.
                        return new { success = false, error = "串口连接失败", type = "serial", port = port, baudRate = baudRate };
                    }
                }
                else if (connectionType == "network" || connectionType == "wifi")
                {
                    // "network" and "wifi" share this branch, and the response type is always
                    // "network". Here "port" is the TCP port number, while in the serial branch it
                    // is the serial port name.
                    var ip = data.ContainsKey("ip") ? data["ip"]?.ToString() : null;
                    // 4030 is used unless the request supplies a port.
                    var port = 4030; // OnStep 默认端口
                    
                    if (data.ContainsKey("port"))
                    {
                        // A non-numeric port value throws here and is reported by the outer catch
                        // before any connection attempt is made.
                        port = Convert.ToInt32(data["port"]);
                    }

                    if (string.IsNullOrEmpty(ip))
                    {
                        return new { success = false, error = "请指定 IP 地址" };
                    }

                    // 先建立网络连接
                    var result = _deviceManager.ConnectNetwork(ip, port);
                    // Same verification and state-recording sequence as the serial branch, run
                    // against the network link.
                    if (result)
                    {
                        // 验证设备是否为 On-Step 设备 - 发送 :GVP# 命令
                        try
                        {
                            var gvpResponse = _deviceManager.SendCommand(":GVP");
                            
                            // On-Step 设备的产品名称返回 "On-Step"
                            if (string.IsNullOrEmpty(gvpResponse) || !gvpResponse.Contains("On-Step"))
                            {
                                // 非 On-Step 设备，断开连接
                                _deviceManager.Disconnect();
                                return new 
                                { 
                                    success = false, 
                                    error = $"设备验证失败：未识别为 OnStep 设备 (返回: {gvpResponse})",
                                    type = "network",
                                    ip = ip,
                                    port = port
                                };
                            }
                            
                            // 是 On-Step 设备，获取版本号 - 发送 :GVN# 命令
                            var gvnResponse = _deviceManager.SendCommand(":GVN");
                            
                            // 保存版本号到 DeviceManager
                            _deviceManager.SetGvnResponse(gvnResponse);
                            
                            // 获取机架类型 - 发送 :GU# 命令
                            var guResponse = _deviceManager.SendCommand(":GU");
                            var mountType = ParseMountType(guResponse);
                            _deviceManager.SetMountType(mountType);
                            
                            return new { 
                                success = true, 
                                message = "网络连接成功", 
                                type = "network",
                                ip = ip,
                                port = port,
                                gvpResponse = gvpResponse,
                                gvnResponse = gvnResponse,
                                mountType = mountType
                            };
                        }
                        catch (Exception verifyEx)
                        {
                            // 验证失败，断开连接
                            _deviceManager.Disconnect();
                            return new 
                            { 
                                success = false, 
                                error = $"设备验证失败：{verifyEx.Message}",
                                type = "network",
                                ip = ip,
                                port = port
                            };
                        }
                    }
                    else
                    {
                        return new { success = false, error = "网络连接失败", type = "network", ip = ip, port = port };
                    }
                }
                else if (connectionType == "ascom")
                {
                    // Missing keys take defaults here: connectionType becomes "serial" and
                    // ascomDriver becomes "quarotro". A key that is present with a null value
                    // yields null rather than the default.
                    var ascomConnectionType = data.ContainsKey("connectionType") ? data["connectionType"]?.ToString() : "serial";
                    // In this branch "port" is the serial port name, and the TCP port is read from
                    // the separate networkPort key.
                    var ascomPort = data.ContainsKey("port") ? data["port"]?.ToString() : null;
                    var ascomBaudRate = 9600;
                    if (data.ContainsKey("baudRate"))
                    {
                        ascomBaudRate = Convert.ToInt32(data["baudRate"]);
                    }
                    var ascomIp = data.ContainsKey("ip") ? data["ip"]?.ToString() : null;
                    var ascomNetworkPort = 4030;
                    if (data.ContainsKey("networkPort"))
                    {
                        ascomNetworkPort = Convert.ToInt32(data["networkPort"]);
                    }
                    var ascomDriver = data.ContainsKey("ascomDriver") ? data["ascomDriver"]?.ToString() : "quarotro";

                    // DeviceManager's result object is returned as-is. No :GVP verification or
                    // mount-type parsing happens on this path.
                    return _deviceManager.ConnectAscom(ascomConnectionType, ascomPort, ascomBaudRate, ascomIp, ascomNetworkPort, ascomDriver);
                }
                else
                {
                    // Reached for a missing type or any value other than serial, network, wifi or
                    // ascom.
                    return new { success = false, error = "未知的连接类型" };
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the verification blocks, such as a non-numeric baudRate
                // or port, or an exception from ConnectSerial, ConnectNetwork or ConnectAscom.
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Disconnect from device
        /// </summary>
        public object Disconnect()
        {
            try
            {
                // Delegates to the shared DeviceManager, so this closes whichever link is open
                // regardless of how it was opened.
                _deviceManager.Disconnect();
                return new { success = true, message = "设备已断开连接" };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Get connection status
        /// </summary>
        public object GetStatus()
        {
            try
            {
                // connectionType is the lowercased enum name of DeviceManager's current connection
                // type.
                return new
                {
                    success = true,
                    isConnected = _deviceManager.IsConnected,
                    connectionType = _deviceManager.CurrentConnectionType.ToString().ToLower()
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Check if ASCOM is available
        /// </summary>
        public object CheckAscomAvailable()
        {
            try
            {
                // The availability info is read by reflection, looking up properties by name, so
                // this code doesn't need to know the concrete type of the returned object.
                var ascomInfo = _deviceManager.GetAscomAvailabilityInfo();
                var available = false;
                var version = string.Empty;

                if (ascomInfo != null)
                {
                    var ascomType = ascomInfo.GetType();
                    // GetProperty matches names case-sensitively. If a property named exactly
                    // "available" or "version" is missing, the default false or empty string is
                    // kept.
                    var availableProperty = ascomType.GetProperty("available");
                    var versionProperty = ascomType.GetProperty("version");

                    if (availableProperty != null)
                    {
                        // The cast throws if "available" holds something other than a bool. The
                        // catch below then returns success = false.
                        available = (bool)availableProperty.GetValue(ascomInfo, null);
                    }

                    if (versionProperty != null)
                    {
                        version = versionProperty.GetValue(ascomInfo, null) as string ?? string.Empty;
                    }
                }
                
                // The version suffix is printed only when the version is not blank.
                Console.WriteLine($"ASCOM 可用性检查结果: {(available ? "可用" : "不可用")}{(string.IsNullOrWhiteSpace(version) ? "" : $"，版本: {version}")}");
                
                return new
                {
                    success = true,
                    available = available,
                    version = version,
                    message = available ? "ASCOM 可用" : "ASCOM 不可用，请安装 ASCOM Platform。请检查后端控制台输出以获取详细信息。"
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ ASCOM 可用性检查异常: {ex.Message}");
                Console.WriteLine($"  堆栈跟踪: {ex.StackTrace}");
                return new
                {
                    success = false,
                    available = false,
                    version = string.Empty,
                    error = ex.Message
                };
            }
        }

        /// <summary>
        /// Works like CheckAscomAvailable but also reads "progId". It starts from
        /// AscomService.ProgIdOnStep and keeps that value unless the driver info supplies a
        /// non-null string.
        /// </summary>
        public object CheckOnStepAscomDriver()
        {
            try
            {
                var driverInfo = _deviceManager.GetOnStepDriverInfo();
                var available = false;
                var version = string.Empty;
                var progId = AscomService.ProgIdOnStep;

                if (driverInfo != null)
                {
                    var driverType = driverInfo.GetType();
                    var availableProperty = driverType.GetProperty("available");
                    var versionProperty = driverType.GetProperty("version");
                    var progIdProperty = driverType.GetProperty("progId");

                    if (availableProperty != null)
                    {
                        available = (bool)availableProperty.GetValue(driverInfo, null);
                    }

                    if (versionProperty != null)
                    {
                        version = versionProperty.GetValue(driverInfo, null) as string ?? string.Empty;
                    }

                    if (progIdProperty != null)
                    {
                        // A null progId value keeps the default ProgID rather than clearing it.
                        progId = progIdProperty.GetValue(driverInfo, null) as string ?? progId;
                    }
                }

                Console.WriteLine($"OnStep ASCOM 驱动检查结果: {(available ? "已注册" : "未注册")}{(string.IsNullOrWhiteSpace(version) ? "" : $"，版本: {version}")}{(string.IsNullOrWhiteSpace(progId) ? "" : $"，ProgID: {progId}")}");

                return new
                {
                    success = true,
                    available = available,
                    version = version,
                    progId = progId,
                    message = available ? "OnStep ASCOM 驱动已注册" : "未检测到 OnStep ASCOM 驱动，请安装 OnStep ASCOM 驱动程序。"
                };
            }
            catch (Exception ex)
            {
                // The error response still carries the default ProgID, so the client can show
                // which driver it looked for.
                Console.WriteLine($"✗ OnStep ASCOM 驱动检查异常: {ex.Message}");
                return new
                {
                    success = false,
                    available = false,
                    version = string.Empty,
                    progId = AscomService.ProgIdOnStep,
                    error = ex.Message
                };
            }
        }

        /// <summary>
        /// Mirrors CheckOnStepAscomDriver, using the QuaroTro driver info and
        /// AscomService.ProgIdQuaroTro as the default ProgID.
        /// </summary>
        public object CheckQuaroTroAscomDriver()
        {
            try
            {
                var driverInfo = _deviceManager.GetQuaroTroDriverInfo();
                var available = false;
                var version = string.Empty;
                var progId = AscomService.ProgIdQuaroTro;

                if (driverInfo != null)
                {
                    var driverType = driverInfo.GetType();
                    var availableProperty = driverType.GetProperty("available");
                    var versionProperty = driverType.GetProperty("version");
                    var progIdProperty = driverType.GetProperty("progId");

                    if (availableProperty != null)
                    {
                        available = (bool)availableProperty.GetValue(driverInfo, null);
                    }

                    if (versionProperty != null)
                    {
                        version = versionProperty.GetValue(driverInfo, null) as string ?? string.Empty;
                    }

                    if (progIdProperty != null)
                    {
                        progId = progIdProperty.GetValue(driverInfo, null) as string ?? progId;
                    }
                }

                Console.WriteLine($"QUAROTRO ASCOM 驱动检查结果: {(available ? "已注册" : "未注册")}{(string.IsNullOrWhiteSpace(version) ? "" : $"，版本: {version}")}{(string.IsNullOrWhiteSpace(progId) ? "" : $"，ProgID: {progId}")}");

                return new
                {
                    success = true,
                    available = available,
                    version = version,
                    progId = progId,
                    message = available ? "QUAROTRO ASCOM 驱动已注册" : "未检测到 QUAROTRO ASCOM 驱动，请安装 QUAROTRO ASCOM 驱动程序。"
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ QUAROTRO ASCOM 驱动检查异常: {ex.Message}");
                return new
                {
                    success = false,
                    available = false,
                    version = string.Empty,
                    progId = AscomService.ProgIdQuaroTro,
                    error = ex.Message
                };
            }
        }

        /// <summary>
        /// Initialize ASCOM driver
        /// </summary>
        public object InitializeAscom()
        {
            try
            {
                // On success, DeviceManager's own result object is returned unchanged, and only
                // exceptions are wrapped here.
                return _deviceManager.InitializeAscom();
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Reduces a :GU reply to a single-letter code by testing for characters in a fixed order,
        /// so the first match wins.
        /// </summary>
        private string ParseMountType(string guResponse)
        {
            // A null, empty or "N/A" reply maps to "N", the same code used when no letter matches.
            if (string.IsNullOrEmpty(guResponse) || guResponse == "N/A")
            {
                return "N"; // 默认为 Unknown
            }

            // E is tested before K, A and L, so a reply containing both "E" and "A" returns "E".
            if (guResponse.Contains("E"))
            {
                return "E"; // Equatorial
            }
            else if (guResponse.Contains("K"))
            {
                return "P";
            }
            else if (guResponse.Contains("A"))
            {
                return "A"; // Alt/Az
            }
            else if (guResponse.Contains("L"))
            {
                return "L";
            }
            else
            {
                return "N"; // Unknown
            }
        }
    }
}
