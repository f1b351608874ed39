using TORLANOR.ZENVETO.Plugins.GeoSpatial.Models;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Text;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    /// <summary>
    /// This class concatenates all sub-address attributes into one field, torlanor_name
    /// </summary>
    public class ConcatenateSubAddress : IPlugin
    {
        /// <summary>
        /// Errors are only traced, never rethrown, so a failure here does not stop the create or
        /// update; the name simply stays as it was sent.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider);

            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception ex)
            {
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType().ToString(), (ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType().ToString() + ")" : ""));
            }
        }

        // Gets an attribute from the target entity or if not specified, then gets from the image entity
        private T GetValue<T>(string attributeName, Entity target, Entity image)
        {
            var value = target.GetAttributeValue<T>(attributeName);

            // A field present in the target wins even when its value is null, so clearing a part
            // on update drops it from the name instead of falling back to the old value.
            return image == null ? value :
                !target.Attributes.ContainsKey(attributeName) ? image.GetAttributeValue<T>(attributeName) : value;
        }

        // Gets the value formatted as a string
        private string GetFormattedValue(CrmService crm, string attributeName, Entity target, Entity image)
        {
            var value = GetValue<object>(attributeName, target, image);

            // return nothing if there is no value
            if (value == null)
            {
                return "";
            }

            // return just the value if it is a string
            if (value is string)
            {
                return value.ToString();
            }

            // get the label if it is an option set value
            if (value is OptionSetValue)
            {
                // Option set values are shown by their label in the user's language rather than
                // their number, which costs one metadata request per option set field.
                return GetOptionSetValueLabel(crm, target.LogicalName, attributeName, (value as OptionSetValue).Value);
            }

            // use general method to format any other type
            return value.ToString();
        }

        // Gets the label of the passed in option set value
        private string GetOptionSetValueLabel(CrmService crm, string entityName, string fieldName, int optionSetValue)
        {          
            var attributeRequest = new Microsoft.Xrm.Sdk.Messages.RetrieveAttributeRequest()
            {
                EntityLogicalName = entityName,
                LogicalName = fieldName,
                RetrieveAsIfPublished = false
            };
            var attributeResponse = (Microsoft.Xrm.Sdk.Messages.RetrieveAttributeResponse)crm.Service.Execute(attributeRequest);

            var enumAttribute = (Microsoft.Xrm.Sdk.Metadata.EnumAttributeMetadata)attributeResponse.AttributeMetadata;
            // If the stored value no longer matches any option in the metadata, option is null and
            // the next line throws; the outer catch then only traces the error.
            var option = enumAttribute.OptionSet.Options.Where(x => x.Value == optionSetValue).FirstOrDefault();
            return option.Label.UserLocalizedLabel.Label;
        }

        // Performs torlanor_name field concatenation
        private void ExecuteInternal(CrmService crm)
        {

            //Check that the plugin is operating on torlanor_geographicsubaddress entity and on create/update only
            
            if (!crm.Context.PrimaryEntityName.Equals("torlanor_geographicsubaddress") || !(crm.Context.MessageName.Equals("Create") || crm.Context.MessageName.Equals("Update")))
                return;

            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                var target = (Entity)crm.Context.InputParameters["Target"]; // updated or created sub-address entity

                // pre image will be found if field values are updated
                var image = crm.Context.PreEntityImages.Contains("PreImage") ? crm.Context.PreEntityImages["PreImage"] : null;

                //append all of the sub-address attributes to the name field
                StringBuilder sb = new StringBuilder();
                
                // A missing type becomes Default, so the Default mapping is used.
                int type = GetValue<OptionSetValue>("torlanor_geographicsubaddresstype", target, image)?.Value ?? (int)GeographicSubAddressType.Default;
                // The Default mapping must exist in the constants; otherwise order is null and the
                // loop below throws.
                SubAddressMapping order = Constants.defaultSubAddressFormatMapping.Mappings.Any(el => (int)el.Type == type) ? Constants.defaultSubAddressFormatMapping.Mappings.Where(el => (int)el.Type == type).FirstOrDefault()
                    : Constants.defaultSubAddressFormatMapping.Mappings.Where(el => el.Type == GeographicSubAddressType.Default).FirstOrDefault();
                foreach (SubAddressField model in order.SubAddressAttributes)
                {
                    string value = GetFormattedValue(crm, model.AttributeName, target, image);
                    // Prefix and suffix are added only around non-blank parts, so empty parts
                    // leave no stray separators.
                    sb.Append((string.IsNullOrWhiteSpace(value) ? "" : model.Prefix + value + model.Suffix));
                }
                // Trim removes the edge separators left when the first or last part has a prefix
                // or suffix.
                target["torlanor_name"] = sb.ToString().Trim();
            }
        }
    }
}
