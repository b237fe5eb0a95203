/*
 * Drives the mount-control routes against the simulator and checks each effect by reading
 * position, status or telemetry back through the device routes. Positions are compared as "RA Dec"
 * strings in the mount's sexagesimal format, and status is checked letter by letter,
 * case-sensitively: "n" means not tracking, "P" parked, "p" unparked and "H" at home. Every test
 * except the last connects its own mount; the last expects the backend to be disconnected.
 */
using System;
using System.Globalization;
using Xunit;

namespace QuaroTro.Backend.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Makes two separate position requests, one for RA and one for Dec, and joins them with a
        /// space, for example "03:04:05 -10*20:30".
        /// </summary>
        private static string Position() => (string)Api.Get("api/device/position")["ra"] + " " + Api.Get("api/device/position")["dec"];

        /// <summary>
        /// Contains checks on this string are case-sensitive, so "N" in "nNpHE" does not count as
        /// "n".
        /// </summary>
        private static string Status() => (string)Api.Get("api/device/mountstatus")["status"];

        [Fact]
        public void MoveStepsThePositionAndStopAnswers()
        {
            using (new ConnectedMount())
            {
                // The aliases down, up, right and left are checked alongside the compass names;
                // each single move must change the joined position string.
                foreach (var direction in new[] { "south", "down", "north", "up", "east", "right", "west", "left" })
                {
                    string before = Position();
                    Api.Succeeds(Api.Post("api/control/move", new { direction }));
                    Assert.NotEqual(before, Position());
                }
                Api.Succeeds(Api.Post("api/control/stop"));
                // The move uses an unknown direction and must be rejected while the mount is still
                // connected.
                Api.FailsWith("未知的移动方向", Api.Post("api/control/move", new { direction = "sideways" }));
            }
        }

        [Fact]
        public void GotoTypedCoordinates()
        {
            using (new ConnectedMount())
            {
                // The target reuses the current RA, so only the declination changes and the
                // expected position string is known in advance.
                string meridianRa = (string)Api.Get("api/device/position")["ra"];
                // The declination is typed with ":" and comes back in the mount's form with "*"
                // after the degrees.
                var result = Api.Post("api/control/goto", new { ra = meridianRa, dec = "+45:30:00" });
                Api.Succeeds(result);
                Assert.Equal("+45*30:00", result["dec"]);
                Assert.Equal(meridianRa + " +45*30:00", Position());
                var telemetry = Api.Get("api/device/telescopetelemetry");
                // Only the degree part of the altitude is pinned, because the arcminutes and
                // arcseconds depend on the site and the clock.
                Assert.StartsWith("+74*", (string)telemetry.Field("position")["altitude"]);
                Assert.Equal(false, telemetry.Field("status")["atHome"]);

                // The three rejections are a declination without a sign, an RA of 24 hours when it
                // must stay below 24, and a declination one arcsecond past +90.
                Api.FailsWith("赤经或赤纬坐标格式无效", Api.Post("api/control/goto", new { ra = meridianRa, dec = "45*30:00" }));
                Api.FailsWith("赤经或赤纬坐标格式无效", Api.Post("api/control/goto", new { ra = "24:00:00", dec = "+45*30:00" }));
                Api.FailsWith("赤经或赤纬坐标格式无效", Api.Post("api/control/goto", new { ra = meridianRa, dec = "+90*00:01" }));
            }
        }

        [Fact]
        public void GotoResolvedCoordinates()
        {
            using (new ConnectedMount())
            {
                var ra = (string)Api.Get("api/device/position")["ra"];
                // TimeSpan parses the "HH:MM:SS" RA into fractional hours, for example "06:30:00"
                // becomes 6.5.
                double raHours = TimeSpan.Parse(ra, CultureInfo.InvariantCulture).TotalHours;

                // A declination of 45.5 degrees must read back as "+45*30:00", because 0.5 degrees
                // is 30 arcminutes.
                Api.Succeeds(Api.Post("api/control/goto", new { mode = "radec", raHours, decDegrees = 45.5 }));
                Assert.Equal(ra + " +45*30:00", Position());

                var j2000 = Api.Post("api/control/goto", new { mode = "radec", epoch = "j2000", raHours, decDegrees = 45.5 });
                Api.Succeeds(j2000);
                // With epoch j2000 the returned declination must differ from the unconverted
                // value, so the backend converts coordinates given in that epoch.
                Assert.NotEqual("+45*30:00", j2000["dec"]);

                Api.Succeeds(Api.Post("api/control/goto", new { mode = "altaz", azDegrees = 180, altDegrees = 45 }));
                // Substring(1, 2) takes the two degree digits after the sign, for example
                // "+44*59:58" gives 44; the range allows the reading to land just under 45.
                double altitude = double.Parse(((string)Api.Get("api/device/position")["altitude"]).Substring(1, 2), CultureInfo.InvariantCulture);
                Assert.InRange(altitude, 44, 45);

                // Declination -80 at the current RA is below the horizon here, and so is altitude
                // -5; the two modes report this with different messages.
                Api.FailsWith("目标低于地平线，无法执行此操作", Api.Post("api/control/goto", new { mode = "radec", raHours, decDegrees = -80 }));
                Api.FailsWith("目标低于地平线，无法 GOTO", Api.Post("api/control/goto", new { mode = "altaz", azDegrees = 10, altDegrees = -5 }));
                // An unknown mode is rejected by name.
                Api.FailsWith("不支持的坐标系", Api.Post("api/control/goto", new { mode = "galactic" }));
            }
        }

        [Fact]
        public void SyncMakesTheTargetThePosition()
        {
            using (new ConnectedMount())
            {
                // After a sync the mount reports the given coordinates exactly as its position.
                Api.Succeeds(Api.Post("api/control/sync", new { ra = "03:04:05", dec = "-10*20:30" }));
                Assert.Equal("03:04:05 -10*20:30", Position());
            }
        }

        [Fact]
        public void ParkUnparkHomeSetHomeSetPark()
        {
            using (new ConnectedMount())
            {
                // The move is needed so that the later home and park steps have a change to undo.
                Api.Post("api/control/move", new { direction = "south" });
                Assert.DoesNotContain("H", Status());
                Api.Succeeds(Api.Post("api/control/home"));
                Assert.Contains("H", Status());

                Api.Post("api/control/move", new { direction = "south" });
                // Setting home makes the current, moved position the home, so "H" is shown again
                // without any slew.
                Api.Succeeds(Api.Post("api/control/sethome"));
                Assert.Contains("H", Status());

                string parkPosition = Position();
                // The park position is recorded before the next move, so the park must return to
                // the position captured just before setpark.
                Api.Succeeds(Api.Post("api/control/setpark"));
                Api.Post("api/control/move", new { direction = "south" });
                Api.Succeeds(Api.Post("api/control/park"));
                Assert.Contains("P", Status());
                Assert.Equal(parkPosition, Position());

                Api.Succeeds(Api.Post("api/control/unpark"));
                Assert.Contains("p", Status());
            }
        }

        [Fact]
        public void SetGotoRateGears()
        {
            using (new ConnectedMount())
            {
                // Each gear from 0 to 4 must read back as the selected gear.
                for (int gear = 0; gear <= 4; gear++)
                {
                    Api.Succeeds(Api.Post("api/control/setgotorate", new { gear }));
                    Assert.Equal(gear, Api.Get("api/device/gotorate")["gear"]);
                }
                // After the loop the gear is 4, where the default rate must be twice the current
                // rate, for example 4 to 2. The decimal division avoids rounding in the ratio.
                var rate = Api.Get("api/device/gotorate");
                Assert.Equal(2m, Convert.ToDecimal(rate["defaultRate"]) / Convert.ToDecimal(rate["currentRate"]));
                var page = Api.Get("api/device/control");
                // The control page reflects the same gear and the untouched status string.
                Assert.Equal(4, page["gotoRateGear"]);
                Assert.Equal("nNpHE", page.Field("status")["status"]);
                // Gear 5 is one past the valid range of 0 to 4.
                Api.FailsWith("无效的挡位值 (0-4)", Api.Post("api/control/setgotorate", new { gear = 5 }));
            }
        }

        [Fact]
        public void AlignmentAndPolarAlignment()
        {
            using (new ConnectedMount())
            {
                Assert.Equal(false, Api.Get("api/device/alignmentoverview")["inProgress"]);
                Api.Succeeds(Api.Post("api/control/enteralignment3star"));
                // Entering three-star alignment starts at star 1, and each added star moves the
                // count on by one.
                Assert.Equal(1, Api.Get("api/device/alignmentoverview")["currentStar"]);
                Api.Succeeds(Api.Post("api/control/addalignmentstar"));
                var overview = Api.Get("api/device/alignmentoverview");
                Assert.Equal(true, overview["inProgress"]);
                Assert.Equal(2, overview["currentStar"]);
                Assert.Equal(3, overview["lastRequiredStar"]);

                // Convert.ToDecimal accepts whatever numeric type the JSON reader produced, so the
                // zero comparison does not depend on int or double.
                Assert.NotEqual(0m, Convert.ToDecimal(Api.Get("api/device/polaralignmentdeviation")["altitudeArcsec"]));
                Api.Succeeds(Api.Post("api/control/polaraligncomplete"));
                Assert.Equal(0m, Convert.ToDecimal(Api.Get("api/device/polaralignmentdeviation")["altitudeArcsec"]));
            }
        }

        [Fact]
        public void TrackingOnAndOff()
        {
            using (new ConnectedMount())
            {
                var on = Api.Post("api/control/enabletracking");
                Api.Succeeds(on);
                Assert.DoesNotContain("n", (string)on["status"]);
                var off = Api.Post("api/control/disabletracking");
                Api.Succeeds(off);
                Assert.Contains("n", (string)off["status"]);
            }
        }

        [Fact]
        public void RatesAndTheirInvalidValues()
        {
            using (new ConnectedMount())
            {
                Api.Succeeds(Api.Post("api/control/setmanualrate", new { rate = "2x" }));
                Api.Post("api/control/move", new { direction = "south" });
                // At 2x, one south move takes the declination 2 arcminutes below the pole, to
                // +89*58:00.
                Assert.Equal("+89*58:00", Api.Get("api/device/position")["dec"]);
                // "3X" is rejected; the guide rate accepts "0.5x" but not "3x".
                Api.FailsWith("无效的速率值", Api.Post("api/control/setmanualrate", new { rate = "3X" }));

                Api.Succeeds(Api.Post("api/control/setguiderate", new { rate = "0.5x" }));
                Api.FailsWith("无效的速率值", Api.Post("api/control/setguiderate", new { rate = "3x" }));

                // The tracking rate is matched without regard to case and returns a display name;
                // "galactic" is outside the three allowed values.
                Assert.Equal("恒星速", Api.Post("api/control/settrackingrate", new { rate = "Sidereal" })["rateName"]);
                Api.FailsWith("无效的速率值 (sidereal|lunar|solar)", Api.Post("api/control/settrackingrate", new { rate = "galactic" }));
            }
        }

        [Fact]
        public void EveryControlRouteNeedsAMount()
        {
            // Every control route is posted with an empty body and must report "not connected", so
            // the connection check comes before any validation of the body.
            foreach (var route in new[] { "move", "stop", "goto", "sync", "park", "unpark", "home", "sethome", "setpark", "setgotorate",
                                          "enteralignment3star", "addalignmentstar", "polaraligncomplete", "enabletracking",
                                          "disabletracking", "setmanualrate", "setguiderate", "settrackingrate" })
            {
                Api.FailsWith("设备未连接", Api.Post("api/control/" + route, new { }));
            }
        }
    }
}
