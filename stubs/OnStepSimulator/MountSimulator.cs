// Stand-in for the telescope mount, a device this machine lacks. It is not the mount's firmware:
// it answers the LX200 commands listed in shared/onstep-commands.md from its own state, on
// 127.0.0.1, to any number of clients at once, and stays silent for the commands that
// CommandResponsePolicy names. Every reply goes out in one write, ending with '#'.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using QuaroTro.Backend.Services;

namespace OnStepSimulator
{
    public sealed class MountSimulator : IDisposable
    {
        private static readonly double[] MoveRates = { 0.25, 0.5, 1, 2, 4, 8, 20, 48, 120, 240 };
        private static readonly double[] GotoPresetSpeeds = { 2.0, 1.5, 1.0, 0.75, 0.5 };
        private const double DefaultGotoRate = 64.0;

        private readonly object _state = new object();
        private readonly TcpListener _listener;

        private double _latitude = 30, _westLongitude = -120;
        private TimeSpan _clockShift = TimeSpan.Zero;
        private int _utcOffsetMinutes = -480;
        private double _ra, _dec = 90, _targetRa, _targetDec = 90, _homeRa, _homeDec = 90, _parkRa, _parkDec = 90;
        private bool _tracking, _parked;
        private int _moveRate = 5, _gotoPreset = 3;
        private int _horizonLimit = -10, _overheadLimit = 90, _meridianEast = 15, _meridianWest = 15, _autoFlip;
        private string _pierSide = "B";
        private int _backlashRa, _backlashDec;
        private int _alignCurrent, _alignLast;
        private double _polarAltitudeError = 95, _polarAzimuthError = -240;

        public int Port { get; }

