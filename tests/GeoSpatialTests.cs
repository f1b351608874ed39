/*
 * Checks the geospatial plug-ins. The geocode proxy is run directly against the stub's one known
 * address. The location-details plug-in derives a location's centre, corners and encoded points
 * from its numbered points. Naming plug-ins are checked for addresses, subaddresses, points,
 * places and geographic places. Most tests run a step through For and Run and then read the
 * Target's name or the stored location back, with AssertCentre comparing centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dataverse;
using Microsoft.Xrm.Sdk;
using TORLANOR.ZENVETO.Plugins.GeoSpatial;
using Xunit;
using static TORLANOR.ZENVETO.Plugins.Tests.Step;

namespace TORLANOR.ZENVETO.Plugins.Tests
{
    public class GeoSpatialTests
    {
        private const string GeoLocation = "torlanor_geographiclocation";
        private readonly Guid locationId = Guid.NewGuid(), otherLocationId = Guid.NewGuid();

        /// <summary>
        /// The address inputs are filled in AddressInputs order: Line1, City, StateOrProvince,
        /// PostalCode, Country. The one known address has a single space as its StateOrProvince.
        /// </summary>
        private static ServiceProvider Geocode(params string[] address)
        {
            var provider = new ServiceProvider();
            provider.Context.MessageName = "torlanor_GeocodeAddress";
            provider.Context.PrimaryEntityName = "none";
            for (var i = 0; i < address.Length; i++)
                provider.Context.InputParameters[OrganizationService.AddressInputs[i]] = address[i];
            provider.Service.Geocodes.Add((new[] { "1 Main St", "Springfield", " ", "62701", "US" }, 39.8, -89.6));
            new GeoCodeActionProxy().Execute(provider);
            return provider;
        }

        [Fact]
        public void GeoCodeActionProxy_ForwardsAddressWithNullAsSpace()
        {
            // StateOrProvince is passed as null while the known address holds a space there. The
            // coordinates therefore come back only if the proxy forwards null as a space.
            var outputs = Geocode("1 Main St", "Springfield", null, "62701", "US").Context.OutputParameters;

            Assert.Equal(39.8, outputs["Latitude"]);
            Assert.Equal(-89.6, outputs["Longitude"]);
        }

        [Fact]
        public void GeoCodeActionProxy_UnknownAddressLeavesNoCoordinates()
        {
            // The street differs from the known address, so the stub answers with no coordinates,
            // and the proxy must add no output parameters.
            var outputs = Geocode("2 Side St", "Springfield", null, "62701", "US").Context.OutputParameters;

            Assert.False(outputs.Contains("Latitude") || outputs.Contains("Longitude"));
        }

        /// <summary>
        /// torlanor_pointnumber gives the point's place in the ring. The centre tests show that x
        /// maps to latitude and y to longitude.
        /// </summary>
        private Entity Point(Guid location, double number, double x, double y) => new Entity("torlanor_geographicpoint", Guid.NewGuid())
        {
            ["torlanor_geographiclocationid"] = Ref(GeoLocation, location),
            ["torlanor_pointnumber"] = number,
            ["torlanor_x"] = x,
            ["torlanor_y"] = y
        };

        private static void AssertCentre(ServiceProvider provider, Guid location, double latitude, double longitude)
        {
            var stored = provider.Service.Table(GeoLocation)[location];
            Assert.Equal(latitude, stored["torlanor_centerlatitude"]);
            Assert.Equal(longitude, stored["torlanor_centerlongitude"]);
        }

        [Fact]
        public void UpdateLocationDetails_ClosedRingGivesCentroidCornersAndEncodedPoints()
        {
            // A unit square, (0,0), (0,1), (1,1), (1,0), closed by repeating (0,0) and numbered 1
            // to 5. The records are stored starting from point 3, so the order of the encoded
            // points can only come from the point numbers.
            var ring = new[] { (0, 0), (0, 1), (1, 1), (1, 0), (0, 0) }.Select((xy, i) => Point(locationId, i + 1, xy.Item1, xy.Item2)).ToArray();
            var provider = For("Create", ring[2], ring.Skip(2).Concat(ring.Take(2)).Append(new Entity(GeoLocation, locationId)).ToArray()).Run<UpdateLocationDetails>();

            // The expected 0.5, 0.5 rules out a plain mean of all five points, which would give
            // 0.4, 0.4 because the closing (0,0) would count twice.
            AssertCentre(provider, locationId, 0.5, 0.5);
            var location = provider.Service.Table(GeoLocation)[locationId];
            // North-west is the largest latitude with the smallest longitude, (1, 0). South-east
            // is the smallest latitude with the largest longitude, (0, 1).
            Assert.Equal(new object[] { 1.0, 0.0, 0.0, 1.0 }, new[] { "nwlatitude", "nwlongitude", "selatitude", "selongitude" }.Select(corner => location["torlanor_" + corner]));
            var decoded = GeoSpatial.Models.PointCompression.Decode(location.GetAttributeValue<string>("torlanor_encodedpoints"));
            // Decoding must give back all five points in point-number order, the closing (0,0)
            // included.
            Assert.Equal(new[] { (0.0, 0.0), (0.0, 1.0), (1.0, 1.0), (1.0, 0.0), (0.0, 0.0) }, decoded.Select(point => (point.Latitude, point.Longitude)));
        }

        [Fact]
        public void UpdateLocationDetails_OnePointIsTheCentreAndTwoGiveTheMidpoint()
        {
            var first = Point(locationId, 1, 10, 20);
            // A single point is its own centre. The two points (10, 20) and (20, 40) give the
            // midpoint (15, 30).
            AssertCentre(For("Create", first, new Entity(GeoLocation, locationId), first).Run<UpdateLocationDetails>(), locationId, 10, 20);

            var second = Point(locationId, 2, 20, 40);
            AssertCentre(For("Create", second, new Entity(GeoLocation, locationId), first, second).Run<UpdateLocationDetails>(), locationId, 15, 30);
        }

        [Fact]
        public void UpdateLocationDetails_MovedPointRecomputesBothLocations()
        {
            var moved = Point(otherLocationId, 2, 20, 40);
            // The point moves from locationId to otherLocationId: the first image passed to Run
            // holds the old lookup and the second the new one. The old location keeps only (10,
            // 20). The new one averages (30, 60) and (20, 40) to (25, 50).
            var provider = For("Update", new Entity(moved.LogicalName, moved.Id) { ["torlanor_geographiclocationid"] = Ref(GeoLocation, otherLocationId) },
                new Entity(GeoLocation, locationId), new Entity(GeoLocation, otherLocationId), Point(locationId, 1, 10, 20), Point(otherLocationId, 1, 30, 60), moved);

            provider.Run<UpdateLocationDetails>(Point(locationId, 2, 20, 40), moved);

            AssertCentre(provider, locationId, 10, 20);
            AssertCentre(provider, otherLocationId, 25, 50);
        }

        [Fact]
        public void UpdateLocationDetails_DeleteRecomputesFromPointsLeft()
        {
            var deleted = Point(locationId, 2, 20, 40);
            // The deleted point is not stored, and Target becomes a reference as Program does for
            // Delete. The location must therefore come from the image, leaving (10, 20) as the
            // centre.
            var provider = For("Delete", deleted, new Entity(GeoLocation, locationId), Point(locationId, 1, 10, 20));
            provider.Context.InputParameters["Target"] = deleted.ToEntityReference();

            AssertCentre(provider.Run<UpdateLocationDetails>(deleted), locationId, 10, 20);
        }

        /// <summary>
        /// InlineData passes the type as a boxed int, which the cast unboxes. A null type is stored
        /// as an explicit null.
        /// </summary>
        private static Entity Address(object type) => new Entity("torlanor_geographicaddress", Guid.NewGuid()) { ["torlanor_type"] = type == null ? null : new OptionSetValue((int)type) };

        private static readonly Entity AddressImage = new Entity("torlanor_geographicaddress")
        {
            ["torlanor_streetnr"] = "12", ["torlanor_streetnrsuffix"] = "A", ["torlanor_streetnrlast"] = "14", ["torlanor_streetname"] = "Main", ["torlanor_streettype"] = "St",
            ["torlanor_locality"] = "Soho", ["torlanor_city"] = "Springfield", ["torlanor_stateorprovince"] = "IL", ["torlanor_postcode"] = "62701", ["torlanor_country"] = "US"
        };

        /// <summary>
        /// 964820004 keeps the number suffix and last number (12A-14) and the state but not the
        /// locality. 964820005 keeps the locality but not the state or suffix. No type gives the
        /// state and neither the locality nor the suffix.
        /// </summary>
        [Theory]
        [InlineData(964820004, "12A-14 Main St Springfield IL 62701 US")]
        [InlineData(964820005, "12 Main St Soho Springfield 62701 US")]
        [InlineData(null, "12 Main St Springfield IL 62701 US")]
        public void ConcatenateAddress_JoinsPartsInTheTypesOrder(object type, string name)
        {
            var target = Address(type);

            For("Update", target).Run<ConcatenateAddress>(AddressImage);

            Assert.Equal(name, target["torlanor_name"]);
        }

        [Fact]
        public void ConcatenateAddress_PartClearedInTargetDropsOut()
        {
            var target = Address(964820005);
            // Null in the target must override the image's Soho, so the locality drops out instead
            // of being read from the image.
            target["torlanor_locality"] = null;

            For("Update", target).Run<ConcatenateAddress>(AddressImage);

            Assert.Equal("12 Main St Springfield 62701 US", target["torlanor_name"]);
        }

        [Fact]
        public void ConcatenateSubAddress_ShowsOptionSetPartsByLabel()
        {
            var target = new Entity("torlanor_geographicsubaddress")
            {
                ["torlanor_geographicsubaddresstype"] = new OptionSetValue(964820000), ["torlanor_buildingname"] = "Tower", ["torlanor_leveltype"] = new OptionSetValue(1),
                ["torlanor_levelnumber"] = "3", ["torlanor_subunittype"] = new OptionSetValue(2), ["torlanor_subunitnumber"] = "7"
            };
            var provider = For("Create", target);
            // No labels are stored for torlanor_geographicsubaddresstype, and the expected name
            // shows no text for it. Flat, under value 3, is not chosen because the target's value
            // is 2.
            provider.Service.OptionSets[target.LogicalName] = new Dictionary<string, Dictionary<int, string>>
            {
                ["torlanor_leveltype"] = new Dictionary<int, string> { [1] = "Level" },
                ["torlanor_subunittype"] = new Dictionary<int, string> { [2] = "Unit", [3] = "Flat" }
            };

            provider.Run<ConcatenateSubAddress>();

            Assert.Equal("Tower Level 3 Unit 7", target["torlanor_name"]);
        }

        /// <summary>
        /// Values are shown to five decimals in parentheses. A missing x shows as --, and z is
        /// added only when it has a value.
        /// </summary>
        [Theory]
        [InlineData(1.5, 2.0, null, "(1.50000, 2.00000)")]
        [InlineData(null, 2.0, 3.25, "(--, 2.00000, 3.25000)")]
        public void UpdatePointName_ShowsCoordinatesWithFiveDecimals(double? x, double? y, double? z, string name)
        {
            // A null double? is stored as an explicit null attribute, not an absent one.
            var target = new Entity("torlanor_geographicpoint") { ["torlanor_x"] = x, ["torlanor_y"] = y, ["torlanor_z"] = z };

            For("Create", target).Run<UpdatePointName>();

            Assert.Equal(name, target["torlanor_name"]);
        }

        [Fact]
        public void RequireGeographicPlace_RefusesPlaceWithoutGeographicPlace()
        {
            var error = Assert.Throws<InvalidPluginExecutionException>(() => For("Create", new Entity("torlanor_place")).Run<RequireGeographicPlace>());

            Assert.Equal("Place should always have Geographic Place assigned", error.Message);
            // An Update that clears the lookup is refused too. A Create with the lookup, or an
            // Update that leaves it alone, must run without throwing.
            Assert.Throws<InvalidPluginExecutionException>(() => For("Update", new Entity("torlanor_place") { ["torlanor_geographicplace"] = null }).Run<RequireGeographicPlace>());
            For("Create", new Entity("torlanor_place") { ["torlanor_geographicplace"] = Ref("torlanor_geographicplace", Guid.NewGuid()) }).Run<RequireGeographicPlace>();
            For("Update", new Entity("torlanor_place") { ["torlanor_name"] = "Home" }).Run<RequireGeographicPlace>();
        }

        [Theory]
        [InlineData(null, "P3")]
        [InlineData("Home", "Home")]
        public void PopulatePlaceNameFromLocationId_FillsOnlyAnEmptyName(string name, string expected)
        {
            // A null name is filled from the place identifier P3; a given name such as Home stays.
            var target = new Entity("torlanor_place") { ["torlanor_name"] = name, ["torlanor_placeidentifier"] = "P3" };

            For("Create", target).Run<PopulatePlaceNameFromLocationId>();

            Assert.Equal(expected, target["torlanor_name"]);
        }

        /// <summary>
        /// The location reference carries a display name, so a name can be had without reading the
        /// location record.
        /// </summary>
        private Entity GeographicPlace(string name, string locationName) => new Entity("torlanor_geographicplace", Guid.NewGuid())
        {
            ["torlanor_name"] = name,
            ["torlanor_geographiclocation"] = new EntityReference(GeoLocation, locationId) { Name = locationName }
        };

        [Fact]
        public void UpdateGeographicPlaceName_AddressNameWinsOverLocation()
        {
            var target = GeographicPlace(null, "Field 4");
            // With an address reference present, its name 12 Main St wins over the location's
            // Field 4.
            target["torlanor_geographicaddress"] = new EntityReference("torlanor_geographicaddress", Guid.NewGuid()) { Name = "12 Main St" };

            For("Create", target).Run<UpdateGeographicPlaceName>();

            Assert.Equal("12 Main St", target["torlanor_name"]);
        }

        [Fact]
        public void UpdateGeographicPlaceName_ReadsRecordNameWhenReferenceHasNone()
        {
            var target = GeographicPlace("", null);

            // An empty name counts as unset, and the reference has no Name, so Field 4 has to be
            // read from the stored location record.
            For("Update", target, new Entity(GeoLocation, locationId) { ["torlanor_name"] = "Field 4" }).Run<UpdateGeographicPlaceName>(new Entity(target.LogicalName, target.Id));

            Assert.Equal("Field 4", target["torlanor_name"]);
        }

        [Fact]
        public void UpdateGeographicPlaceName_KeepsGivenName()
        {
            var target = GeographicPlace("Mine", "Field 4");

            // A name already given, Mine, is kept even though the location offers Field 4.
            For("Create", target).Run<UpdateGeographicPlaceName>();

            Assert.Equal("Mine", target["torlanor_name"]);
        }
    }
}
