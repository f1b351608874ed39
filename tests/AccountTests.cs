/*
 * Checks the account plug-ins. Each test passes a message, a Target and records to For, runs one
 * plug-in with Run, then checks the Target it changed or the rows left in the service.
 * UpdateSubscriberId is judged by the subscriber code it writes into the Target.
 * UpdatePendingHistoryItem is judged by the Pending history row it creates, updates, deletes or
 * refuses. ProcessDirectLocationUpdate is judged by how it retires the Current history row and
 * opens a new one.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using TORLANOR.ZENVETO.Plugins.Account;
using Xunit;
using static TORLANOR.ZENVETO.Plugins.Tests.Step;

namespace TORLANOR.ZENVETO.Plugins.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Status values go in statuscode of history rows, and move values go in
        /// torlanor_locationmove. Current equals MoveYes and Former equals MoveNo only by value,
        /// because they belong to different columns.
        /// </summary>
        private const int Pending = 1, Current = 964820001, Former = 964820000, MoveYes = 964820001, MoveNo = 964820000;
        private const string History = "torlanor_customerlocationhistory";
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own account and
        /// place ids.
        /// </summary>
        private readonly Guid accountId = Guid.NewGuid(), placeId = Guid.NewGuid(), otherPlaceId = Guid.NewGuid();

        private Entity Place(Guid id, string identifier) => new Entity("torlanor_place", id) { ["torlanor_placeidentifier"] = identifier };

        /// <summary>
        /// Each call gets a new id, so two rows with the same status stay distinct records.
        /// </summary>
        private Entity HistoryRow(int status) => new Entity(History, Guid.NewGuid()) { ["torlanor_account"] = Ref("account", accountId), ["statuscode"] = new OptionSetValue(status) };

        [Fact]
        public void UpdateSubscriberId_JoinsAccountAndPlaceIdentifiers()
        {
            var target = new Entity("account", accountId) { ["torlanor_servicelocation"] = Ref("torlanor_place", placeId) };

            // The target carries only the service location, so the account identifier A7 has to
            // come from the image passed to Run. The place record supplies P3, and the expected
            // code joins the two with a hyphen: A7-P3.
            For("Update", target, Place(placeId, "P3")).Run<UpdateSubscriberId>(new Entity("account", accountId) { ["torlanor_accountidentifier"] = "A7" });

            Assert.Equal("A7-P3", target["torlanor_subscriberidentifier"]);
        }

        [Fact]
        public void UpdateSubscriberId_ParentAccountIdentifierReplacesOwn()
        {
            var parentId = Guid.NewGuid();
            var target = new Entity("account", accountId) { ["torlanor_accountidentifier"] = "A7", ["torlanor_servicelocation"] = Ref("torlanor_place", placeId), ["parentaccountid"] = Ref("account", parentId) };

            // With parentaccountid set, the parent's identifier M1 replaces the target's own A7,
            // giving M1-P3.
            For("Create", target, Place(placeId, "P3"), new Entity("account", parentId) { ["torlanor_accountidentifier"] = "M1" }).Run<UpdateSubscriberId>();

            Assert.Equal("M1-P3", target["torlanor_subscriberidentifier"]);
        }

        [Fact]
        public void UpdateSubscriberId_NoServiceLocationClearsCode()
        {
            // The lookup is set to null rather than left out, which is what marks it as cleared.
            var target = new Entity("account", accountId) { ["torlanor_servicelocation"] = null };
            var preImage = new Entity("account", accountId) { ["torlanor_servicelocation"] = Ref("torlanor_place", placeId), ["torlanor_subscriberidentifier"] = "A7-P3" };

            For("Update", target, Place(placeId, "P3")).Run<UpdateSubscriberId>(preImage);

            // Both asserts are needed: the code must be present in the target with a null value,
            // not merely absent.
            Assert.True(target.Contains("torlanor_subscriberidentifier"));
            Assert.Null(target["torlanor_subscriberidentifier"]);
        }

        /// <summary>
        /// The post-image of an account asking for a move. The tests vary only the move flag and
        /// the pending place.
        /// </summary>
        private Entity MoveImage(int move, Guid pending) => new Entity("account", accountId)
        {
            ["torlanor_locationmove"] = new OptionSetValue(move),
            ["torlanor_servicelocation"] = Ref("torlanor_place", placeId),
            ["torlanor_pendinglocation"] = Ref("torlanor_place", pending),
            ["torlanor_locationscheduleddate"] = new DateTime(2027, 1, 5, 0, 0, 0, DateTimeKind.Utc)
        };

        [Fact]
        public void UpdatePendingHistoryItem_MoveCreatesPendingRow()
        {
            // The target holds no move fields, so everything the plug-in reads comes from the
            // post-image. The expected row is Pending, points at the pending place, carries the
            // scheduled date and is owned by the context's user.
            var provider = For("Update", new Entity("account", accountId)).Run<UpdatePendingHistoryItem>(postImage: MoveImage(MoveYes, otherPlaceId));

            var row = Assert.Single(provider.Rows(History));
            Assert.Equal(Pending, row.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(accountId, row.GetAttributeValue<EntityReference>("torlanor_account").Id);
            Assert.Equal(otherPlaceId, row.GetAttributeValue<EntityReference>("torlanor_location").Id);
            // DateTime.Equals ignores Kind, so the stored UTC date matches this unspecified-kind
            // date with the same ticks.
            Assert.Equal(new DateTime(2027, 1, 5), row.GetAttributeValue<DateTime>("torlanor_scheduleddate"));
            Assert.Equal(provider.Context.UserId, row.GetAttributeValue<EntityReference>("ownerid").Id);
        }

        [Fact]
        public void UpdatePendingHistoryItem_MoveToServiceLocationIsRefused()
        {
            var provider = For("Update", new Entity("account", accountId));

            // A pending place equal to the current service location is refused with this exact
            // message. No history row may exist afterwards.
            var error = Assert.Throws<InvalidPluginExecutionException>(() => provider.Run<UpdatePendingHistoryItem>(postImage: MoveImage(MoveYes, placeId)));

            Assert.Equal("Target location did not change", error.Message);
            Assert.Empty(provider.Rows(History));
        }

        [Fact]
        public void UpdatePendingHistoryItem_SecondMoveUpdatesPendingRow()
        {
            // An existing Pending row is reused rather than duplicated: exactly one row remains,
            // now pointing at the new pending place.
            var provider = For("Update", new Entity("account", accountId), HistoryRow(Pending)).Run<UpdatePendingHistoryItem>(postImage: MoveImage(MoveYes, otherPlaceId));

            var row = Assert.Single(provider.Rows(History));
            Assert.Equal(otherPlaceId, row.GetAttributeValue<EntityReference>("torlanor_location").Id);
        }

        [Fact]
        public void UpdatePendingHistoryItem_MoveNoDeletesPendingRow()
        {
            // With the move flag set to No, the Pending row goes and the Current row stays, so
            // exactly one row, of Current status, is left.
            var provider = For("Update", new Entity("account", accountId), HistoryRow(Current), HistoryRow(Pending)).Run<UpdatePendingHistoryItem>(postImage: MoveImage(MoveNo, otherPlaceId));

            Assert.Equal(Current, Assert.Single(provider.Rows(History)).GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        [Fact]
        public void ProcessDirectLocationUpdate_RetiresCurrentRowAndOpensNewOne()
        {
            var current = HistoryRow(Current);
            // Changing the service location directly must turn the existing Current row into
            // Former with a move-out date. It must also open a second, Current row for
            // otherPlaceId with a move-in date.
            var provider = For("Update", new Entity("account", accountId) { ["torlanor_servicelocation"] = Ref("torlanor_place", otherPlaceId) }, current).Run<ProcessDirectLocationUpdate>();

            var retired = provider.Service.Table(History)[current.Id];
            Assert.Equal(Former, retired.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.True(retired.Contains("torlanor_moveoutdate"));
            var opened = provider.Rows(History).Single(row => row.Id != current.Id);
            Assert.Equal(Current, opened.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(otherPlaceId, opened.GetAttributeValue<EntityReference>("torlanor_location").Id);
            Assert.True(opened.Contains("torlanor_moveindate"));
        }

        [Fact]
        public void ProcessDirectLocationUpdate_SkipsNestedCallsAndCreateWithoutLocation()
        {
            var nested = For("Update", new Entity("account", accountId) { ["torlanor_servicelocation"] = Ref("torlanor_place", placeId) }, HistoryRow(Current));
            // Depth 2 marks a call triggered by another operation; the single Current row must
            // stay untouched and no row may be added.
            nested.Context.Depth = 2;

            Assert.Single(nested.Run<ProcessDirectLocationUpdate>().Rows(History));
            // A Create whose target has no service location must create no history row.
            Assert.Empty(For("Create", new Entity("account", accountId)).Run<ProcessDirectLocationUpdate>().Rows(History));
        }
    }
}
