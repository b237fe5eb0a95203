/*
 * Runs esptool as a child process to flash or erase a board over a serial port, and lets callers
 * poll the job. Start refuses while the previous job is "running", disconnects the mount so the
 * port is free, resets the output, progress and exit code, launches the process and returns at
 * once. A background task waits for the process to exit and records the result. AddLine collects
 * lines from both output streams and updates progress from percentages. All of this shared state
 * is guarded by _lock, and the two getters return snapshots taken under it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using QuaroTro.Backend.Services;

namespace QuaroTro.Backend.Controllers
{
    /// <summary>
    /// Firmware API Controller：通过 esptool 烧录或擦除主板固件，同一时间只运行一个任务
    /// </summary>
    public class FirmwareController
    {
        private readonly DeviceManager _deviceManager;
        private readonly object _lock = new object();
        private readonly List<string> _output = new List<string>();
        private string _operation = string.Empty;
        private string _status = "idle";
        private int _progress;
        private int? _exitCode;

        public FirmwareController()
        {
            _deviceManager = DeviceManager.Instance;
        }

        public object FlashFirmware(Dictionary<string, object> data)
        {
            try
            {
                if (data == null) return new { success = false, error = "请求数据为空" };
                string port = data.ContainsKey("port") ? data["port"]?.ToString() : null;
                string filePath = data.ContainsKey("filePath") ? data["filePath"]?.ToString() : null;
                if (string.IsNullOrEmpty(port)) return new { success = false, error = "请指定串口号" };
                if (string.IsNullOrEmpty(filePath)) return new { success = false, error = "请指定固件文件" };
                if (!File.Exists(filePath)) return new { success = false, error = $"固件文件不存在: {filePath}" };
                // Defaults to 460800. A value that is not numeric makes Convert.ToInt32 throw, and
                // the catch below turns that into an error result.
                int baudRate = data.ContainsKey("baudRate") ? Convert.ToInt32(data["baudRate"]) : 460800;

                return Start("flash", $"--port \"{port}\" --baud {baudRate} write_flash 0x0 \"{filePath}\"", "固件烧录已开始");
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        public object EraseFirmware(Dictionary<string, object> data)
        {
            try
            {
                if (data == null) return new { success = false, error = "请求数据为空" };
                string port = data.ContainsKey("port") ? data["port"]?.ToString() : null;
                if (string.IsNullOrEmpty(port)) return new { success = false, error = "请指定串口号" };

                return Start("erase", $"--port \"{port}\" erase_flash", "固件擦除已开始");
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        private object Start(string operation, string arguments, string message)
        {
            lock (_lock)
            {
                // The status check here and the switch to "running" below happen under the same
                // lock, so two requests cannot both start a job. A "completed" or "failed" status
                // allows a new one.
                if (_status == "running") return new { success = false, error = "已有固件任务正在进行" };

                // 烧录工具需要独占串口
                if (_deviceManager.IsConnected) _deviceManager.Disconnect();

                var process = new Process
                {
                    StartInfo = new ProcessStartInfo("esptool", arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                process.OutputDataReceived += (s, e) => AddLine(e.Data);
                process.ErrorDataReceived += (s, e) => AddLine(e.Data);

                _output.Clear();
                _operation = operation;
                _progress = 0;
                _exitCode = null;
                // If the process cannot start, the exception leaves Start with the output already
                // cleared and progress at 0, but the status unchanged from before.
                process.Start();
                _status = "running";
                Console.WriteLine($"→ esptool {arguments}");
                // Output events can arrive on other threads from here on, which is why AddLine
                // takes the lock.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                System.Threading.Tasks.Task.Run(() =>
                {
                    // Waiting happens outside the lock so polling continues during the job. An
                    // exit code of 0 forces progress to 100, even if the last percentage line
                    // reported less.
                    process.WaitForExit();
                    lock (_lock)
                    {
                        _exitCode = process.ExitCode;
                        _status = process.ExitCode == 0 ? "completed" : "failed";
                        if (process.ExitCode == 0) _progress = 100;
                    }
                    Console.WriteLine($"{(process.ExitCode == 0 ? "✓" : "✗")} esptool 结束，退出码 {process.ExitCode}");
                    process.Dispose();
                });

                return new { success = true, message };
            }
        }

        private void AddLine(string line)
        {
            if (line == null) return;
            lock (_lock)
            {
                _output.Add(line);
                // The pattern matches a parenthesised percentage with an optional space, so "(42
                // %)" or "(42%)" sets progress to 42. Progress follows the latest match, so it can
                // drop if a later stage restarts its count.
                var match = Regex.Match(line, @"\((\d{1,3}) ?%\)");
                if (match.Success) _progress = int.Parse(match.Groups[1].Value);
            }
        }

        public object GetProgress()
        {
            lock (_lock)
            {
                return new { success = true, operation = _operation, status = _status, progress = _progress, exitCode = _exitCode };
            }
        }

        public object GetCommandOutput()
        {
            lock (_lock)
            {
                // ToArray copies the lines, so the returned array does not grow as more output
                // arrives.
                return new { success = true, lines = _output.ToArray(), count = _output.Count };
            }
        }
    }
}
