/*
 * Handles updates of customer location history records. The entry point wraps the work so that any
 * failure is traced, along with its inner exception, before it is rethrown. The new status comes
 * from the update target, while the account and location come from the post-image. When the status
 * becomes current, three writes run through the system service in order: the move-in date on this
 * record, the retirement of another current record for the same account, and the copy of the
 * location onto the account.
 */
using TORLANOR.ZENVETO.Plugins.CustomerLocationHistory.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TORLANOR.ZENVETO.Plugins.CustomerLocationHistory
{
    /// <summary>
    /// When a history record turns current, stamps its move-in date, retires the account's other
    /// current record and points the account at the new location. Errors are traced, then rethrown
    /// so the save rolls back.
    /// </summary>
    public class ProcessStatusUpdate : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Passing true is required because every write below goes through SystemService, which
            // would otherwise be null.
            CrmService crm = new CrmService(serviceProvider, true);
            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType(), ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType() + ")" : "");
                // The original exception is kept as the inner exception, so its details survive
                // the wrap.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            // When the plugin is registered on any other table, it does nothing.
            if (!crm.Context.PrimaryEntityName.Equals("torlanor_customerlocationhistory")) return;

            switch (crm.Context.MessageName)
            {
                case "Update": UpdateAllRelatedItems(crm); break;
            }
        }

        private void UpdateAllRelatedItems(CrmService crm)
        {
            // Without an entity Target and an image registered as PostImage there is nothing to
            // act on, so it returns quietly.
            if (!crm.Context.InputParameters.Contains("Target") || !(crm.Context.InputParameters["Target"] is Entity) || !crm.Context.PostEntityImages.Contains("PostImage")) return;

            Entity target = ((Entity)crm.Context.InputParameters["Target"]);
            Entity postImage = crm.Context.PostEntityImages["PostImage"];
            // Status is read from the target rather than the image. Only an update that sets
            // statuscode in this save acts. Editing other fields on a record that is already
            // current is skipped.
            int? statusCode = target.GetAttributeValue<OptionSetValue>("statuscode")?.Value;
            // Account and location come from the post-image because the target holds only the
            // changed fields.
            EntityReference account = postImage.GetAttributeValue<EntityReference>("torlanor_account");
            EntityReference location = postImage.GetAttributeValue<EntityReference>("torlanor_location");

            if (statusCode == Constants.CurrentStatusReasonCode && account != null)
            {
                Entity updateMoveInDate = new Entity("torlanor_customerlocationhistory", target.Id)
                {
                    ["torlanor_moveindate"] = DateTime.UtcNow
                };

                crm.SystemService.Update(updateMoveInDate);

                // Finds another current record of the same account, excluding this one. If several
                // exist, only the newest by createdon is retired and the rest stay current.
                var prevMoveQuery = new QueryExpression("torlanor_customerlocationhistory")
                {
                    ColumnSet = new ColumnSet(false),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal, Constants.CurrentStatusReasonCode),
                            new ConditionExpression("torlanor_account", ConditionOperator.Equal, account.Id),
                            new ConditionExpression("torlanor_customerlocationhistoryid", ConditionOperator.NotEqual, target.Id)
                        }
                    },
                    Orders =
                    {
                        new OrderExpression("createdon", OrderType.Descending)
                    },
                    TopCount = 1
                };

                var prevMoveHistoryItem = crm.SystemService.RetrieveMultiple(prevMoveQuery).Entities.FirstOrDefault();
                if (prevMoveHistoryItem != null)
                {
                    Entity updatePrevMoveHistoryItem = new Entity("torlanor_customerlocationhistory", prevMoveHistoryItem.Id)
                    {
                        ["torlanor_moveoutdate"] = DateTime.UtcNow,
                        ["statuscode"] = new OptionSetValue(Constants.FormerStatusReasonCode)
                    };

                    crm.SystemService.Update(updatePrevMoveHistoryItem);
                }

                // location may be null, and in that case the account's service location is
                // cleared. The three pending-move fields are always emptied.
                Entity updateAccount = new Entity("account", account.Id)
                {
                    ["torlanor_servicelocation"] = location,
                    ["torlanor_locationmove"] = new OptionSetValue(Constants.LocationMoveNo),
                    ["torlanor_pendinglocation"] = null,
                    ["torlanor_locationscheduleddate"] = null,
                    ["torlanor_locationrequesteddate"] = null,
                };

                crm.SystemService.Update(updateAccount);
            }
        }
    }
}
