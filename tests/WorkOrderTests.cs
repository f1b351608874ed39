/*
 * Checks that UpdateLocationDetails fills a work order's address name, seven address fields and
 * coordinates from the geographic place it points to. The place links either to an address, whose
 * parts are copied, or to a location, whose name and center coordinates are copied while every
 * address field is cleared. Each target starts with stale address2 and city values, so the tests
 * can see those values overwritten or set to null.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TORLANOR.ZENVETO.Plugins.WorkOrder;
using Xunit;
using static TORLANOR.ZENVETO.Plugins.Tests.Step;

namespace TORLANOR.ZENVETO.Plugins.Tests
{
    public class WorkOrderTests
    {
        /// <summary>
        /// The order matters because the first test lines its expected values up with these fields,
        /// placed after the address name.
        /// </summary>
        private static readonly string[] AddressFields = { "msdyn_address1", "msdyn_address2", "msdyn_address3", "msdyn_city", "msdyn_stateorprovince", "msdyn_postalcode", "msdyn_country" };
        private readonly Guid placeId = Guid.NewGuid(), addressId = Guid.NewGuid(), locationId = Guid.NewGuid();

        private Entity WorkOrder() => new Entity("msdyn_workorder") { ["torlanor_geographicplace"] = Ref("torlanor_geographicplace", placeId), ["msdyn_address2"] = "old", ["msdyn_city"] = "old" };

        /// <summary>
        /// The place always reuses placeId so that the work order's lookup finds it. The lookup
        /// field and the referenced table share the same logical name.
        /// </summary>
        private Entity Place(string lookup, Guid id) => new Entity("torlanor_geographicplace", placeId) { [lookup] = Ref(lookup, id) };

        [Fact]
        public void UpdateLocationDetails_CopiesPlacesAddress()
        {
            var target = WorkOrder();
            var address = new Entity("torlanor_geographicaddress", addressId)
            {
                ["torlanor_name"] = "12 Main St Springfield", ["torlanor_streetnr"] = "12", ["torlanor_streetname"] = "Main St ", ["torlanor_city"] = "Springfield",
                ["torlanor_stateorprovince"] = "IL", ["torlanor_postcode"] = "62701", ["torlanor_country"] = "US", ["torlanor_latitude"] = 39.8, ["torlanor_longitude"] = -89.6
            };

            For("Create", target, Place("torlanor_geographicaddress", addressId), address).Run<UpdateLocationDetails>();

            // There are ten expected values in order: the name, address1 as the street number and
            // street name without the trailing space of "Main St ", null address2 and address3 in
            // place of "old", city through country, then latitude and longitude.
            Assert.Equal(new object[] { "12 Main St Springfield", "12 Main St", null, null, "Springfield", "IL", "62701", "US", 39.8, -89.6 },
                new[] { "msdyn_addressname" }.Concat(AddressFields).Concat(new[] { "msdyn_latitude", "msdyn_longitude" }).Select(field => target[field]));
        }

        [Fact]
        public void UpdateLocationDetails_AddressWithoutStreetNameIsStillCopied()
        {
            var target = WorkOrder();
            var address = new Entity("torlanor_geographicaddress", addressId) { ["torlanor_name"] = "Lot 7", ["torlanor_streetnr"] = "7", ["torlanor_city"] = "Springfield" };

            For("Create", target, Place("torlanor_geographicaddress", addressId), address).Run<UpdateLocationDetails>();

            // Without a street name, the expected address1 keeps a trailing space after the
            // number, unlike the first test.
            Assert.Equal("7 ", target["msdyn_address1"]);
            Assert.Equal("Springfield", target["msdyn_city"]);
            Assert.Null(target["msdyn_address2"]);
        }

        [Fact]
        public void UpdateLocationDetails_CopiesLocationAndClearsAddressFields()
        {
            var target = WorkOrder();
            var location = new Entity("torlanor_geographiclocation", locationId) { ["torlanor_name"] = "Field 4", ["torlanor_centerlatitude"] = 10.5, ["torlanor_centerlongitude"] = 20.5 };

            For("Update", target, Place("torlanor_geographiclocation", locationId), location).Run<UpdateLocationDetails>();

            Assert.Equal("Field 4", target["msdyn_addressname"]);
            Assert.Equal(10.5, target["msdyn_latitude"]);
            Assert.Equal(20.5, target["msdyn_longitude"]);
            Assert.All(AddressFields, field => Assert.Null(target[field]));
        }
    }
}
