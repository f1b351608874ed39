/*
 * Checks that UpdateGeographicPlace, run on an opportunity Create, follows the originating lead to
 * its geographic address and sets the opportunity's place lookup. One test expects an existing
 * place with that address to be reused, and the other expects a single new place that carries the
 * lead's address.
 */
using System;
using Microsoft.Xrm.Sdk;
using TORLANOR.ZENVETO.Plugins.Opportunity;
using Xunit;
using static TORLANOR.ZENVETO.Plugins.Tests.Step;

namespace TORLANOR.ZENVETO.Plugins.Tests
{
    public class OpportunityTests
    {
        private readonly Guid leadId = Guid.NewGuid(), addressId = Guid.NewGuid();

        private Entity Lead() => new Entity("lead", leadId) { ["torlanor_geographicaddress"] = Ref("torlanor_geographicaddress", addressId) };

        [Fact]
        public void UpdateGeographicPlace_LinksExistingPlaceWithLeadsAddress()
        {
            var place = new Entity("torlanor_geographicplace", Guid.NewGuid()) { ["torlanor_geographicaddress"] = Ref("torlanor_geographicaddress", addressId) };
            // A decoy place with a random address is stored before the match, so the link has to
            // come from matching the address rather than from taking any stored place.
            var other = new Entity("torlanor_geographicplace", Guid.NewGuid()) { ["torlanor_geographicaddress"] = Ref("torlanor_geographicaddress", Guid.NewGuid()) };
            var target = new Entity("opportunity") { ["originatingleadid"] = Ref("lead", leadId) };

            var provider = For("Create", target, Lead(), other, place).Run<UpdateGeographicPlace>();

            Assert.Equal(place.Id, target.GetAttributeValue<EntityReference>("torlanor_geographicplace").Id);
            // Two rows means no place was added when one already matched.
            Assert.Equal(2, provider.Rows("torlanor_geographicplace").Length);
        }

        [Fact]
        public void UpdateGeographicPlace_CreatesPlaceWhenNoneHasTheAddress()
        {
            var target = new Entity("opportunity") { ["originatingleadid"] = Ref("lead", leadId) };

            var provider = For("Create", target, Lead()).Run<UpdateGeographicPlace>();

            var place = Assert.Single(provider.Rows("torlanor_geographicplace"));
            Assert.Equal(addressId, place.GetAttributeValue<EntityReference>("torlanor_geographicaddress").Id);
            Assert.Equal(place.Id, target.GetAttributeValue<EntityReference>("torlanor_geographicplace").Id);
        }
    }
}
