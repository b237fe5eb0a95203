/*
 * Answers read and write requests for the telescope mount by sending text commands through the
 * shared DeviceManager, and always returns an anonymous object with a success flag plus either
 * data or an error message. Reads go through Read: it refuses when the mount is disconnected, runs
 * a whole batch of queries as one delegate passed to ExecuteCommandExclusive, and turns any
 * exception into an error object. Writes go through Apply. It first validates the request
 * dictionary and builds a list of commands, sending nothing if any value is invalid. It then sends
 * the list in order and stops at the first reply that is not an acknowledgement. RunCommand
 * forwards raw command text supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaroTro.Backend.Services;

namespace QuaroTro.Backend.Controllers
{
    /// <summary>
    /// Device API Controller：读取与设置赤道仪的信息、位置、时间和配置
    /// </summary>
    public class DeviceController
    {
        private readonly DeviceManager _deviceManager;
        private readonly ControlController _controlController;

        // SX93 预设 1-5 对应的 GOTO 速度倍率；挡位 = 5 - 预设
        private static readonly double[] GotoPresetSpeeds = { 2.0, 1.5, 1.0, 0.75, 0.5 };

        public DeviceController()
        {
            _deviceManager = DeviceManager.Instance;
            // This instance is used only for TryReadMountLocation in ReadSite; every other
            // ControlController call in this class is static.
            _controlController = new ControlController();
        }

        /// <summary>
        /// Every reply is passed through ControlController.NormalizeResponse before any parsing.
        /// Query checks neither the connection nor exclusivity, and in this class it is only called
        /// inside a Read batch.
        /// </summary>
        private string Query(string command)
        {
            return ControlController.NormalizeResponse(_deviceManager.SendCommand(command));
        }

        private static int ParseNumber(string response)
        {
            // Trailing '*' characters are stripped before a signed integer is parsed: a limit
            // reply such as "+10*" gives 10 and "-05*" gives -5. A decimal point or an empty reply
            // throws FormatException, which Read turns into an error result.
            return int.Parse(response.TrimEnd('*'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        private object Read(Func<object> read)
        {
            // When disconnected, the error is returned without touching the port. Otherwise the
            // delegate runs once and its object is returned as is. An exception from any query or
            // parse, including one a delegate throws on purpose for a bad reply, replaces the
            // whole result, so callers never receive partly filled data.
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                return _deviceManager.ExecuteCommandExclusive(read);
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Reads the host's time zone, not the mount's, and needs no connection. The offset is
        /// positive east of UTC and includes any daylight saving in effect now, so UTC+8 gives 480.
        /// </summary>
        public object GetSystemTimeZone()
        {
            try
            {
                var zone = TimeZoneInfo.Local;
                return new
                {
                    success = true,
                    timeZoneId = zone.Id,
                    displayName = zone.DisplayName,
                    utcOffsetMinutes = (int)zone.GetUtcOffset(DateTime.Now).TotalMinutes
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        public object GetDeviceInfo()
        {
            // Product and firmware fields are the mount's normalized reply strings, not parsed
            // values; mountType comes from DeviceManager rather than from a query.
            return Read(() => new
            {
                success = true,
                productName = Query(":GVP#"),
                firmwareVersion = Query(":GVN#"),
                firmwareDate = Query(":GVD#"),
                firmwareTime = Query(":GVT#"),
                mountType = _deviceManager.MountType
            });
        }

        public object GetPosition()
        {
            return Read(ReadPosition);
        }

        private object ReadPosition()
        {
            // Four separate queries are made, so each value may come from a slightly different
            // moment. The angles are returned as the mount's own strings, without conversion.
            return new { success = true, ra = Query(":GR#"), dec = Query(":GD#"), altitude = Query(":GA#"), azimuth = Query(":GZ#") };
        }

        public object GetMountStatus()
        {
            return Read(ReadMountStatus);
        }

        private object ReadMountStatus()
        {
            // The flags come from single characters of the status reply, and case matters because
            // string.Contains is case-sensitive. A lowercase 'n' clears tracking, an uppercase 'N'
            // clears slewing, and 'P' and 'H' set parked and atHome. For example, "nNpE" gives all
            // four flags false, because the lowercase 'p' does not match 'P'. An empty reply
            // reports tracking and slewing as true.
            string status = Query(":GU#");
            return new
            {
                success = true,
                status,
                tracking = !status.Contains("n"),
                slewing = !status.Contains("N"),
                parked = status.Contains("P"),
                atHome = status.Contains("H"),
                mountType = _deviceManager.MountType
            };
        }

        public object GetTelescopeTelemetry()
        {
            // Both private readers run inside one batch, so position and status come from a single
            // exclusive call. Each nested object carries its own success flag.
            return Read(() => new { success = true, position = ReadPosition(), status = ReadMountStatus() });
        }

        public object GetGotoRateData()
        {
            return Read(() =>
            {
                int gear = ReadGotoRateGear(out double currentRate, out double defaultRate);
                return new { success = true, gear, currentRate, defaultRate };
            });
        }

        private int ReadGotoRateGear(out double currentRate, out double defaultRate)
        {
            // Both replies must parse as invariant-culture numbers; otherwise FormatException
            // reaches Read.
            currentRate = double.Parse(Query(":GX92#"), CultureInfo.InvariantCulture);
            defaultRate = double.Parse(Query(":GX93#"), CultureInfo.InvariantCulture);
            // The speed is the default rate divided by the current rate. Example: a current rate
            // of 42.667 with a default of 64 gives about 1.5, which is nearest to GotoPresetSpeeds
            // index 1, so the preset is 2 and the gear is 3.
            double speed = defaultRate / currentRate;
            // OrderBy is stable, so when two presets are equally close the lower index wins. Gears
            // therefore range from 0 to 4.
            int preset = Enumerable.Range(0, GotoPresetSpeeds.Length)
                .OrderBy(i => Math.Abs(GotoPresetSpeeds[i] - speed))
                .First() + 1;
            return 5 - preset;
        }

        public object GetAlignmentOverview()
        {
            return Read(() =>
            {
                string reply = Query(":A?#");
                // The reply must start with three digits: maximum stars, current star and last
                // required star. For example, "912" gives 9, 1 and 2 with inProgress true, while
                // "900" means no alignment is running. Characters after the third are ignored. A
                // shorter or non-digit reply throws inside the batch, so Read reports it with the
                // raw reply.
                if (reply.Length < 3 || !reply.Take(3).All(char.IsDigit))
                    throw new InvalidOperationException($"设备返回的校准状态无效: {reply}");
                int currentStar = reply[1] - '0';
                return new
                {
                    success = true,
                    maxStars = reply[0] - '0',
                    currentStar,
                    lastRequiredStar = reply[2] - '0',
                    inProgress = currentStar > 0
                };
            });
        }

        public object GetPolarAlignmentDeviation()
        {
            return Read(() =>
            {
                string altitude = Query(":GX02#");
                string azimuth = Query(":GX03#");
                // Both replies must parse as invariant-culture floats; for example, "+95" gives
                // 95. If either one fails, the message quotes both raw replies.
                if (!double.TryParse(altitude, NumberStyles.Float, CultureInfo.InvariantCulture, out double altitudeArcsec) ||
                    !double.TryParse(azimuth, NumberStyles.Float, CultureInfo.InvariantCulture, out double azimuthArcsec))
                {
                    throw new InvalidOperationException($"设备返回的极轴误差无效: {altitude} / {azimuth}");
                }
                return new { success = true, altitudeArcsec, azimuthArcsec };
            });
        }

        public object GetSettingsPageData()
        {
            return Read(ReadSite);
        }

        private object ReadSite()
        {
            // Throwing here ends the whole batch. GetSearchPageData therefore returns no position
            // either when the location cannot be read. Date, time and UTC offset are returned as
            // raw reply strings.
            if (!_controlController.TryReadMountLocation(out double latitude, out double longitude))
                throw new InvalidOperationException("无法读取设备位置");
            return new
            {
                success = true,
                latitude,
                longitude,
                date = Query(":GC#"),
                time = Query(":GL#"),
                utcOffset = Query(":GG#")
            };
        }

        public object GetConfigPageData()
        {
            // Each numeric field goes through ParseNumber, so one malformed reply fails the whole
            // page rather than leaving a single field empty. autoFlip is true only for the exact
            // reply "1", and the pier side is passed through as text. Backlash is read here with
            // the '%' prefix, while SetAdvancedConfig writes it with '$'.
            return Read(() => new
            {
                success = true,
                horizonLimit = ParseNumber(Query(":Gh#")),
                overheadLimit = ParseNumber(Query(":Go#")),
                meridianLimitEast = ParseNumber(Query(":GXE9#")),
                meridianLimitWest = ParseNumber(Query(":GXEA#")),
                autoFlip = Query(":GX95#") == "1",
                preferredPierSide = Query(":GX96#"),
                backlashRa = ParseNumber(Query(":%BR#")),
                backlashDec = ParseNumber(Query(":%BD#"))
            });
        }

        public object GetConnectionPageData()
        {
            try
            {
                // Does not go through Read, so it works while disconnected. The port list is
                // fetched every time, but firmwareVersion is DeviceManager's stored GvnResponse
                // rather than a fresh query.
                return new
                {
                    success = true,
                    isConnected = _deviceManager.IsConnected,
                    connectionType = _deviceManager.CurrentConnectionType.ToString().ToLower(),
                    ports = _deviceManager.GetAvailablePorts(),
                    firmwareVersion = _deviceManager.GvnResponse,
                    mountType = _deviceManager.MountType
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        public object GetControlPageData()
        {
            return Read(() => new
            {
                success = true,
                status = ReadMountStatus(),
                gotoRateGear = ReadGotoRateGear(out _, out _)
            });
        }

        public object GetSearchPageData()
        {
            return Read(() => new { success = true, site = ReadSite(), position = ReadPosition() });
        }

        /// <summary>
        /// 依次发送设置指令，每条都须得到 1 应答；返回第一条被拒绝的值
        /// </summary>
        private object Apply(Dictionary<string, object> data, Func<List<(string command, string name, object value)>, string> collect)
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                if (data == null) return new { success = false, error = "请求数据为空" };

                // collect fills the list and returns error text, or null when valid. Validation
                // finishes before anything is sent, so one bad field means nothing is written at
                // all.
                var commands = new List<(string command, string name, object value)>();
                string error = collect(commands);
                if (error != null) return new { success = false, error };

                // Commands are sent in list order and nothing is rolled back. If SetLocation's
                // latitude is accepted but its longitude is rejected, the new latitude stays in
                // the mount.
                return _deviceManager.ExecuteCommandExclusive(() =>
                {
                    foreach (var (command, name, value) in commands)
                    {
                        // SendCommand is used directly, not Query, so IsSuccessAck sees the
                        // unnormalized reply.
                        if (!ControlController.IsSuccessAck(_deviceManager.SendCommand(command)))
                            return new { success = false, error = $"设备拒绝{name}: {value}" };
                    }
                    return new { success = true, message = "设置已生效" };
                });
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// 读取可选的整数设置项；值无效时返回错误
        /// </summary>
        private static string AddNumber(List<(string command, string name, object value)> commands, Dictionary<string, object> data, string key, string format, string name)
        {
            // A key that is missing or null means the value was not provided and is not an error,
            // so every limit and backlash value is optional. A value that is present but that
            // TryGetFiniteDouble rejects produces an error.
            if (!data.ContainsKey(key) || data[key] == null) return null;
            if (!ControlController.TryGetFiniteDouble(data, key, out double number)) return $"{name}无效";
            // Math.Round uses banker's rounding: 2.5 gives 2, 3.5 gives 4, and -7.6 gives -8,
            // which formats as ":Sh-08#" for horizonLimit.
            int value = (int)Math.Round(number);
            commands.Add((string.Format(CultureInfo.InvariantCulture, format, value), name, value));
            return null;
        }

        public object SetLocation(Dictionary<string, object> data)
        {
            return Apply(data, commands =>
            {
                // Both coordinates are required and range-checked here: latitude from -90 to 90
                // and longitude from -180 to 180.
                if (!ControlController.TryGetFiniteDouble(data, "latitude", out double latitude) || latitude < -90 || latitude > 90 ||
                    !ControlController.TryGetFiniteDouble(data, "longitude", out double longitude) || longitude < -180 || longitude > 180)
                {
                    return "经纬度超出范围";
                }

                // 赤道仪的经度以西为正
                long westArcsec = (long)Math.Round(-longitude * 3600, MidpointRounding.AwayFromZero);
                // The longitude is rounded away from zero to whole arcseconds. Example: 116.5
                // (east) gives -419400 arcseconds, which is 116 degrees, 1800/60 = 30 minutes and
                // 0 seconds, so "-116*30:00". A longitude of -120 gives "+120*00:00".
                string west = string.Format(CultureInfo.InvariantCulture, "{0}{1:000}*{2:00}:{3:00}",
                    westArcsec < 0 ? '-' : '+', Math.Abs(westArcsec) / 3600, Math.Abs(westArcsec) % 3600 / 60, Math.Abs(westArcsec) % 60);
                // Latitude formatting is left to ControlController.FormatGotoDec. Latitude is sent
                // before longitude, which decides what remains applied if the second command is
                // rejected.
                commands.Add(($":St{ControlController.FormatGotoDec(latitude)}#", "纬度", latitude));
                commands.Add(($":Sg{west}#", "经度", longitude));
                return null;
            });
        }

        public object SetDateTime(Dictionary<string, object> data)
        {
            return Apply(data, commands =>
            {
                string text = data.ContainsKey("dateTime") ? data["dateTime"]?.ToString() : null;
                // Hour, minute and date are taken from the clock time as written in the text. Any
                // offset in the text is not used to convert it; the separate utcOffsetMinutes
                // field supplies the zone.
                if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset local))
                    return "日期时间格式无效";
                if (!ControlController.TryGetFiniteDouble(data, "utcOffsetMinutes", out double offsetMinutes))
                    return "时区偏移无效";

                // 赤道仪的 UTC 偏移为“本地时间加上该值得到 UTC”，与东正的时区偏移符号相反
                int mountOffset = -(int)Math.Round(offsetMinutes);
                // Example: offsetMinutes 480 (UTC+8) gives -480, so "-08:00"; offsetMinutes -330
                // gives 330, so "+05:30".
                string offset = string.Format(CultureInfo.InvariantCulture, "{0}{1:00}:{2:00}",
                    mountOffset < 0 ? '-' : '+', Math.Abs(mountOffset) / 60, Math.Abs(mountOffset) % 60);
                // The commands are sent in the order zone, time, date. A rejected time therefore
                // leaves the new zone set and the date unchanged.
                commands.Add(($":SG{offset}#", "时区", offset));
                string time = local.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                string date = local.ToString("MM/dd/yy", CultureInfo.InvariantCulture);
                commands.Add(($":SL{time}#", "时间", time));
                commands.Add(($":SC{date}#", "日期", date));
                return null;
            });
        }

        public object SetLimits(Dictionary<string, object> data)
        {
            // Each AddNumber returns null when its value is absent or valid, so ?? moves on to the
            // next one. The first error text ends the chain, and later fields are not checked. No
            // range check happens here: overheadLimit 85 becomes ":So85#" and meridianLimitEast -5
            // becomes ":SXE9,-5#", and the mount decides whether to accept them.
            return Apply(data, commands =>
                AddNumber(commands, data, "horizonLimit", ":Sh{0:+00;-00}#", "地平线限位") ??
                AddNumber(commands, data, "overheadLimit", ":So{0:00}#", "天顶限位") ??
                AddNumber(commands, data, "meridianLimitEast", ":SXE9,{0}#", "东侧子午线限位") ??
                AddNumber(commands, data, "meridianLimitWest", ":SXEA,{0}#", "西侧子午线限位") ??
                (commands.Count == 0 ? "未提供任何限位值" : null));
        }

        public object SetAutoFlip(Dictionary<string, object> data)
        {
            return Apply(data, commands =>
            {
                if (!data.ContainsKey("enabled") || data["enabled"] == null) return "请提供 enabled";
                // A boxed bool or the text "true"/"false" converts, and a nonzero number gives
                // true. Text such as "1" throws FormatException, which Apply's catch turns into an
                // error result.
                bool enabled = Convert.ToBoolean(data["enabled"], CultureInfo.InvariantCulture);
                commands.Add((enabled ? ":SX95,1#" : ":SX95,0#", "自动翻转", enabled));
                return null;
            });
        }

        public object SetAdvancedConfig(Dictionary<string, object> data)
        {
            return Apply(data, commands =>
            {
                // The pier side is trimmed and upper-cased, so " w " is sent as ":SX96,W#"; text
                // that is only whitespace is skipped. The value is not otherwise validated, and
                // because it is added first it is sent first.
                string side = data.ContainsKey("preferredPierSide") ? data["preferredPierSide"]?.ToString().Trim().ToUpperInvariant() : null;
                if (!string.IsNullOrEmpty(side)) commands.Add(($":SX96,{side}#", "优先侧", side));
                return AddNumber(commands, data, "backlashRa", ":$BR{0}#", "赤经回差") ??
                       AddNumber(commands, data, "backlashDec", ":$BD{0}#", "赤纬回差") ??
                       (commands.Count == 0 ? "未提供任何配置值" : null);
            });
        }

        /// <summary>
        /// Shared checks for the raw-command endpoints. The command is then sent by run without
        /// ExecuteCommandExclusive, unlike in Read and Apply.
        /// </summary>
        private object RunCommand(Dictionary<string, object> data, Func<string, object> run)
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                if (data == null) return new { success = false, error = "请求数据为空" };
                string command = data.ContainsKey("command") ? data["command"]?.ToString() : null;
                if (string.IsNullOrWhiteSpace(command)) return new { success = false, error = "请提供指令" };
                return run(command);
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        public object SendConfigCommand(Dictionary<string, object> data)
        {
            return RunCommand(data, command =>
            {
                // timeoutMs is optional. It is truncated toward zero, so 1500.9 gives 1500, and 0
                // is passed when it is absent or invalid.
                int timeoutMs = ControlController.TryGetFiniteDouble(data, "timeoutMs", out double timeout) ? (int)timeout : 0;
                string response = _deviceManager.SendCommand(command, timeoutMs);
                return new { success = ControlController.IsSuccessAck(response), command, response };
            });
        }

        public object DebugCommand(Dictionary<string, object> data)
        {
            return RunCommand(data, command =>
            {
                string response = _deviceManager.SendCommand(command);
                // success is true for any reply at all; only an exception, caught in RunCommand,
                // gives false.
                return new { success = true, command, response };
            });
        }
    }
}
