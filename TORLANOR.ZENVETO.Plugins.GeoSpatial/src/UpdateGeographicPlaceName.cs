/*
 * A Dataverse plug-in that, on Create or Update of torlanor_geographicplace, fills an empty
 * torlanor_name. It reads each value from the target, falling back to the image named PreImage for
 * attributes the target does not carry. The name comes from the geographic address reference, else
 * from the geographic location reference. If that reference has no Name, the referenced record's
 * torlanor_name is retrieved. Exceptions are traced and not rethrown.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    public class UpdateGeographicPlaceName : IPlugin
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
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", exc.Message, exc.GetType().ToString(), exc.InnerException != null ? ". Inner Exception: " + exc.InnerException.Message + " (" + exc.InnerException.GetType().ToString() + ")" : "");
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            if (crm.Context.PrimaryEntityName.Equals("torlanor_geographicplace"))
            {
                switch (crm.Context.MessageName)
                {
                    case "Create":
                    case "Update":
                        UpdateNameAttribute(crm);
                        break;
                }
            }
        }

        /// <summary>
        /// An attribute present in the target, even as null, wins, so an Update that clears a field
        /// reads as cleared. Only attributes absent from the target fall back to the image. Without
        /// an image, a missing attribute yields default(T).
        /// </summary>
        private T GetValue<T>(string attributeName, Entity target, Entity image)
        {
            var ret = target.GetAttributeValue<T>(attributeName);

            if (image == null) return ret;

            return !target.Attributes.ContainsKey(attributeName) ? image.GetAttributeValue<T>(attributeName) : ret;
        }

        /// <summary>
        /// Get Record Name from an entity reference
        /// </summary>
        private string GetRecordName(CrmService crm, EntityReference entityReference)
        {
            // Requests only torlanor_name. If the retrieve fails, the exception propagates to
            // Execute, which traces it.
            var record = crm.Service.Retrieve(entityReference.LogicalName, entityReference.Id, new ColumnSet("torlanor_name"));

            return record?.GetAttributeValue<string>("torlanor_name");
        }

        /// <summary>
        /// Update the Name Attribute Based on GeographicAddress or GeographicLocation if Available
        /// </summary>
        private void UpdateNameAttribute(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                Entity target = (Entity)crm.Context.InputParameters["Target"];

                // When the step has no image named PreImage, every value comes from the target
                // alone.
                var preImage = crm.Context.PreEntityImages.Contains("PreImage") ? crm.Context.PreEntityImages["PreImage"] : null;

                // On an Update that does not send the name, the stored name is taken from the
                // pre-image, so a place that already has a name keeps it.
                var name = this.GetValue<string>("torlanor_name", target, preImage);

                var geographicAddress = this.GetValue<EntityReference>("torlanor_geographicaddress", target, preImage);

                var geographicLocation = this.GetValue<EntityReference>("torlanor_geographiclocation", target, preImage);


                // Only Update Name If it Is Empty, Taking its Value From GeographicAddress Or GeographicLocation
                if (string.IsNullOrEmpty(name))
                {
                    // The address takes priority over the location. When neither is set, the
                    // target is left unchanged.
                    if (geographicAddress != null)
                    {
                        // When the reference carries no Name, the referenced record is read. Its
                        // torlanor_name may itself be null, which writes null into the name.
                        target["torlanor_name"] = string.IsNullOrEmpty(geographicAddress.Name) ? GetRecordName(crm, geographicAddress) : geographicAddress.Name;
                    }
                    else if (geographicLocation != null)
                    {
                        target["torlanor_name"] = string.IsNullOrEmpty(geographicLocation.Name) ? GetRecordName(crm, geographicLocation) : geographicLocation.Name;
                    }
                }
            }
        }
    }
}
