/*
 * Keeps one pending location history row per account in step with the account's location-move
 * choice, which is read from the post image named PostImage. When a move is flagged, it refuses a
 * pending location equal to the service location. It then updates the newest pending row with the
 * pending location and scheduled date, or creates a pending row if there is none. When no move is
 * flagged, it deletes the newest pending row. Only InvalidPluginExecutionException reaches the
 * caller; any other exception is traced and swallowed, so the account save goes through without
 * the history change.
 */
using System;
using System.Linq;
using TORLANOR.ZENVETO.Plugins.Account.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TORLANOR.ZENVETO.Plugins.Account
{
    // It is assumed that account creates will always come with a target. Actions might be taken related to a create (e.g. subscriber id).
    // On update of an account, actions may not be taken in the event that no target is passed.
    // Post image should contain the target value plus additional values.
    public class UpdatePendingHistoryItem : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider, true);

            try
            {
                ExecuteInternal(crm);
            }
            catch (InvalidPluginExecutionException)
            {
                // Rethrowing unchanged lets the "Target location did not change" message cancel
                // the save and reach the user.
                throw;
            }
            catch (Exception ex)
            {
                crm.Tracing.Trace("ERROR: {0} ({1}){2}",
                    ex.Message,
                    ex.GetType().ToString(),
                    ex.InnerException != null ? $". Inner Exception: {ex.InnerException.Message} ({ex.InnerException.GetType().ToString()})" : "");
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            if (!crm.Context.PrimaryEntityName.Equals("account"))
                return;

            switch (crm.Context.MessageName)
            {
                case "Create":
                case "Update":
                    ProcessHistoryItem(crm);
                    break;
            }
        }

        private void ProcessHistoryItem(CrmService crm)
        {
            // Without the post image registered under this name the method does nothing, on Create
            // as well as on Update.
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity &&
                crm.Context.PostEntityImages.ContainsKey("PostImage"))
            {
                var target = (Entity)crm.Context.InputParameters["Target"];
                var post = crm.Context.PostEntityImages["PostImage"];

                // Values come from the post image rather than the target, so fields not sent in
                // this update still count; a missing move choice is treated as No, which sends
                // such accounts to the delete branch.
                int locationMove = post.GetAttributeValue<OptionSetValue>("torlanor_locationmove")?.Value ?? Constants.LocationMoveNo;
                EntityReference pendingLocation = post.GetAttributeValue<EntityReference>("torlanor_pendinglocation");
                EntityReference serviceLocation = post.GetAttributeValue<EntityReference>("torlanor_servicelocation");
                DateTime? scheduledDate = post.GetAttributeValue<DateTime?>("torlanor_locationscheduleddate");

                if (locationMove == Constants.LocationMoveYes)
                {
                    // The ids are nullable, and two nulls compare equal. So the check throws when
                    // both locations are empty, as well as when the pending location is the same
                    // place as the service location.
                    if (pendingLocation?.Id == serviceLocation?.Id)
                    {
                        throw new InvalidPluginExecutionException("Target location did not change");
                    }

                    var query = new QueryExpression("torlanor_customerlocationhistory")
                    {
                        ColumnSet = new ColumnSet(false)
                    };

                    query.Criteria.Conditions.Add(new ConditionExpression("statuscode", ConditionOperator.Equal, Constants.PendingStatusReasonCode));
                    query.Criteria.Conditions.Add(new ConditionExpression("torlanor_account", ConditionOperator.Equal, target.Id));

                    query.Orders.Add(new OrderExpression("createdon", OrderType.Descending));

                    query.TopCount = 1;

                    // Only the newest pending row is reused, so saving again with a move flagged
                    // edits that row rather than adding another.
                    Entity targetHistoryPending = crm.SystemService.RetrieveMultiple(query).Entities.FirstOrDefault();

                    if (targetHistoryPending != null)
                    {
                        // Only the location and scheduled date change; the row keeps its pending
                        // status.
                        Entity update = new Entity("torlanor_customerlocationhistory", targetHistoryPending.Id)
                        {
                            ["torlanor_location"] = pendingLocation,
                            ["torlanor_scheduleddate"] = scheduledDate
                        };

                        crm.SystemService.Update(update);
                    }
                    else
                    {
                        // A null pending location or scheduled date is stored as null on the new
                        // row.
                        Entity historyItem = new Entity("torlanor_customerlocationhistory")
                        {
                            ["torlanor_account"] = target.ToEntityReference(),
                            ["torlanor_location"] = pendingLocation,
                            ["torlanor_scheduleddate"] = scheduledDate,
                            ["statuscode"] = new OptionSetValue(Constants.PendingStatusReasonCode),
                            ["ownerid"] = new EntityReference("systemuser", crm.Context.UserId)
                        };

                        crm.SystemService.Create(historyItem);
                    }
                }
                else if (locationMove == Constants.LocationMoveNo)
                {
                    var query = new QueryExpression("torlanor_customerlocationhistory")
                    {
                        ColumnSet = new ColumnSet(false)
                    };

                    query.Criteria.Conditions.Add(new ConditionExpression("statuscode", ConditionOperator.Equal, Constants.PendingStatusReasonCode));
                    query.Criteria.Conditions.Add(new ConditionExpression("torlanor_account", ConditionOperator.Equal, target.Id));

                    query.Orders.Add(new OrderExpression("createdon", OrderType.Descending));

                    query.TopCount = 1;

                    Entity targetHistoryPending = crm.SystemService.RetrieveMultiple(query).Entities.FirstOrDefault();

                    if (targetHistoryPending != null)
                    {
                        // The row is removed outright, so switching the move choice off discards
                        // the pending location and date it held.
                        crm.SystemService.Delete("torlanor_customerlocationhistory", targetHistoryPending.Id);
                    }
                }
            }
        }
    }
}
