/*
 * Links a newly created opportunity to a geographic place that matches its originating lead's
 * geographic address. Execute builds a CrmService, and ExecuteInternal passes only Create messages
 * on opportunities to OnCreate. OnCreate reads the lead and finds a place with that address, or
 * creates one. It then sets the reference on the Target being created.
 */
using TORLANOR.ZENVETO.Plugins.Opportunity.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TORLANOR.ZENVETO.Plugins.Opportunity
{
    public class UpdateGeographicPlace : IPlugin
    {
        #region Public Methods
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider);
            try
            {
                this.ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                // The exception is traced with its type and any inner exception's message, then
                // not rethrown, so the plugin call itself does not fail.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType().ToString(), ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType().ToString() + ")" : "");
            }
        }
        #endregion

        #region Private Methods
        private void ExecuteInternal(CrmService crm)
        {
            var context = crm.Context;

            // Other entities return at once, and Equals is case-sensitive, so the name must match
            // exactly.
            if (!context.PrimaryEntityName.Equals("opportunity")) return;

            switch (context.MessageName)
            {
                case "Create":
                    this.OnCreate(crm);
                    break;
            }
        }

        private void OnCreate(CrmService crm)
        {
            // Returns unless Target is present and is an Entity; the pattern also binds it as
            // target for the steps below.
            if (!crm.Context.InputParameters.Contains("Target") || !(crm.Context.InputParameters["Target"] is Entity target))
                return;

            var leadReference = target.GetAttributeValue<EntityReference>("originatingleadid");
            if (leadReference != null)
            {
                var lead = crm.Service.Retrieve("lead", leadReference.Id, new ColumnSet(Constants.OriginatingLeadColumns));
                if (lead != null)
                {
                    var geographicAddress = lead.GetAttributeValue<EntityReference>("torlanor_geographicaddress");

                    if (geographicAddress != null)
                    {
                        // Finds places whose address equals the lead's; ColumnSet(false) asks for
                        // no attributes, since only the record's reference is used.
                        var query = new QueryExpression("torlanor_geographicplace")
                        {
                            ColumnSet = new ColumnSet(false),
                            Criteria = { Conditions = { new ConditionExpression("torlanor_geographicaddress", ConditionOperator.Equal, geographicAddress.Id) } }
                        };

                        // If several places match, the first one returned is used.
                        var place = crm.Service.RetrieveMultiple(query)?.Entities?.FirstOrDefault();
                        if (place != null)
                        {
                            target["torlanor_geographicplace"] = place.ToEntityReference();
                        }
                        else
                        {
                            // With no match, a place holding the lead's address is created, and
                            // its returned ID lets ToEntityReference point at the new record.
                            var newGeographicPlace = new Entity("torlanor_geographicplace");
                            newGeographicPlace["torlanor_geographicaddress"] = geographicAddress;
                            newGeographicPlace.Id = crm.Service.Create(newGeographicPlace);
                            target["torlanor_geographicplace"] = newGeographicPlace.ToEntityReference();
                        }
                    }
                }
            }
        }
        #endregion
    }
}
