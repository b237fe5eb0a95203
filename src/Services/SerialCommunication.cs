/*
 * Owns one serial port and exchanges text commands with it, each answered by a reply ending with
 * '#'. One lock covers connect, disconnect and every send, so each command's write and its read
 * stay paired and two sends never interleave on the port. Connect closes any earlier port first,
 * and on failure leaves the port null so IsConnected is false. Static helpers use WMI, on Windows
 * only, to find the COM names of USB serial adapters by vendor ID.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace QuaroTro.Backend.Services
{
    /// <summary>
    /// 串口通信类 - 负责 USB 串口连接（8N1）
    /// </summary>
    public class SerialCommunication
    {
        private readonly object _lock = new object();
        private SerialPort _port;

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => _port != null && _port.IsOpen;

        /// <summary>
        /// 打开串口
        /// </summary>
        public bool Connect(string portName, int baudRate = 9600)
        {
            lock (_lock)
            {
                try
                {
                    // Disconnect takes _lock again on the same thread; Monitor locks are
                    // reentrant, so this nested call does not deadlock.
                    Disconnect();

                    _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                    // Only the write timeout is fixed here; the read timeout is set for each
                    // command in SendCommand.
                    _port.WriteTimeout = 1000;
                    _port.Open();

                    Console.WriteLine($"✓ 串口连接成功: {portName} ({baudRate})");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 串口连接失败: {ex.Message}");
                    _port = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                try
                {
                    if (_port != null)
                    {
                        _port.Close();
                        _port.Dispose();
                        _port = null;
                        Console.WriteLine("✓ 串口已断开");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 串口断开失败: {ex.Message}");
                }
            }
        }

        public string[] GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        public string SendCommand(string command)
        {
            return SendCommand(command, 2000);
        }

        /// <summary>
        /// 发送指令并读取以 # 结尾的响应；超时抛出 TimeoutException
        /// </summary>
        public string SendCommand(string command, int responseTimeoutMs)
        {
            lock (_lock)
            {
                if (!IsConnected)
                    throw new InvalidOperationException("串口未连接");

                try
                {
                    // Appends the terminator if missing, so ":GR" is sent as ":GR#".
                    if (!command.EndsWith("#"))
                        command += "#";

                    _port.Write(command);
                    Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] → 发送: {command.TrimEnd('#')}");

                    // The command is written before this check, so commands named by the policy
                    // still reach the mount. For them an empty string is returned and no reply is
                    // awaited.
                    if (CommandResponsePolicy.IsNoResponseCommand(command))
                    {
                        Console.WriteLine($"! 指令允许无回传，跳过响应读取: {command.TrimEnd('#')}");
                        return string.Empty;
                    }

                    // A timeout of 0 or less falls back to 2000 ms. ReadTo consumes the '#' and
                    // leaves it out of the result. On a timeout, the TimeoutException is logged
                    // and rethrown to the caller.
                    _port.ReadTimeout = responseTimeoutMs > 0 ? responseTimeoutMs : 2000;
                    string result = _port.ReadTo("#").Trim();

                    Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ← 接收: {result}");
                    return result;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 命令发送失败: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// CH340 系列（VID_1A86）与 CP210x（VID_10C4）的串口
        /// </summary>
        public static string[] GetSupportedUsbSerialPorts()
        {
            return FindUsbSerialPorts("VID_1A86", "VID_10C4");
        }

        public static string[] GetCH340Ports()
        {
            return FindUsbSerialPorts("VID_1A86");
        }

        /// <summary>
        /// Returns an empty array on any platform other than Windows. A device matches when its
        /// PNPDeviceID contains any of the vendor tokens, ignoring case. The COM name is then taken
        /// from the bracketed part of its display name, so "USB Serial (COM3)" gives "COM3".
        /// </summary>
        private static string[] FindUsbSerialPorts(params string[] vidTokens)
        {
            var ports = new List<string>();
            // WMI 仅在 Windows 上可用，与 UsbSerialDriverProbe 一致
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return ports.ToArray();

            using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (ManagementBaseObject row in searcher.Get())
                {
                    var pnp = row["PNPDeviceID"]?.ToString() ?? string.Empty;
                    if (!vidTokens.Any(vid => pnp.IndexOf(vid, StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;

                    var match = Regex.Match(row["Name"]?.ToString() ?? string.Empty, @"\((COM\d+)\)");
                    if (match.Success)
                        ports.Add(match.Groups[1].Value);
                }
            }

            return ports.ToArray();
        }
    }
}
