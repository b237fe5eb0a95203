/*
 * Turns mount-control requests into text commands for a mount controller and reports each outcome
 * as an anonymous object with a success flag plus a message or error. Every public action first
 * checks that the DeviceManager is connected, validates any request dictionary it takes, sends one
 * or more commands through that manager, and turns any thrown exception into an error result. GoTo
 * and Sync either take ready-made RA and Dec strings or, when the request has a "mode" key,
 * resolve numeric RA/Dec or Alt/Az input into mount-format strings, using the mount's own clock
 * and site read over the same link. Setting the target, the final slew or sync command, and the
 * reads that resolution needs all run inside one ExecuteCommandExclusive call, so they go out as
 * one uninterrupted sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using QuaroTro.Backend.Services;

namespace QuaroTro.Backend.Controllers
{
    public class ControlController
    {
        private readonly DeviceManager _deviceManager;

        /// <summary>
        /// Takes DeviceManager.Instance rather than accepting a manager, so every controller
        /// instance talks through that same object; the class keeps no other state between
        /// requests.
        /// </summary>
        public ControlController()
        {
            _deviceManager = DeviceManager.Instance;
        }

        /// <summary>
        /// Reduces a raw reply to its bare payload. Null becomes empty, surrounding whitespace is
        /// removed, then every trailing '#' and any whitespace before it, so " 1# " and "1##" both
        /// become "1". All acknowledgement checks and coordinate parsing compare against this form.
        /// </summary>
        internal static string NormalizeResponse(string response)
        {
            return (response ?? string.Empty).Trim().TrimEnd('#').Trim();
        }

        /// <summary>
        /// A reply counts as success only when the normalized text is exactly "1"; "0", an empty
        /// reply or longer text such as "10" all fail. Used for :Sr, :Sd, park, alignment and
        /// tracking replies, while :MS# and :MP# are checked for "0" instead.
        /// </summary>
        internal static bool IsSuccessAck(string response)
        {
            return NormalizeResponse(response) == "1";
        }

        /// <summary>
        /// Accepts RA only as two-digit HH:MM:SS with hours 0–23 and minutes and seconds 0–59, so
        /// "05:30:00" passes while "5:30:00" or "24:00:00" fail. Null is treated as empty and fails
        /// the pattern.
        /// </summary>
        private static bool IsValidGotoRa(string value)
        {
            var match = Regex.Match(value ?? string.Empty, @"^(\d{2}):(\d{2}):(\d{2})$");
            if (!match.Success) return false;

            int hour = int.Parse(match.Groups[1].Value);
            int minute = int.Parse(match.Groups[2].Value);
            int second = int.Parse(match.Groups[3].Value);
            return hour <= 23 && minute <= 59 && second <= 59;
        }

        /// <summary>
        /// Accepts Dec as a mandatory sign, two-digit degrees, '*' or ':', then two-digit minutes
        /// and seconds, up to 90 degrees. At exactly 90 the minutes and seconds must be zero, so
        /// "+90*00:00" passes and "+90*00:01" fails; "45*30:00" fails for lack of a sign.
        /// </summary>
        private static bool IsValidGotoDec(string value)
        {
            var match = Regex.Match(value ?? string.Empty, @"^([+-])(\d{2})[*:](\d{2}):(\d{2})$");
            if (!match.Success) return false;

            int degrees = int.Parse(match.Groups[2].Value);
            int minutes = int.Parse(match.Groups[3].Value);
            int seconds = int.Parse(match.Groups[4].Value);
            return degrees <= 90 && minutes <= 59 && seconds <= 59 &&
                   (degrees < 90 || (minutes == 0 && seconds == 0));
        }

        /// <summary>
        /// Reads data[key] as a finite double. The value is turned into invariant-culture text and
        /// parsed with NumberStyles.Float, so numbers, numeric strings and forms like "1e3" work
        /// while thousands separators do not. Returns false for a null dictionary, a missing key, a
        /// null value, unparsable text, NaN or infinity, so callers need one check for both
        /// presence and usability.
        /// </summary>
        internal static bool TryGetFiniteDouble(Dictionary<string, object> data, string key, out double value)
        {
            value = 0;
            if (data == null || !data.ContainsKey(key) || data[key] == null) return false;
            if (!double.TryParse(
                Convert.ToString(data[key], CultureInfo.InvariantCulture),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
            {
                return false;
            }
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Maps any angle into 0 up to 360. C# % keeps the sign of the dividend, so -30 stays -30
        /// after the remainder and is lifted to 330, while 725 becomes 5.
        /// </summary>
        private static double NormalizeDegrees(double degrees)
        {
            degrees %= 360.0;
            return degrees < 0 ? degrees + 360.0 : degrees;
        }

        /// <summary>
        /// Formats decimal hours as HH:MM:SS by rounding to whole seconds first and then wrapping
        /// into one day, so carries never produce 60 seconds or 24 hours. Example: 5.5 h gives
        /// 19800 s, "05:30:00"; 23.99999 h rounds to 86400 s and wraps to "00:00:00"; -0.5 h gives
        /// -1800 s, which the double modulo turns into 84600 s, "23:30:00".
        /// </summary>
        private static string FormatGotoRa(double hours)
        {
            long roundedSeconds = (long)Math.Round(
                hours * 3600,
                MidpointRounding.AwayFromZero);
            roundedSeconds = (roundedSeconds % 86400L + 86400L) % 86400L;
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:00}:{1:00}:{2:00}",
                roundedSeconds / 3600L,
                (roundedSeconds % 3600L) / 60L,
                roundedSeconds % 60L);
        }

        /// <summary>
        /// Formats degrees as sign and DD*MM:SS, the form IsValidGotoDec accepts, after clamping to
        /// ±90. The magnitude is rounded to whole arcseconds, so -12.3456° gives 44444 arcseconds,
        /// printed as "-12*20:44". The sign is taken before rounding, so a tiny negative such as
        /// -0.0001° prints as "-00*00:00".
        /// </summary>
        internal static string FormatGotoDec(double degrees)
        {
            const int maximumArcseconds = 90 * 3600;
            degrees = Math.Max(-90.0, Math.Min(90.0, degrees));
            char sign = degrees < 0 ? '-' : '+';
            long totalArcseconds = (long)Math.Round(
                Math.Abs(degrees) * 3600,
                MidpointRounding.AwayFromZero);
            long displayArcseconds = Math.Min(
                maximumArcseconds,
                totalArcseconds);
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1:00}*{2:00}:{3:00}",
                sign,
                displayArcseconds / 3600L,
                (displayArcseconds % 3600L) / 60L,
                displayArcseconds % 60L);
        }

        /// <summary>
        /// Precesses a J2000 RA/Dec to the equinox of the given Julian date. t is Julian centuries
        /// from JD 2451545.0, and zeta, z and theta are cubic polynomials in t given in arcseconds
        /// and converted to radians. The position is rotated by zeta, tilted by theta, then z is
        /// added to the resulting RA, which is wrapped to 0–24 h. At JD 2451545.0, t is 0 and the
        /// position comes back unchanged.
        /// </summary>
        private static void PrecessJ2000ToDate(
            double raHours,
            double decDegrees,
            double julianDate,
            out double outputRaHours,
            out double outputDecDegrees)
        {
            double t = (julianDate - 2451545.0) / 36525.0;
            const double arcsecondsToRadians = Math.PI / (180.0 * 3600.0);
            double zeta = (2306.2181 * t + 0.30188 * t * t + 0.017998 * t * t * t) * arcsecondsToRadians;
            double z = (2306.2181 * t + 1.09468 * t * t + 0.018203 * t * t * t) * arcsecondsToRadians;
            double theta = (2004.3109 * t - 0.42665 * t * t - 0.041833 * t * t * t) * arcsecondsToRadians;

            double ra = raHours * 15.0 * Math.PI / 180.0;
            double dec = decDegrees * Math.PI / 180.0;
            double x = Math.Cos(dec) * Math.Sin(ra + zeta);
            double y = Math.Cos(theta) * Math.Cos(dec) * Math.Cos(ra + zeta) - Math.Sin(theta) * Math.Sin(dec);
            double z0 = Math.Sin(theta) * Math.Cos(dec) * Math.Cos(ra + zeta) + Math.Cos(theta) * Math.Sin(dec);

            outputRaHours = NormalizeDegrees((Math.Atan2(x, y) + z) * 180.0 / Math.PI) / 15.0;
            // Clamping the Asin input keeps rounding that lands just past ±1 near a pole from
            // producing NaN.
            outputDecDegrees = Math.Asin(Math.Max(-1.0, Math.Min(1.0, z0))) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Returns local sidereal time in degrees: a sidereal angle given as a polynomial in days
        /// and centuries from JD 2451545.0, plus east longitude, wrapped to 0–360. At JD 2451545.0
        /// and longitude 0 it is 280.46061837°, and each further day adds about 360.9856°, so at a
        /// fixed clock time the value moves roughly 0.9856° per day.
        /// </summary>
        private static double GetLocalSiderealDegrees(
            double julianDate,
            double eastLongitudeDegrees)
        {
            double daysFromJ2000 = julianDate - 2451545.0;
            double centuriesFromJ2000 = daysFromJ2000 / 36525.0;
            return NormalizeDegrees(
                280.46061837 +
                360.98564736629 * daysFromJ2000 +
                0.000387933 * centuriesFromJ2000 * centuriesFromJ2000 -
                centuriesFromJ2000 * centuriesFromJ2000 * centuriesFromJ2000 / 38710000.0 +
                eastLongitudeDegrees);
        }

        /// <summary>
        /// Converts horizon coordinates to current-epoch RA/Dec for an observer. Azimuth is counted
        /// from north toward east: at az 0 and alt 0 the declination comes out as 90 minus
        /// latitude. The hour angle from Atan2 is negative east of the meridian, and RA is local
        /// sidereal time minus that angle, wrapped to 0–24 h. Example: az 180, alt 50 at latitude
        /// 40 gives sinDec 0, so Dec 0 and an hour angle of about zero, meaning RA equals local
        /// sidereal time.
        /// </summary>
        private static void AltAzToJNow(
            double azDegrees,
            double altDegrees,
            double latitudeDegrees,
            double eastLongitudeDegrees,
            double julianDate,
            out double raHours,
            out double decDegrees)
        {
            double degreesToRadians = Math.PI / 180.0;
            double az = azDegrees * degreesToRadians;
            double alt = altDegrees * degreesToRadians;
            double lat = latitudeDegrees * degreesToRadians;
            double sinDec =
                Math.Sin(alt) * Math.Sin(lat) +
                Math.Cos(alt) * Math.Cos(lat) * Math.Cos(az);
            double dec = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinDec)));
            double hourAngle = Math.Atan2(
                -Math.Sin(az) * Math.Cos(alt),
                Math.Sin(alt) * Math.Cos(lat) - Math.Cos(alt) * Math.Sin(lat) * Math.Cos(az));
            double localSiderealDegrees = GetLocalSiderealDegrees(julianDate, eastLongitudeDegrees);
            raHours = NormalizeDegrees(localSiderealDegrees - hourAngle / degreesToRadians) / 15.0;
            decDegrees = dec / degreesToRadians;
        }

        /// <summary>
        /// Returns the altitude in degrees of a current-epoch RA/Dec for the observer and date; it
        /// drives the below-horizon refusal for RA/Dec input. The hour angle is local sidereal time
        /// minus RA, wrapped and then shifted into -180 to 180 degrees. Example: RA equal to local
        /// sidereal time and Dec 0 at latitude 40 gives hour angle 0 and altitude 50.
        /// </summary>
        private static double JNowToAltitude(
            double raHours,
            double decDegrees,
            double latitudeDegrees,
            double eastLongitudeDegrees,
            double julianDate)
        {
            double degreesToRadians = Math.PI / 180.0;
            double lat = latitudeDegrees * degreesToRadians;
            double dec = decDegrees * degreesToRadians;
            double hourAngle = NormalizeDegrees(
                GetLocalSiderealDegrees(julianDate, eastLongitudeDegrees) - raHours * 15.0) *
                degreesToRadians;
            if (hourAngle > Math.PI) hourAngle -= Math.PI * 2.0;
            double sinAlt =
                Math.Sin(dec) * Math.Sin(lat) +
                Math.Cos(dec) * Math.Cos(lat) * Math.Cos(hourAngle);
            return Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinAlt))) / degreesToRadians;
        }

        /// <summary>
        /// Parses a coordinate reply such as "+37*47:12.5", "-122:25" or "37*47" into signed
        /// decimal degrees after stripping the '#'. Degrees take one to three digits and seconds
        /// are optional and may carry a fraction. Minutes and seconds must be under 60, degrees at
        /// most maxDegrees, and at maxDegrees the rest must be zero. Example: "+37*47:12.5" gives
        /// 37 + 47/60 + 12.5/3600 ≈ 37.786806; on failure value is 0.
        /// </summary>
        internal static bool TryParseOnStepCoordinate(
            string response,
            int maxDegrees,
            out double value)
        {
            value = 0;
            Match match = Regex.Match(
                NormalizeResponse(response),
                @"^([+-]?)(\d{1,3})[*:](\d{1,2})(?::(\d{1,2}(?:\.\d+)?))?$");
            if (!match.Success) return false;

            double degrees = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            double minutes = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            double seconds = match.Groups[4].Success
                ? double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture)
                : 0.0;
            if (degrees > maxDegrees ||
                minutes >= 60 ||
                seconds >= 60 ||
                (degrees == maxDegrees && (minutes > 0 || seconds > 0)))
            {
                return false;
            }

            // The sign is applied to the whole magnitude afterwards, so a reply like "-00*30"
            // still yields -0.5; a sign carried only on the degrees would be lost at zero degrees.
            value = degrees + minutes / 60.0 + seconds / 3600.0;
            if (match.Groups[1].Value == "-") value = -value;
            return true;
        }

        /// <summary>
        /// Builds the current Julian date from the mount's date (:GC#, month/day/year), local time
        /// (:GL#) and UTC offset (:GG#). All three replies are requested before any is checked. The
        /// signed offset in minutes is added to the local time and the result is treated as UTC,
        /// then days since the Unix epoch plus 2440587.5 give the Julian date. Example: a local
        /// time of 22:00:00 with offset "+05" becomes 03:00:00 UTC on the next day.
        /// </summary>
        private bool TryReadMountJulianDate(out double julianDate)
        {
            julianDate = 0;
            string dateResponse = NormalizeResponse(_deviceManager.SendCommand(":GC#"));
            string timeResponse = NormalizeResponse(_deviceManager.SendCommand(":GL#"));
            string offsetResponse = NormalizeResponse(_deviceManager.SendCommand(":GG#"));
            Match dateMatch = Regex.Match(dateResponse, @"^(\d{1,2})/(\d{1,2})/(\d{2,4})$");
            Match timeMatch = Regex.Match(timeResponse, @"^(\d{1,2}):(\d{1,2}):(\d{1,2})$");
            Match offsetMatch = Regex.Match(offsetResponse, @"^([+-])(\d{1,2})(?::(\d{2}))?$");
            if (!dateMatch.Success || !timeMatch.Success || !offsetMatch.Success) return false;

            int year = int.Parse(dateMatch.Groups[3].Value);
            // Two-digit years are read as 20xx, so "24" becomes 2024; longer years are used as
            // given.
            if (year < 100) year += 2000;
            // The offset may be whole hours or hours and minutes, such as "-05" or "+05:30"; a
            // missing minutes part counts as 0 and the sign is applied to the total.
            int offsetMinutes = int.Parse(offsetMatch.Groups[2].Value) * 60 +
                (offsetMatch.Groups[3].Success ? int.Parse(offsetMatch.Groups[3].Value) : 0);
            if (offsetMatch.Groups[1].Value == "-") offsetMinutes = -offsetMinutes;

            // The digit patterns still admit impossible fields such as month 13 or hour 25;
            // DateTime rejects those by throwing, and the catch turns that into false.
            try
            {
                var local = new DateTime(
                    year,
                    int.Parse(dateMatch.Groups[1].Value),
                    int.Parse(dateMatch.Groups[2].Value),
                    int.Parse(timeMatch.Groups[1].Value),
                    int.Parse(timeMatch.Groups[2].Value),
                    int.Parse(timeMatch.Groups[3].Value),
                    DateTimeKind.Unspecified);
                DateTime utc = DateTime.SpecifyKind(local.AddMinutes(offsetMinutes), DateTimeKind.Utc);
                julianDate = (utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays + 2440587.5;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads site latitude and longitude, trying the high-precision queries first and falling
        /// back to :Gt# and :Gg# when their replies do not parse. After a fallback the same
        /// TryParse runs on the new reply; when the first reply parsed, the second call re-parses
        /// it and gives the same result. Latitude is limited to 90 and longitude to 180, and the
        /// parsed longitude is negated, so a reply of "+120*00" yields eastLongitude -120.
        /// </summary>
        internal bool TryReadMountLocation(out double latitude, out double eastLongitude)
        {
            latitude = 0;
            eastLongitude = 0;

            string latitudeResponse = _deviceManager.SendCommand(":GtH#");
            if (!TryParseOnStepCoordinate(latitudeResponse, 90, out latitude))
            {
                latitudeResponse = _deviceManager.SendCommand(":Gt#");
            }
            if (!TryParseOnStepCoordinate(latitudeResponse, 90, out latitude)) return false;

            string longitudeResponse = _deviceManager.SendCommand(":GgH#");
            double longitudeWest;
            if (!TryParseOnStepCoordinate(longitudeResponse, 180, out longitudeWest))
            {
                longitudeResponse = _deviceManager.SendCommand(":Gg#");
            }
            if (!TryParseOnStepCoordinate(longitudeResponse, 180, out longitudeWest)) return false;

            eastLongitude = -longitudeWest;
            return true;
        }

        /// <summary>
        /// Reads location before date and time; &amp;&amp; short-circuits, so when the location
        /// cannot be read the three time queries are never sent. The initial zeros are needed
        /// because that short-circuit can skip the call that would otherwise assign julianDate.
        /// </summary>
        private bool TryReadMountObservationContext(
            out double julianDate,
            out double latitude,
            out double eastLongitude)
        {
            julianDate = 0;
            latitude = 0;
            eastLongitude = 0;
            return TryReadMountLocation(out latitude, out eastLongitude) &&
                   TryReadMountJulianDate(out julianDate);
        }

        /// <summary>
        /// Resolves a "mode" request into mount-format RA and Dec strings with a three-way result.
        /// False means the mode is neither "radec" nor "altaz" (case and surrounding spaces
        /// ignored); true with error set means the input was rejected or the mount context could
        /// not be read; true with error null means ra and dec hold strings ready for :Sr and :Sd.
        /// It sends mount queries, which is why GoTo and Sync call it inside the exclusive section.
        /// </summary>
        private bool TryResolveManualCoordinate(
            Dictionary<string, object> data,
            out string ra,
            out string dec,
            out string error)
        {
            ra = null;
            dec = null;
            error = null;

            string mode = data.ContainsKey("mode")
                ? data["mode"]?.ToString()?.Trim().ToLowerInvariant()
                : null;
            if (mode != "radec" && mode != "altaz") return false;

            if (mode == "radec")
            {
                // raHours must lie in [0, 24) and decDegrees in [-90, 90]; a missing or
                // non-numeric field gives the same error as an out-of-range one.
                if (!TryGetFiniteDouble(data, "raHours", out double raHours) ||
                    raHours < 0 || raHours >= 24 ||
                    !TryGetFiniteDouble(data, "decDegrees", out double decDegrees) ||
                    decDegrees < -90 || decDegrees > 90)
                {
                    error = "赤经或赤纬坐标格式无效";
                    return true;
                }

                // A missing epoch key means current-epoch coordinates; a key whose value is null
                // yields null here and is then rejected as unsupported.
                string epoch = data.ContainsKey("epoch")
                    ? data["epoch"]?.ToString()?.Trim().ToLowerInvariant()
                    : "jnow";
                if (epoch != "jnow" && epoch != "j2000")
                {
                    error = "不支持的坐标历元";
                    return true;
                }
                // Mount time and location are read even for current-epoch input because the
                // horizon check below depends on them.
                if (!TryReadMountObservationContext(
                        out double julianDate,
                        out double latitude,
                        out double eastLongitude))
                {
                    error = "无法读取设备时间或位置，不能验证赤道坐标";
                    return true;
                }

                if (epoch == "j2000")
                {
                    // The inputs are copied into the method's value parameters at the call, so
                    // writing the results back into the same locals through out does not disturb
                    // the calculation.
                    PrecessJ2000ToDate(raHours, decDegrees, julianDate, out raHours, out decDegrees);
                }

                // The tiny negative tolerance lets a target sitting exactly on the horizon through
                // despite floating-point error; anything lower is refused.
                if (JNowToAltitude(
                    raHours,
                    decDegrees,
                    latitude,
                    eastLongitude,
                    julianDate) < -1e-7)
                {
                    error = "目标低于地平线，无法执行此操作";
                    return true;
                }

                ra = FormatGotoRa(raHours);
                dec = FormatGotoDec(decDegrees);
                return true;
            }

            // Azimuth must lie in [0, 360) and altitude in [-90, 90]; a negative altitude is then
            // refused on its own before any mount query is sent.
            if (!TryGetFiniteDouble(data, "azDegrees", out double azDegrees) ||
                azDegrees < 0 || azDegrees >= 360 ||
                !TryGetFiniteDouble(data, "altDegrees", out double altDegrees) ||
                altDegrees < -90 || altDegrees > 90)
            {
                error = "方位角或高度角格式无效";
                return true;
            }
            if (altDegrees < 0)
            {
                error = "目标低于地平线，无法 GOTO";
                return true;
            }
            if (!TryReadMountObservationContext(
                    out double jd,
                    out double observerLatitude,
                    out double observerEastLongitude))
            {
                error = "无法读取设备时间或位置，不能转换高度/方位坐标";
                return true;
            }

            AltAzToJNow(
                azDegrees,
                altDegrees,
                observerLatitude,
                observerEastLongitude,
                jd,
                out double resolvedRaHours,
                out double resolvedDecDegrees);
            ra = FormatGotoRa(resolvedRaHours);
            dec = FormatGotoDec(resolvedDecDegrees);
            return true;
        }

        /// <summary>
        /// Starts a continuous move. "north"/"up", "south"/"down", "east"/"right" and "west"/"left"
        /// select the command; anything else, including a missing or null direction, returns an
        /// error before anything is sent. When the request has a speed, its integer goes into a
        /// rate command sent first, so speed 5 sends ":R5", the same command SetManualRate sends
        /// for "8X". Without a speed no rate command is sent and the reply reports the default 5. A
        /// non-numeric speed makes Convert.ToInt32 throw, which the catch returns as an error.
        /// </summary>
        public object Move(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                if (data == null)
                {
                    return new { success = false, error = "请求数据为空" };
                }

                string direction = data.ContainsKey("direction") ? data["direction"]?.ToString().ToLower() : null;
                int speed = 5;
                
                if (data.ContainsKey("speed"))
                    speed = Convert.ToInt32(data["speed"]);

                // Map direction to OnStep command
                string command = null;
                
                switch (direction)
                {
                    case "north":
                    case "up":
                        command = ":Mn";  // North / Up
                        break;
                    case "south":
                    case "down":
                        command = ":Ms";  // South / Down
                        break;
                    case "east":
                    case "right":
                        command = ":Me";  // East / Right
                        break;
                    case "west":
                    case "left":
                        command = ":Mw";  // West / Left
                        break;
                    default:
                        return new { success = false, error = "未知的移动方向" };
                }
                
                // 请求带速度时先切换移动速率（:R0 … :R9）
                if (data.ContainsKey("speed"))
                    _deviceManager.SendCommand($":R{speed}");
                _deviceManager.SendCommand(command);
                
                return new 
                { 
                    success = true, 
                    message = $"开始向 {direction} 移动",
                    direction = direction,
                    speed = speed
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Sends the halt command directly rather than through ExecuteCommandExclusive and reports
        /// success without reading any reply.
        /// </summary>
        public object Stop()
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                _deviceManager.SendCommand(":Q");
                
                return new 
                { 
                    success = true, 
                    message = "已停止移动"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Sets the target and starts a slew. Without a "mode" key, ra and dec must be strings that
        /// pass IsValidGotoRa and IsValidGotoDec, checked before the exclusive section; with a
        /// "mode" key, whatever its value, any ra and dec fields are ignored and the target comes
        /// from TryResolveManualCoordinate inside the section. The sequence stops at the first step
        /// the mount rejects, so a refused RA never leads to :Sd# or :MS#.
        /// </summary>
        public object GoTo(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                if (data == null)
                {
                    return new { success = false, error = "请求数据为空" };
                }

                bool isManualCoordinate = data.ContainsKey("mode");
                string ra = data.ContainsKey("ra") ? data["ra"]?.ToString() : null;
                string dec = data.ContainsKey("dec") ? data["dec"]?.ToString() : null;

                if (!isManualCoordinate)
                {
                    ra = (ra ?? string.Empty).Trim();
                    dec = (dec ?? string.Empty).Trim();
                    // Tolerate a colon separator before minutes.
                    if (dec.Length > 3 && dec[3] == ':') dec = dec.Substring(0, 3) + "*" + dec.Substring(4);
                    // Because of the rewrite above, "+45:30:00" is validated and later sent as
                    // "+45*30:00", the same form FormatGotoDec produces.
                    if (!IsValidGotoRa(ra) || !IsValidGotoDec(dec))
                    {
                        return new { success = false, error = "赤经或赤纬坐标格式无效" };
                    }
                }

                // Execute the whole transaction under the driver lock. A movement
                // cancellation must not interleave between Sr, Sd, and MS.
                return _deviceManager.ExecuteCommandExclusive(() =>
                {
                    // Resolution runs inside the section rather than before it, so the date, time
                    // and location reads and the target commands go out as one uninterrupted
                    // sequence.
                    if (isManualCoordinate)
                    {
                        string resolutionError;
                        if (!TryResolveManualCoordinate(
                                data,
                                out ra,
                                out dec,
                                out resolutionError))
                        {
                            // False from the resolver means only that the mode value was not
                            // recognised; input and context errors arrive through resolutionError
                            // instead.
                            return new
                            {
                                success = false,
                                error = "不支持的坐标系"
                            };
                        }
                        if (!string.IsNullOrEmpty(resolutionError))
                        {
                            return new
                            {
                                success = false,
                                error = resolutionError
                            };
                        }
                    }

                    string raResp = _deviceManager.SendCommand($":Sr{ra}#");
                    if (!IsSuccessAck(raResp))
                        return new { success = false, error = "设备未接受赤经坐标" };

                    string decResp = _deviceManager.SendCommand($":Sd{dec}#");
                    if (!IsSuccessAck(decResp))
                        return new { success = false, error = "设备未接受赤纬坐标" };

                    // Unlike :Sr and :Sd, the slew command's success reply is "0", so IsSuccessAck
                    // is not used; any other reply counts as refusal and is returned in
                    // moveResponse.
                    string resp = NormalizeResponse(_deviceManager.SendCommand(":MS#"));
                    bool success = resp == "0";

                    return new
                    {
                        success,
                        message = success ? "GOTO 指令已接受" : "设备未接受 GOTO 指令",
                        error = success ? null : "设备未接受 GOTO 指令",
                        ra,
                        dec,
                        moveResponse = resp
                    };
                });
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Handles the request and sets the target exactly as GoTo does, but ends with :CM# instead
        /// of a slew. Success is reported once :Sr and :Sd are acknowledged; the :CM# reply is
        /// returned as syncResponse without being checked.
        /// </summary>
        public object Sync(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                if (data == null)
                {
                    return new { success = false, error = "请求数据为空" };
                }

                bool isManualCoordinate = data.ContainsKey("mode");
                string ra = data.ContainsKey("ra") ? data["ra"]?.ToString() : null;
                string dec = data.ContainsKey("dec") ? data["dec"]?.ToString() : null;
                
                if (!isManualCoordinate)
                {
                    ra = (ra ?? string.Empty).Trim();
                    dec = (dec ?? string.Empty).Trim();
                    if (dec.Length > 3 && dec[3] == ':') dec = dec.Substring(0, 3) + "*" + dec.Substring(4);
                    if (!IsValidGotoRa(ra) || !IsValidGotoDec(dec))
                    {
                        return new { success = false, error = "赤经或赤纬坐标格式无效" };
                    }
                }
                
                return _deviceManager.ExecuteCommandExclusive(() =>
                {
                    if (isManualCoordinate)
                    {
                        string resolutionError;
                        if (!TryResolveManualCoordinate(
                                data,
                                out ra,
                                out dec,
                                out resolutionError))
                        {
                            return new
                            {
                                success = false,
                                error = "不支持的坐标系"
                            };
                        }
                        if (!string.IsNullOrEmpty(resolutionError))
                        {
                            return new
                            {
                                success = false,
                                error = resolutionError
                            };
                        }
                    }

                    string raResp = _deviceManager.SendCommand($":Sr{ra}#");
                    if (!IsSuccessAck(raResp))
                        return new { success = false, error = "设备未接受赤经坐标" };

                    string decResp = _deviceManager.SendCommand($":Sd{dec}#");
                    if (!IsSuccessAck(decResp))
                        return new { success = false, error = "设备未接受赤纬坐标" };

                    string resp = _deviceManager.SendCommand(":CM#");
                    // The pause sits inside the exclusive call, so it delays the result and holds
                    // the section for another 80 ms after the sync reply.
                    Thread.Sleep(80);
                    return new
                    {
                        success = true,
                        message = "同步指令已发送",
                        ra,
                        dec,
                        syncResponse = resp
                    };
                });
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Success only when the park reply normalizes to "1"; the raw reply is returned either
        /// way. The command is sent outside the exclusive section.
        /// </summary>
        public object Park()
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                string resp = _deviceManager.SendCommand(":hP");
                bool success = IsSuccessAck(resp);

                return new 
                { 
                    success,
                    message = success ? "停放指令已接受" : "停放失败",
                    response = resp,
                    error = success ? null : "设备未返回成功应答"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Checked the same way as Park: a normalized "1" is success, anything else reports that
        /// the mount gave no success reply.
        /// </summary>
        public object Unpark()
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                string resp = _deviceManager.SendCommand(":hR");
                bool success = IsSuccessAck(resp);

                return new 
                { 
                    success,
                    message = success ? "解除停放指令已接受" : "解除停放失败",
                    response = resp,
                    error = success ? null : "设备未返回成功应答"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Reports success whenever the command is sent without an exception; the reply is passed
        /// back unchecked.
        /// </summary>
        public object Home()
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                string resp = _deviceManager.SendCommand(":hC");

                return new 
                { 
                    success = true, 
                    message = "望远镜回到原点",
                    response = resp
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// As with Home, the reply is returned but not checked, so success means only that sending
        /// did not throw.
        /// </summary>
        public object SetHome()
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                string resp = _deviceManager.SendCommand(":hF");

                return new 
                { 
                    success = true, 
                    message = "零位已重设",
                    response = resp
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Unlike SetHome, the reply must normalize to "1" for the reset to count as successful.
        /// </summary>
        public object SetPark()
        {
            try
            {
                if (!_deviceManager.IsConnected)
                {
                    return new { success = false, error = "设备未连接" };
                }

                string resp = _deviceManager.SendCommand(":hQ");
                bool success = IsSuccessAck(resp);

                return new 
                { 
                    success,
                    message = success ? "停放位已重设" : "重设停放位失败",
                    response = resp,
                    error = success ? null : "设备未返回成功应答"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Maps gear 0–4 to :SX93 values in reverse order, so gear 0 sends ":SX93,5" and gear 4
        /// sends ":SX93,1". A missing gear becomes -1 and is rejected; a non-integer value makes
        /// Convert.ToInt32 throw and comes back as an error. The reply is not checked.
        /// </summary>
        public object SetGotoRate(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                if (data == null) return new { success = false, error = "请求数据为空" };
                
                int gear = data.ContainsKey("gear") ? Convert.ToInt32(data["gear"]) : -1;
                if (gear < 0 || gear > 4) return new { success = false, error = "无效的挡位值 (0-4)" };

                string cmd = null;
                switch (gear)
                {
                    case 0: cmd = ":SX93,5"; break;
                    case 1: cmd = ":SX93,4"; break;
                    case 2: cmd = ":SX93,3"; break;
                    case 3: cmd = ":SX93,2"; break;
                    case 4: cmd = ":SX93,1"; break;
                }

                string resp = _deviceManager.SendCommand(cmd);
                return new { success = true, message = $"GOTO速度已设置为挡位 {gear}", gear, command = cmd, response = resp };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Success needs a normalized reply of "1"; the raw reply is returned in response either
        /// way.
        /// </summary>
        public object EnterAlignment3Star()
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                string resp = _deviceManager.SendCommand(":A3");
                bool success = IsSuccessAck(resp);
                return new { success, response = resp, message = success ? "已进入 3 星校准模式" : "进入 3 星校准模式失败", error = success ? null : "设备未返回成功应答" };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// addedStar mirrors success, so a caller reading either field gets the same outcome.
        /// </summary>
        public object AddAlignmentStar()
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                string resp = _deviceManager.SendCommand(":A+");
                bool success = IsSuccessAck(resp);
                return new { success, response = resp, addedStar = success, message = success ? "已添加对齐星" : "添加对齐星失败", error = success ? null : "设备未返回成功应答" };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Runs inside the exclusive section and returns both the raw reply (empty when null) and
        /// its normalized form, so a caller can see what the mount actually said when it refuses.
        /// </summary>
        public object PolarAlignComplete()
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                return _deviceManager.ExecuteCommandExclusive(() =>
                {
                    string resp = _deviceManager.SendCommand(":MP#");
                    string normalized = NormalizeResponse(resp);
                    // The :MP# response is a single numeric acknowledgement.
                    // Do not accept incidental digits embedded in a textual error.
                    bool success = normalized == "0";
                    return new { success, response = resp ?? string.Empty, normalized, message = success ? "极轴校准指令已接受" : "极轴校准指令被拒绝", error = success ? null : "设备未接受极轴校准指令" };
                });
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// After a "1" reply the status query :GU runs in the same exclusive section; if that query
        /// throws, status stays empty and the enable is still reported as successful. When the
        /// enable is refused, no status query is sent.
        /// </summary>
        public object EnableTracking()
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                return _deviceManager.ExecuteCommandExclusive(() =>
                {
                    string resp = _deviceManager.SendCommand(":Te");
                    bool success = IsSuccessAck(resp);
                    string status = string.Empty;
                    if (success)
                    {
                        try { status = _deviceManager.SendCommand(":GU"); }
                        catch { }
                    }
                    return new { success, message = success ? "跟踪已启用" : "启用跟踪失败", response = resp, status = status, error = success ? null : "设备未返回成功应答" };
                });
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Mirrors EnableTracking with :Td; a failing :GU query after success is swallowed and
        /// leaves status empty.
        /// </summary>
        public object DisableTracking()
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                return _deviceManager.ExecuteCommandExclusive(() =>
                {
                    string resp = _deviceManager.SendCommand(":Td");
                    bool success = IsSuccessAck(resp);
                    string status = string.Empty;
                    if (success)
                    {
                        try { status = _deviceManager.SendCommand(":GU"); }
                        catch { }
                    }
                    return new { success, message = success ? "跟踪已关闭" : "关闭跟踪失败", response = resp, status = status, error = success ? null : "设备未返回成功应答" };
                });
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Maps a named rate, matched without regard to case, to :R3 through :R9; "20X" and "24X"
        /// both send ":R6" and are reported as "20X". Other names return an error before anything
        /// is sent. Example: "8x" sends ":R5" and reports "8X". The reply is returned unchecked.
        /// </summary>
        public object SetManualRate(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                if (data == null) return new { success = false, error = "请求数据为空" };
                string rate = data.ContainsKey("rate") ? data["rate"]?.ToString() : null;
                if (string.IsNullOrEmpty(rate)) return new { success = false, error = "请提供速率值" };

                string cmd = null;
                switch (rate.ToUpper())
                {
                    case "2X": cmd = ":R3"; break;
                    case "4X": cmd = ":R4"; break;
                    case "8X": cmd = ":R5"; break;
                    case "20X":
                    case "24X": cmd = ":R6"; break;
                    case "48X": cmd = ":R7"; break;
                    case "1/2MAX": cmd = ":R8"; break;
                    case "MAX": cmd = ":R9"; break;
                    default: return new { success = false, error = "无效的速率值" };
                }
                string resp = _deviceManager.SendCommand(cmd);
                string normalizedRate = rate.Equals(
                    "24X",
                    StringComparison.OrdinalIgnoreCase) ? "20X" : rate.ToUpperInvariant();
                return new
                {
                    success = true,
                    message = $"移动速率已设置为 {normalizedRate}",
                    rate = normalizedRate,
                    command = cmd,
                    response = resp
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Accepts only "0.25X", "0.5X" and "1X" in any case, sending :R0 to :R2, the low end of
        /// the same rate commands SetManualRate and Move use. The rate is echoed back as the caller
        /// typed it, not upper-cased.
        /// </summary>
        public object SetGuideRate(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                if (data == null) return new { success = false, error = "请求数据为空" };
                string rate = data.ContainsKey("rate") ? data["rate"]?.ToString() : null;
                if (string.IsNullOrEmpty(rate)) return new { success = false, error = "请提供速率值" };

                string cmd = null;
                switch (rate.ToUpper())
                {
                    case "0.25X": cmd = ":R0"; break;
                    case "0.5X": cmd = ":R1"; break;
                    case "1X": cmd = ":R2"; break;
                    default: return new { success = false, error = "无效的速率值" };
                }
                string resp = _deviceManager.SendCommand(cmd);
                return new { success = true, message = $"导星速率已设置为 {rate}", rate, command = cmd, response = resp };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Lower-cases the rate before matching, so "Sidereal" works; sidereal, lunar and solar
        /// send :TQ, :TL and :TS, and the lower-cased name is echoed back. A null rate value yields
        /// null through the ?. chain and fails the empty check.
        /// </summary>
        public object SetTrackingRate(Dictionary<string, object> data)
        {
            try
            {
                if (!_deviceManager.IsConnected) return new { success = false, error = "设备未连接" };
                if (data == null) return new { success = false, error = "请求数据为空" };
                string rate = data.ContainsKey("rate") ? data["rate"]?.ToString().ToLower() : null;
                if (string.IsNullOrEmpty(rate)) return new { success = false, error = "请提供速率值" };

                string cmd = null;
                string name = null;
                switch (rate)
                {
                    case "sidereal": cmd = ":TQ"; name = "恒星速"; break;
                    case "lunar": cmd = ":TL"; name = "月球速"; break;
                    case "solar": cmd = ":TS"; name = "太阳速"; break;
                    default: return new { success = false, error = "无效的速率值 (sidereal|lunar|solar)" };
                }
                string resp = _deviceManager.SendCommand(cmd);
                return new { success = true, message = $"跟踪速率已设置为 {name}", rate, rateName = name, command = cmd, response = resp };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }
    }
}
