/*
 * These tests check the elevation path against a local ElevationServer. It is started once in a
 * static field at the ElevationServiceUrl app setting, which ElevationService also reads. One test
 * sends a location list through the control's page callback and expects altitudes from the
 * server's grid, with user input disabled and then enabled around the call. The other expects an
 * empty key to come back as an ElevationServiceException that carries the server's message.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using Service.Mapping.Lib.Elevation;
using Service.Mapping.Lib.Serialization;
using Service.Mapping.Lib.Stubs;
using Xunit;

namespace Service.Mapping.Lib.Tests
{
    public class ElevationTests
    {
        // The stand-in of the elevation service, where the tests' app.config points the control.
        private static readonly ElevationServer Server =
            new ElevationServer(ConfigurationManager.AppSettings["ElevationServiceUrl"]);

        [Fact]
        public void PageLocationsGetTheServiceAltitudes()
        {
            using (var control = new BingMapControl())
            {
                var events = new List<string>();
                control.OnUserInputDisabled += (sender, e) => events.Add("disabled");
                control.OnUserInputEnabled += (sender, e) => events.Add("enabled");
                control.Initialize("about:blank", "key", null, null);

                string xml = new BingMapControl.JavascriptCallbackObject(control).GetAltitudesCallback(
                    "<SerializableLocationList><Locations>"
                    + "<SerializableLocation><Latitude>47</Latitude><Longitude>-121</Longitude></SerializableLocation>"
                    + "<SerializableLocation><Latitude>46.5</Latitude><Longitude>-121.5</Longitude></SerializableLocation>"
                    + "</Locations></SerializableLocationList>");

                var locations = GenericXmlSerializer<SerializableLocationList>.Deserialize(xml).Locations;
                // The point (47, -121) is grid cell [1,1], so its height is 1600. The point (46.5,
                // -121.5) lies midway in the first cell, giving (100 + 400 + 200 + 1600) / 4 =
                // 575.
                Assert.Equal(new double[] { 1600, 575 }, locations.Select(location => location.Altitude));
                Assert.Equal(-121.5, locations[1].Longitude);
                Assert.Equal(new[] { "disabled", "enabled" }, events);
            }
        }

        [Fact]
        public void ServiceErrorIsThrownWithTheServiceMessage()
        {
            using (var service = new ElevationService())
            {
                var points = new List<LatLong> { new LatLong(47, -121) };
                // The server answers an empty key with 401, and GetElevations reads the message
                // from that error body. The exception text therefore starts with the server's
                // words, and the WebException is kept as its inner exception.
                var ex = Assert.Throws<ElevationServiceException>(() => service.GetElevations(points, ""));
                Assert.StartsWith("Access was denied.", ex.Message);
                Assert.IsType<WebException>(ex.InnerException);
            }
        }
    }
}
