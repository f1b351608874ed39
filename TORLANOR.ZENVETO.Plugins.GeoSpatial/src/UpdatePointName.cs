/*
 * A Dataverse plug-in that, on Create or Update of torlanor_geographicpoint, rebuilds
 * torlanor_name from torlanor_x, torlanor_y and an optional torlanor_z. Values come from the
 * target, falling back to the image named PreImage for attributes the target does not carry. Any
 * existing name is overwritten on every run. Exceptions are traced and not rethrown.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    public class UpdatePointName : IPlugin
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
            if (crm.Context.PrimaryEntityName.Equals("torlanor_geographicpoint"))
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
        /// An attribute present in the target, even as null, wins over the image. A missing
        /// attribute with no image yields null here.
        /// </summary>
        private T GetValue<T>(string attributeName, Entity target, Entity image)
        {
            var ret = target.GetAttributeValue<T>(attributeName);

            if (image == null) return ret;

            return !target.Attributes.ContainsKey(attributeName) ? image.GetAttributeValue<T>(attributeName) : ret;
        }

        private void UpdateNameAttribute(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                Entity target = (Entity)crm.Context.InputParameters["Target"];

                var preImage = crm.Context.PreEntityImages.Contains("PreImage") ? crm.Context.PreEntityImages["PreImage"] : null;

                // Nullable reads keep an absent or null coordinate apart from 0.
                var x = this.GetValue<double?>("torlanor_x", target, preImage);
                var y = this.GetValue<double?>("torlanor_y", target, preImage);
                var z = this.GetValue<double?>("torlanor_z", target, preImage);


                // F5 formats with the current culture's decimal separator. For x = 1.5, y = -2 and
                // no z, the name is "(1.50000, -2.00000)"; a missing x gives "(--, -2.00000)".
                var xStr = x == null ? "--" : x.Value.ToString("F5");
                var yStr = y == null ? "--" : y.Value.ToString("F5");
                // A missing z adds nothing, while a present one is appended after a comma and a
                // space.
                var zStr = z == null ? "" : string.Format(", {0:F5}", z.Value);

                // On an Update that sends no coordinates, with no PreImage registered, all three
                // read as null and the name becomes "(--, --)".
                target["torlanor_name"] = "(" + xStr + ", " + yStr + zStr + ")";
            }
        }
    }
}
