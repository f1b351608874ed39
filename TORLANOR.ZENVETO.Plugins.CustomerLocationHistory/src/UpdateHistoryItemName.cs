/*
 * Keeps a history record's name in step with its location on create, and on updates that carry the
 * location field. The name becomes the linked place's name, or a fixed marker when there is no
 * location. The name is set by changing the Target in place, not by issuing a separate update.
 */
using Microsoft.Xrm.Sdk;
using System;
using TORLANOR.ZENVETO.Plugins.CustomerLocationHistory.Models;

namespace TORLANOR.ZENVETO.Plugins.CustomerLocationHistory
{
    public class UpdateHistoryItemName : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // SystemService is needed to read the place record.
            CrmService crm = new CrmService(serviceProvider, true);
            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                // Unlike ProcessStatusUpdate, this catch only traces the error and does not
                // rethrow, so the save continues without a new name.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType(), ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType() + ")" : "");
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            if (!crm.Context.PrimaryEntityName.Equals("torlanor_customerlocationhistory")) return;

            switch (crm.Context.MessageName)
            {
                case "Create":
                case "Update": UpdateRecordName(crm); break;
            }
        }

        private void UpdateRecordName(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                Entity target = (Entity)crm.Context.InputParameters["Target"];
                // An update that does not touch the location keeps the name it has.
                if (crm.Context.MessageName.Equals("Update") && !target.Contains("torlanor_location")) return;

                // A location that is present but set to null (cleared) yields null here, which
                // selects the no-location marker.
                EntityReference locationRef = target.GetAttributeValue<EntityReference>("torlanor_location");
                // A found place with no name leaves the name null.
                target["torlanor_name"] = locationRef != null
                    ? crm.SystemService.Retrieve("torlanor_place", locationRef.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet("torlanor_name"))?.GetAttributeValue<string>("torlanor_name")
                    : Constants.NoLocationName;
            }
        }

        /// <summary>
        /// Returns the target's value whenever the target contains the attribute, even if that
        /// value is null. It falls back to the image only when the attribute is absent from the
        /// target. With no image, it returns the target's value or the type's default.
        /// </summary>
        private T GetValue<T>(string attributeName, Entity target, Entity image)
        {
            T targetValue = target.GetAttributeValue<T>(attributeName);

            if (image == null) return targetValue;

            return !target.Attributes.ContainsKey(attributeName)
                ? image.GetAttributeValue<T>(attributeName)
                : targetValue;
        }
    }
}
