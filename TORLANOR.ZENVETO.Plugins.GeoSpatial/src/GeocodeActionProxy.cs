/*
 * Forwards the custom torlanor_GeocodeAddress message to msdyn_GeocodeAddress. It copies the five
 * address inputs into a new request and runs it through the context user's organization service.
 * It copies any Latitude and Longitude that come back into the message's output parameters. Any
 * other message is ignored.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    public class GeoCodeActionProxy : IPlugin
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
                // The error is only traced and not rethrown, so the caller sees no fault and the
                // outputs may stay unset.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType().ToString(), (ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType().ToString() + ")" : ""));
            }
        }
        private void ExecuteInternal(CrmService crm)
        {
            if (crm.Context.MessageName.Equals("torlanor_GeocodeAddress"))
            {
                var geocodeRequest = new OrganizationRequest("msdyn_GeocodeAddress");
                // A null input is sent as a single space rather than as null.
                geocodeRequest.Parameters.Add("Line1", crm.Context.InputParameters["Line1"] ?? " ");
                geocodeRequest.Parameters.Add("City", crm.Context.InputParameters["City"] ?? " ");
                geocodeRequest.Parameters.Add("StateOrProvince", crm.Context.InputParameters["StateOrProvince"] ?? " ");
                geocodeRequest.Parameters.Add("PostalCode", crm.Context.InputParameters["PostalCode"] ?? " ");
                geocodeRequest.Parameters.Add("Country", crm.Context.InputParameters["Country"] ?? " ");
             
                var result = crm.Service.Execute(geocodeRequest);

                // Each coordinate is copied only if the geocode result holds it; otherwise that
                // output parameter is left unset.
                if (result.Results.ContainsKey("Latitude"))
                    crm.Context.OutputParameters["Latitude"] = result["Latitude"];

                if (result.Results.ContainsKey("Longitude"))
                    crm.Context.OutputParameters["Longitude"] = result["Longitude"];
            }
        }
    }
}
