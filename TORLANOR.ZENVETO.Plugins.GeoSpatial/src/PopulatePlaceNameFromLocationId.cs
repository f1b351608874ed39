/*
 * A Dataverse plug-in that, on Create of torlanor_place, fills an empty torlanor_name in the
 * incoming target from torlanor_placeidentifier. Execute catches any exception from
 * ExecuteInternal, writes it to the tracing service and does not rethrow it, so such a failure
 * does not stop the create.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    public class PopulatePlaceNameFromLocationId : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider);
            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception exc)
            {
                // Builds one trace line from the message and type, plus the inner exception's
                // message and type when there is one.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", exc.Message, exc.GetType().ToString(), exc.InnerException != null ? ". Inner Exception: " + exc.InnerException.Message + " (" + exc.InnerException.GetType().ToString() + ")" : "");
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            // string.Equals here is ordinal and case-sensitive, so only this exact logical name
            // matches.
            if (crm.Context.PrimaryEntityName.Equals("torlanor_place"))
            {
                switch (crm.Context.MessageName)
                {
                    case "Create":
                        UpdateNameAttribute(crm);
                        break;
                }
            }
        }

        #region "Helper Methods"

        /// <summary>
        /// If Name is Empty, Update Name With The Place Identifier
        /// </summary>
        private void UpdateNameAttribute(CrmService crm)
        {
            // Without an Entity under Target, nothing is changed.
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                Entity target = (Entity)crm.Context.InputParameters["Target"];

                // Only an absent, null or empty name is filled. If torlanor_placeidentifier is
                // also absent, the name is set to null.
                if (string.IsNullOrEmpty(target.GetAttributeValue<string>("torlanor_name")))
                {
                    target["torlanor_name"] = target.GetAttributeValue<string>("torlanor_placeidentifier");
                }
            }
        }

        #endregion
    }
}
