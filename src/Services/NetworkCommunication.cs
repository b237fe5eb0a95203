/*
 * Keeps one TCP connection to a device and runs request-reply exchanges over it: each command goes
 * out as ASCII ending in '#', and the reply is gathered by polling the stream every 50 ms until it
 * ends in '#' or the wait runs out. The connect, disconnect, send and read methods share one lock,
 * so exchanges from different threads never interleave on the socket. Connect must succeed first;
 * SendCommand and ReadResponse throw InvalidOperationException otherwise.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace QuaroTro.Backend.Services
{
    /// <summary>
    /// 网络通信类 - 负责以太网连接（TCP）
    /// </summary>
    public class NetworkCommunication : IDisposable
    {
        /// <summary>
        /// Every public method except the IsConnected getter holds this lock for its whole run,
        /// including the sleeps in SendCommand, so a long reply wait blocks all other callers.
        /// </summary>
        private readonly object _lock = new object();
        private TcpClient _client;
        private NetworkStream _stream;
        private bool _isConnected;

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => _isConnected && _client != null && _client.Connected;

        /// <summary>
        /// 连接到服务器
        /// </summary>
        public bool Connect(string ipAddress, int port = 4030)
        {
            lock (_lock)
            {
                try
                {
                    // Reconnecting tears down the old client first, also one the peer dropped or
                    // one left from a failed connect. Disconnect takes the same lock again, which
                    // is allowed because Monitor locks are re-entrant.
                    if (_client != null)
                        Disconnect();

                    // A new TcpClient is built on each connect, since a closed one cannot be
                    // reused; the 1000 ms timeouts bound blocking reads and writes on its stream.
                    _client = new TcpClient();
                    _client.ReceiveTimeout = 1000;
                    _client.SendTimeout = 1000;

                    // A refused or unreachable host throws here; the catch below closes the
                    // partial client and returns false instead of rethrowing.
                    _client.Connect(ipAddress, port);
                    _stream = _client.GetStream();
                    _isConnected = true;

                    Console.WriteLine($"✓ 网络连接成功: {ipAddress}:{port}");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 网络连接失败: {ex.Message}");
                    _client?.Close();
                    _client = null;
                    _isConnected = false;
                    return false;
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
                    // The stream is closed before the client that owns it, and each is nulled, so
                    // a second call, such as Dispose after Disconnect, only logs.
                    if (_stream != null)
                    {
                        _stream.Close();
                        _stream.Dispose();
                        _stream = null;
                    }

                    if (_client != null)
                    {
                        _client.Close();
                        _client.Dispose();
                        _client = null;
                    }

                    _isConnected = false;
                    Console.WriteLine("✓ 网络已断开");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 网络断开失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 发送指令并读取响应（线程安全）
        /// </summary>
        public string SendCommand(string command)
        {
            return SendCommand(command, 2000);
        }

        /// <summary>
        /// 发送指令并按指定超时读取响应（长耗时指令使用）
        /// </summary>
        public string SendCommand(string command, int responseTimeoutMs)
        {
            lock (_lock)
            {
                if (!IsConnected)
                    throw new InvalidOperationException("网络未连接");

                try
                {
                    // 确保以 # 结尾
                    if (!command.EndsWith("#"))
                        command += "#";

                    // 丢弃上一条指令超时后迟到的响应，以免被当作本条指令的响应
                    while (_stream.DataAvailable)
                        _stream.Read(new byte[1024], 0, 1024);

                    // 发送指令
                    byte[] sendData = Encoding.ASCII.GetBytes(command);
                    _stream.Write(sendData, 0, sendData.Length);
                    _stream.Flush();

                    Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] → 发送: {command.TrimEnd('#')}");

                    // 部分指令仅控制硬件，不会回传——不读响应
                    if (CommandResponsePolicy.IsNoResponseCommand(command))
                    {
                        Console.WriteLine($"! 指令允许无回传，跳过响应读取: {command.TrimEnd('#')}");
                        return string.Empty;
                    }

                    // A zero or negative timeout falls back to 2000 ms. The poll count is the wait
                    // divided by 50, at least 1: 2000 gives 40, 120 gives 2, and 30 gives 1. Time
                    // spent reading comes on top, so the real wait can run longer.
                    int maxWaitMs = responseTimeoutMs > 0 ? responseTimeoutMs : 2000;
                    int pollMs = 50;
                    int iterations = Math.Max(1, maxWaitMs / pollMs);

                    var reply = new StringBuilder();
                    for (int i = 0; i < iterations; i++)
                    {
                        System.Threading.Thread.Sleep(pollMs);

                        // Chunks are gathered until the reply ends with '#', so a reply split
                        // across TCP segments or longer than 1024 bytes comes back whole. A
                        // reply without '#' is returned as it stands when the wait ends.
                        while (_stream.DataAvailable)
                        {
                            byte[] readBuffer = new byte[1024];
                            int bytesRead = _stream.Read(readBuffer, 0, readBuffer.Length);
                            reply.Append(Encoding.ASCII.GetString(readBuffer, 0, bytesRead));
                        }

                        // Ends early once the text, ignoring trailing whitespace, ends in '#'; on
                        // the last poll any partial text is returned. Example: "OK#\r\n" passes
                        // the check and becomes "OK" below, while "A##" becomes "A".
                        if (reply.ToString().TrimEnd().EndsWith("#") || (i == iterations - 1 && reply.Length > 0))
                        {
                            string result = reply.ToString().Trim().TrimEnd('#');

                            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ← 接收: {result}");
                            return result;
                        }
                    }

                    // This is the same empty string a no-response command returns, so callers
                    // cannot tell a missing reply from one that was never expected.
                    Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ⚠ 未收到响应（{maxWaitMs}ms 超时），视为静默成功");
                    return string.Empty;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 命令发送失败: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// 读取响应（如果有数据）
        /// </summary>
        public string ReadResponse(int timeout = 1000)
        {
            lock (_lock)
            {
                if (!IsConnected)
                    throw new InvalidOperationException("网络未连接");

                try
                {
                    // This receive timeout stays on the client for later reads as well.
                    _client.ReceiveTimeout = timeout;

                    // Reads at most one 1024-byte chunk that is already waiting; with nothing
                    // waiting it returns an empty string at once rather than waiting for the
                    // timeout.
                    if (_stream.DataAvailable)
                    {
                        byte[] readBuffer = new byte[1024];
                        int bytesRead = _stream.Read(readBuffer, 0, readBuffer.Length);
                        return Encoding.ASCII.GetString(readBuffer, 0, bytesRead).Trim();
                    }

                    return string.Empty;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 读取响应失败: {ex.Message}");
                    throw;
                }
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
