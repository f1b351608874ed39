/*
 * Records service location changes for an account as history records. On Create or Update of an
 * account at depth 1, it closes the newest current history row for that account with a move-out
 * date and the former status. It then creates a new current row that points at the target's
 * service location. All reads and writes go through the system-context service, but the new row is
 * owned by the calling user.
 */
using System;
using System.Linq;
using TORLANOR.ZENVETO.Plugins.Account.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TORLANOR.ZENVETO.Plugins.Account
{
    public class ProcessDirectLocationUpdate : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider, true);

            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                // Errors are traced, then rethrown, so a failure here rolls back the account save
                // with the history rows already written.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}",
                    ex.Message,
                    ex.GetType().ToString(),
                    ex.InnerException != null ? $". Inner Exception: {ex.InnerException.Message} ({ex.InnerException.GetType().ToString()})" : "");
                // Wrapping keeps the original exception as the inner exception while the platform
                // shows its message to the caller.
                throw new InvalidPluginExecutionException(ex.Message, ex);
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            if (!crm.Context.PrimaryEntityName.Equals("account"))
                return;

            // Depth above 1 means another operation started this one, so nested executions are
            // skipped.
            if (crm.Context.Depth > 1)
                return;

            switch (crm.Context.MessageName)
            {
                case "Create":
                case "Update":
                    ProcessHistoryItems(crm);
                    break;
            }
        }

        private void ProcessHistoryItems(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                var target = (Entity)crm.Context.InputParameters["Target"];

                EntityReference serviceLocation = target.GetAttributeValue<EntityReference>("torlanor_servicelocation");

                // On Update the code goes on even when the target has no service location, so any
                // account update closes the current row and opens a new one, with a null location
                // if the field was not sent.
                if (serviceLocation == null && crm.Context.MessageName.Equals("Create"))
                    return;

                var query = new QueryExpression("torlanor_customerlocationhistory")
                {
                    ColumnSet = new ColumnSet(false)
                };

                query.Criteria.Conditions.Add(new ConditionExpression("statuscode", ConditionOperator.Equal, Constants.CurrentStatusReasonCode));
                query.Criteria.Conditions.Add(new ConditionExpression("torlanor_account", ConditionOperator.Equal, target.Id));

                // Newest first with a top count of 1 means only the latest current row is closed;
                // any older rows still marked current keep their status.
                query.Orders.Add(new OrderExpression("createdon", OrderType.Descending));

                query.TopCount = 1;

                Entity targetHistoryCurrent = crm.SystemService.RetrieveMultiple(query).Entities.FirstOrDefault();

                if (targetHistoryCurrent != null)
                {
                    // Only the move-out date and status are sent, so the other columns of the old
                    // row keep their values.
                    Entity update = new Entity("torlanor_customerlocationhistory", targetHistoryCurrent.Id)
                    {
                        ["torlanor_moveoutdate"] = DateTime.UtcNow,
                        ["statuscode"] = new OptionSetValue(Constants.FormerStatusReasonCode)
                    };

                    crm.SystemService.Update(update);
                }

                // The owner is set to the calling user even though the create runs through the
                // system service.
                Entity historyItem = new Entity("torlanor_customerlocationhistory")
                {
                    ["torlanor_account"] = target.ToEntityReference(),
                    ["torlanor_location"] = serviceLocation,
                    ["torlanor_moveindate"] = DateTime.UtcNow,
                    ["statuscode"] = new OptionSetValue(Constants.CurrentStatusReasonCode),
                    ["ownerid"] = new EntityReference("systemuser", crm.Context.UserId)
                };

                crm.SystemService.Create(historyItem);
            }
        }
    }
}
