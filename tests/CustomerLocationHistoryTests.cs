/*
 * Checks the history-row plug-ins. ProcessStatusUpdate is checked on a status change, which moves
 * the account to the row's place and retires the previous Current row. UpdateHistoryItemName is
 * checked on the name it gives a row after its place. Stored account and history rows are passed
 * to For and read back from the service after Run.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TORLANOR.ZENVETO.Plugins.CustomerLocationHistory;
using Xunit;
using static TORLANOR.ZENVETO.Plugins.Tests.Step;

namespace TORLANOR.ZENVETO.Plugins.Tests
{
    public class CustomerLocationHistoryTests
    {
        private const int Current = 964820001, Former = 964820000, MoveYes = 964820001, MoveNo = 964820000;
        private const string History = "torlanor_customerlocationhistory";
        private readonly Guid accountId = Guid.NewGuid(), placeId = Guid.NewGuid();

        private Entity HistoryRow(int status) => new Entity(History, Guid.NewGuid()) { ["torlanor_account"] = Ref("account", accountId), ["statuscode"] = new OptionSetValue(status) };

        /// <summary>
        /// An account mid-move with no service location, so a torlanor_servicelocation on the
        /// stored account afterwards can only come from the plug-in.
        /// </summary>
        private Entity Account() => new Entity("account", accountId) { ["torlanor_locationmove"] = new OptionSetValue(MoveYes), ["torlanor_pendinglocation"] = Ref("torlanor_place", placeId) };

        private Entity PostImage(Guid id) => new Entity(History, id) { ["torlanor_account"] = Ref("account", accountId), ["torlanor_location"] = Ref("torlanor_place", placeId) };

        [Fact]
        public void ProcessStatusUpdate_CurrentRowMovesAccount()
        {
            var previous = HistoryRow(Current);
            var row = HistoryRow(Current);
            // The target sets statuscode to Current on row, and the account and both rows are
            // stored for the plug-in to update.
            var provider = For("Update", new Entity(History, row.Id) { ["statuscode"] = new OptionSetValue(Current) }, Account(), previous, row)
                .Run<ProcessStatusUpdate>(postImage: PostImage(row.Id));

            var rows = provider.Service.Table(History);
            Assert.True(rows[row.Id].Contains("torlanor_moveindate"));
            Assert.Equal(Current, rows[row.Id].GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(Former, rows[previous.Id].GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.True(rows[previous.Id].Contains("torlanor_moveoutdate"));
            var account = provider.Service.Table("account")[accountId];
            Assert.Equal(placeId, account.GetAttributeValue<EntityReference>("torlanor_servicelocation").Id);
            Assert.Equal(MoveNo, account.GetAttributeValue<OptionSetValue>("torlanor_locationmove").Value);
            // The Entity indexer throws for an absent key, so these asserts need each field
            // present on the account with a null value.
            Assert.Null(account["torlanor_pendinglocation"]);
            Assert.Null(account["torlanor_locationscheduleddate"]);
            Assert.Null(account["torlanor_locationrequesteddate"]);
        }

        [Fact]
        public void ProcessStatusUpdate_UpdateWithoutStatusChangesNothing()
        {
            var previous = HistoryRow(Current);
            var row = HistoryRow(Current);
            // The target changes only the scheduled date, not statuscode, so both rows stay
            // Current and the account gains no service location.
            var provider = For("Update", new Entity(History, row.Id) { ["torlanor_scheduleddate"] = DateTime.UtcNow }, Account(), previous, row)
                .Run<ProcessStatusUpdate>(postImage: PostImage(row.Id));

            Assert.All(provider.Rows(History), history => Assert.Equal(Current, history.GetAttributeValue<OptionSetValue>("statuscode").Value));
            Assert.False(provider.Service.Table("account")[accountId].Contains("torlanor_servicelocation"));
        }

        [Fact]
        public void UpdateHistoryItemName_NamesRowAfterPlace()
        {
            // The target has no id; the name is copied from the place record's torlanor_name.
            var target = new Entity(History) { ["torlanor_location"] = Ref("torlanor_place", placeId) };

            For("Create", target, new Entity("torlanor_place", placeId) { ["torlanor_name"] = "12 Main St" }).Run<UpdateHistoryItemName>();

            Assert.Equal("12 Main St", target["torlanor_name"]);
        }

        [Fact]
        public void UpdateHistoryItemName_NoLocationGivesNoLocationText()
        {
            // A location set to null gives the fixed text NO LOCATION.
            var target = new Entity(History) { ["torlanor_location"] = null };

            For("Update", target).Run<UpdateHistoryItemName>();

            Assert.Equal("NO LOCATION", target["torlanor_name"]);
        }

        [Fact]
        public void UpdateHistoryItemName_UpdateWithoutLocationKeepsName()
        {
            // The update does not touch torlanor_location, so torlanor_name must stay out of the
            // target and the stored name is left as it was.
            var target = new Entity(History) { ["statuscode"] = new OptionSetValue(Current) };

            For("Update", target).Run<UpdateHistoryItemName>();

            Assert.False(target.Contains("torlanor_name"));
        }
    }
}