        public MountSimulator(int port)
        {
            _ra = _targetRa = _homeRa = _parkRa = LocalSiderealDegrees() / 15.0;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var command = new StringBuilder();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != '#')
                        {
                            // bytes outside a command (before its ':') are ignored
                            if (command.Length > 0 || b == ':') command.Append((char)b);
                            continue;
                        }
                        string text = command.ToString();
                        command.Clear();
                        if (text.Length == 0) continue;
                        string reply;
                        lock (_state) reply = Execute(text.Substring(1));
                        if (CommandResponsePolicy.IsNoResponseCommand(text)) continue;
                        byte[] bytes = Encoding.ASCII.GetBytes(reply + "#");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException)
                {
                    // client gone
                }
            }
        }

        private DateTime UtcNow => DateTime.UtcNow + _clockShift;
        private DateTime LocalNow => UtcNow.AddMinutes(-_utcOffsetMinutes);

        private double LocalSiderealDegrees()
        {
            double days = (UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            return Normalize(280.46061837 + 360.98564736629 * days - _westLongitude);
        }

        private static double Normalize(double degrees)
        {
            degrees %= 360;
            return degrees < 0 ? degrees + 360 : degrees;
        }

        private void AltAz(double raHours, double decDegrees, out double altitude, out double azimuth)
        {
            double rad = Math.PI / 180;
            double h = (LocalSiderealDegrees() - raHours * 15) * rad, d = decDegrees * rad, lat = _latitude * rad;
            altitude = Math.Asin(Math.Sin(d) * Math.Sin(lat) + Math.Cos(d) * Math.Cos(lat) * Math.Cos(h)) / rad;
            azimuth = Normalize(Math.Atan2(-Math.Cos(d) * Math.Sin(h), Math.Sin(d) * Math.Cos(lat) - Math.Cos(d) * Math.Sin(lat) * Math.Cos(h)) / rad);
        }

        private static string Sexagesimal(double value, string degreesFormat, bool signed, bool seconds, int fullTurn = 0)
        {
            long units = (long)Math.Round(Math.Abs(value) * (seconds ? 3600 : 60), MidpointRounding.AwayFromZero);
            if (fullTurn > 0) units %= fullTurn * (seconds ? 3600 : 60);
            string sign = signed ? (value < 0 ? "-" : "+") : string.Empty;
            return seconds
                ? sign + (units / 3600).ToString(degreesFormat) + "*" + (units % 3600 / 60).ToString("00") + ":" + (units % 60).ToString("00")
                : sign + (units / 60).ToString(degreesFormat) + "*" + (units % 60).ToString("00");
        }

        private static bool TryParseAngle(string text, double max, out double value)
        {
            value = 0;
            var m = Regex.Match(text, @"^([+-]?)(\d{1,3})[*:](\d{2})(?::(\d{2}))?$");
            if (!m.Success) return false;
            value = int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[3].Value) / 60.0 +
                    (m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0) / 3600.0;
            if (m.Groups[1].Value == "-") value = -value;
            return Math.Abs(value) <= max && int.Parse(m.Groups[3].Value) < 60;
        }

        private static bool TryParseInt(string text, int min, int max, out int value)
        {
            return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) &&
                   value >= min && value <= max;
        }

        private static string Ack(bool accepted) => accepted ? "1" : "0";

        private void Move(double raHours, double decDegrees)
        {
            _ra = (raHours % 24 + 24) % 24;
            _dec = Math.Max(-90, Math.Min(90, decDegrees));
        }

        private string Execute(string body)
        {
            double step = MoveRates[_moveRate] / 60.0;
            int number;
            double angle;
            switch (body)
            {
                // The version and date queries return fixed strings in this stub, whereas real
                // firmware reports details of its own build.
                case "GVP": return "On-Step";
                case "GVN": return "4.24s";
                case "GVD": return "Dec 14 2026";
                case "GVT": return "12:00:00";
                case "GU":
                    // Nothing in this stub moves over time, so the reply always contains 'N' and
                    // DeviceController reads slewing as false on every poll. A real mount reports
                    // slewing while it moves.
                    return (_tracking ? "" : "n") + "N" + (_parked ? "P" : "p") +
                           (Math.Abs(_ra - _homeRa) < 1e-6 && Math.Abs(_dec - _homeDec) < 1e-6 ? "H" : "") + "E";
                case "GR": return Sexagesimal(_ra, "00", false, true, 24).Replace('*', ':');
                case "GD": return Sexagesimal(_dec, "00", true, true);
                case "GA":
                case "GZ":
                    AltAz(_ra, _dec, out double altitude, out double azimuth);
                    return body == "GA" ? Sexagesimal(altitude, "00", true, true) : Sexagesimal(azimuth, "000", false, true, 360);
                case "Gt": return Sexagesimal(_latitude, "00", true, false);
                case "GtH": return Sexagesimal(_latitude, "00", true, true);
                case "Gg": return Sexagesimal(_westLongitude, "000", true, false);
                case "GgH": return Sexagesimal(_westLongitude, "000", true, true);
                case "GC": return LocalNow.ToString("MM/dd/yy", CultureInfo.InvariantCulture);
                case "GL": return LocalNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                case "GG":
                    return (_utcOffsetMinutes < 0 ? "-" : "+") + (Math.Abs(_utcOffsetMinutes) / 60).ToString("00") +
                           (_utcOffsetMinutes % 60 == 0 ? "" : ":" + (Math.Abs(_utcOffsetMinutes) % 60).ToString("00"));
                // When accepted, the goto completes at once and the position jumps straight to the
                // target, whereas a real mount travels there over time.
                case "MS":
                    AltAz(_targetRa, _targetDec, out double targetAltitude, out _);
                    if (targetAltitude < _horizonLimit) return "1";
                    Move(_targetRa, _targetDec);
                    return "0";
                case "CM": Move(_targetRa, _targetDec); return "";
                // Each move command shifts the position once by the current rate's step, then
                // stops: rate 5 gives 8/60 degree. :Q# does nothing. Under the LX200 protocol, a
                // move command instead starts motion that lasts until a stop command.
                case "Mn": Move(_ra, _dec + step); return "";
                case "Ms": Move(_ra, _dec - step); return "";
                case "Me": Move(_ra + step / 15, _dec); return "";
                case "Mw": Move(_ra - step / 15, _dec); return "";
                case "Q": return "";
                case "Te": _tracking = true; return "1";
                case "Td": _tracking = false; return "1";
                case "TQ": case "TL": return "";
                case "TS": return "1";
                case "hP": Move(_parkRa, _parkDec); _tracking = false; _parked = true; return "1";
                case "hR": _parked = false; return "1";
                case "hQ": _parkRa = _ra; _parkDec = _dec; return "1";
                case "hC": Move(_homeRa, _homeDec); return "";
                case "hF": _homeRa = _ra; _homeDec = _dec; return "";
                case "GX92": return (DefaultGotoRate / GotoPresetSpeeds[_gotoPreset - 1]).ToString("0.###", CultureInfo.InvariantCulture);
                case "GX93": return DefaultGotoRate.ToString("0.###", CultureInfo.InvariantCulture);
                case "Gh": return _horizonLimit.ToString("+00;-00") + "*";
                case "Go": return _overheadLimit.ToString("00") + "*";
                case "GXE9": return _meridianEast.ToString(CultureInfo.InvariantCulture);
                case "GXEA": return _meridianWest.ToString(CultureInfo.InvariantCulture);
                case "GX95": return _autoFlip.ToString(CultureInfo.InvariantCulture);
                case "GX96": return _pierSide;
                case "%BR": return _backlashRa.ToString(CultureInfo.InvariantCulture);
                case "%BD": return _backlashDec.ToString(CultureInfo.InvariantCulture);
                case "A?": return "9" + _alignCurrent + _alignLast;
                case "A+":
                    if (_alignCurrent == 0) return "0";
                    _alignCurrent = _alignCurrent >= _alignLast ? 0 : _alignCurrent + 1;
                    return "1";
                case "MP": _polarAltitudeError = _polarAzimuthError = 0; return "0";
                case "GX02": return _polarAltitudeError.ToString("+0;-0;0", CultureInfo.InvariantCulture);
                case "GX03": return _polarAzimuthError.ToString("+0;-0;0", CultureInfo.InvariantCulture);
            }

            string argument = body.Length > 2 ? body.Substring(2) : string.Empty;
            Match m;
            switch (body.Substring(0, Math.Min(2, body.Length)))
            {
                case "St": return Ack(TryParseAngle(argument, 90, out angle) && Set(ref _latitude, angle));
                case "Sg": return Ack(TryParseAngle(argument, 180, out angle) && Set(ref _westLongitude, angle));
                case "Sr":
                    m = Regex.Match(argument, @"^(\d{2}):(\d{2}):(\d{2})$");
                    if (!m.Success || int.Parse(m.Groups[1].Value) > 23 || int.Parse(m.Groups[2].Value) > 59 || int.Parse(m.Groups[3].Value) > 59) return "0";
                    _targetRa = int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value) / 60.0 + int.Parse(m.Groups[3].Value) / 3600.0;
                    return "1";
                case "Sd": return Ack(TryParseAngle(argument, 90, out angle) && Set(ref _targetDec, angle));
                case "SC":
                    if (!DateTime.TryParseExact(argument, "MM/dd/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) return "0";
                    _clockShift += date - LocalNow.Date;
                    return "1";
                case "SL":
                    if (!TimeSpan.TryParseExact(argument, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out TimeSpan time) || time.TotalHours >= 24) return "0";
                    _clockShift += time - LocalNow.TimeOfDay;
                    return "1";
                case "SG":
                    m = Regex.Match(argument, @"^([+-])(\d{1,2})(?::(\d{2}))?$");
                    if (!m.Success) return "0";
                    number = int.Parse(m.Groups[2].Value) * 60 + (m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
                    if (number > 14 * 60) return "0";
                    _utcOffsetMinutes = m.Groups[1].Value == "-" ? -number : number;
                    return "1";
                case "Sh": return Ack(TryParseInt(argument, -30, 30, out number) && Set(ref _horizonLimit, number));
                case "So": return Ack(TryParseInt(argument, 60, 90, out number) && Set(ref _overheadLimit, number));
                case "$B":
                    if (argument.Length < 1 || !TryParseInt(argument.Substring(1), 0, 3600, out number)) return "0";
                    if (argument[0] == 'R') return Ack(Set(ref _backlashRa, number));
                    return Ack(argument[0] == 'D' && Set(ref _backlashDec, number));
                case "SX":
                    if (argument.StartsWith("E9,")) return Ack(TryParseInt(argument.Substring(3), -180, 180, out number) && Set(ref _meridianEast, number));
                    if (argument.StartsWith("EA,")) return Ack(TryParseInt(argument.Substring(3), -180, 180, out number) && Set(ref _meridianWest, number));
                    if (argument.StartsWith("95,")) return Ack(TryParseInt(argument.Substring(3), 0, 1, out number) && Set(ref _autoFlip, number));
                    if (argument.StartsWith("96,")) return Ack(Regex.IsMatch(argument.Substring(3), "^[EWB]$") && Set(ref _pierSide, argument.Substring(3)));
                    if (argument.StartsWith("93,") && TryParseInt(argument.Substring(3), 1, 5, out number)) _gotoPreset = number;
                    return "";
                case "A1": case "A2": case "A3": case "A4": case "A5": case "A6": case "A7": case "A8": case "A9":
                    _alignLast = body[1] - '0';
                    _alignCurrent = 1;
                    return "1";
            }
            if (body.Length == 2 && body[0] == 'R' && char.IsDigit(body[1]))
            {
                _moveRate = body[1] - '0';
                return "";
            }
            return "0";
        }

        private static bool Set<T>(ref T field, T value)
        {
            field = value;
            return true;
        }
    }
}
