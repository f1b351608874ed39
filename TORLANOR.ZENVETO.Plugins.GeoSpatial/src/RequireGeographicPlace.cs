using Microsoft.Xrm.Sdk;
using System;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    public class RequireGeographicPlace : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider);
            // Unlike its siblings, this plugin does not catch exceptions, so the thrown error
            // reaches the caller and cancels the save.
            ExecuteInternal(crm);
        }

        private void ExecuteInternal(CrmService crm)
        {
            if (crm.Context.PrimaryEntityName.Equals("torlanor_place"))
            {
                switch (crm.Context.MessageName)
                {
                    case "Create":
                    case "Update":
                        CheckGeographicPlaceField(crm);
                        break;
                }
            }
        }

        #region "Helper Methods"

        /// <summary>
        /// Reject the Operation If The Place Has No Geographic Place Assigned
        /// </summary>
        private void CheckGeographicPlaceField(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                Entity target = (Entity)crm.Context.InputParameters["Target"];

                // Only the target is read, with no pre-image. An Update that does not touch this
                // attribute keeps the reference the place has, so only one that clears it is rejected.
                EntityReference geographicPlace = target.GetAttributeValue<EntityReference>("torlanor_geographicplace");

                if (geographicPlace == null && (crm.Context.MessageName.Equals("Create") || target.Contains("torlanor_geographicplace")))
                {
                    throw new InvalidPluginExecutionException("Place should always have Geographic Place assigned");
                }
            }
        }

        #endregion
    }
}
