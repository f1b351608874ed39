using TORLANOR.ZENVETO.Plugins.GeoSpatial.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Text;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    /// <summary>
    /// This class concatenates all address attributes into one field, torlanor_name
    /// </summary>
    public class ConcatenateAddress : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider);

            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                // Errors are only traced, never rethrown, so a failure leaves the name unchanged
                // and does not block the save.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType().ToString(), (ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType().ToString() + ")" : ""));
            }
        }

        // Gets an attribute from the target entity or if not specified, then gets from the image entity
        private T GetValue<T>(string attributeName, Entity target, Entity image)
        {
            var value = target.GetAttributeValue<T>(attributeName);

            // A target field wins even when it is null, so clearing a part drops it from the name;
            // the pre image is used only for fields absent from the target.
            return image == null ? value :
                !target.Attributes.ContainsKey(attributeName) ? image.GetAttributeValue<T>(attributeName) : value;
        }

        // Performs torlanor_name field concatenation
        private void ExecuteInternal(CrmService crm)
        {
            //Check that the plugin is operating on torlanor_geographicaddress entity and on create/update only

            if (!crm.Context.PrimaryEntityName.Equals("torlanor_geographicaddress") || !(crm.Context.MessageName.Equals("Create") || crm.Context.MessageName.Equals("Update")))
                return;

            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                var target = (Entity)crm.Context.InputParameters["Target"]; // updated or created address entity

                // pre image will be found if field values are updated
                var image = crm.Context.PreEntityImages.Contains("PreImage") ? crm.Context.PreEntityImages["PreImage"] : null;

                //append all of the address attributes to the name field
                StringBuilder sb = new StringBuilder();
                // A missing type becomes Default and takes the Default mapping, which must
                // exist, otherwise order is null.
                int type = GetValue<OptionSetValue>("torlanor_type", target, image)?.Value ?? (int)GeographicAddressType.Default;
                AddressMapping order = Constants.defaultAddressFormatMapping.Mappings.Any(el => (int)el.Type == type) ? Constants.defaultAddressFormatMapping.Mappings.Where(el => (int)el.Type == type).FirstOrDefault()
                    : Constants.defaultAddressFormatMapping.Mappings.Where(el => el.Type == GeographicAddressType.Default).FirstOrDefault();
                foreach (AddressField model in order.AddressAttributes)
                {
                    // Only string values are read here; a mapped field of another type yields null
                    // and is skipped.
                    string value = GetValue<string>(model.AttributeName, target, image);
                    sb.Append((string.IsNullOrWhiteSpace(value) ? "" : model.Prefix + value + model.Suffix));
                }
                target["torlanor_name"] = sb.ToString().Trim();
            }
        }
    }
}
