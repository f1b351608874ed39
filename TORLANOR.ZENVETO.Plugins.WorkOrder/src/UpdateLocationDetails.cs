/*
 * Copies address and coordinate data onto a work order as it is created or updated, taking it from
 * the geographic place the work order references. Execute builds the services, and ExecuteInternal
 * filters by entity and message. The place lookup then retrieves the place, followed by either its
 * address or its location. The chosen source overwrites the address fields on the Target entity in
 * place, so the values are saved with the record when the step runs before the main operation. Any
 * exception is traced and not rethrown, so the save itself is not stopped.
 */
using TORLANOR.ZENVETO.Plugins.WorkOrder.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TORLANOR.ZENVETO.Plugins.WorkOrder
{
    public class UpdateLocationDetails : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var crm = new CrmService(serviceProvider);
            try
            {
                ExecuteInternal(crm);
            }
            catch (Exception e)
            {
                // The trace adds the inner exception's message and type when there is one.
                // Otherwise it ends with an empty string.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", e.Message, e.GetType().ToString(), e.InnerException != null ? ". Inner Exception: " + e.InnerException.Message + " (" + e.InnerException.GetType().ToString() + ")" : "");
            }
        }

        void ExecuteInternal(CrmService crm)
        {
            // String.Equals here is case-sensitive, so the logical name must match exactly.
            if (crm.Context.PrimaryEntityName.Equals("msdyn_workorder"))
            {
                // Any other message falls through the switch and does nothing.
                switch (crm.Context.MessageName)
                {
                    case "Create":
                    case "Update":
                        updateAddressDetailsFromGeographicPlace(crm);
                        break;
                }
            }
        }

        void updateAddressDetailsFromGeographicPlace(CrmService crm)
        {
            // On Update, Target carries only the changed attributes. If torlanor_geographicplace
            // is not part of the change, nothing is copied.
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                var target = (Entity)crm.Context.InputParameters["Target"];
                // GetAttributeValue returns null both when the attribute is absent and when it was
                // cleared. Clearing the place therefore leaves the address fields untouched.
                var geographicPlaceReference = target.GetAttributeValue<EntityReference>("torlanor_geographicplace");

                if (geographicPlaceReference != null)
                {
                    // Retrieve throws if the referenced place no longer exists, and that exception
                    // is only traced in Execute.
                    var geographicPlace = crm.Service.Retrieve("torlanor_geographicplace", geographicPlaceReference.Id,
                        new ColumnSet(Constants.GeographicPlaceAttributes));
                    var geographicAddress = geographicPlace.GetAttributeValue<EntityReference>("torlanor_geographicaddress");
                    var geographicLocation = geographicPlace.GetAttributeValue<EntityReference>("torlanor_geographiclocation");

                    // If the place has neither reference, the target keeps whatever address values
                    // it already had.
                    if (geographicAddress != null)
                    {
                        var ga = crm.Service.Retrieve("torlanor_geographicaddress", geographicAddress.Id,
                        new ColumnSet(Constants.GeographicAddressAttributes));
                        UpdateFromGeographicAddress(target, ga);
                    }
                    else if (geographicLocation != null)
                    {
                        var gl = crm.Service.Retrieve("torlanor_geographiclocation", geographicLocation.Id,
                        new ColumnSet(Constants.GeographicLocationAttributes));
                        UpdateFromGeographicLocation(target, gl);
                    }
                }
            }
        }

        void UpdateFromGeographicAddress(Entity target, Entity geographicAddress)
        {
            target["msdyn_addressname"] = geographicAddress.GetAttributeValue<string>("torlanor_name");
            // For example, streetnr "12" and streetname "Main St " give "12 Main St". A null
            // streetnr yields a leading space, as in " Main St", and a null streetname a trailing one.
            target["msdyn_address1"] = String.Format("{0} {1}", geographicAddress.GetAttributeValue<string>("torlanor_streetnr"), geographicAddress.GetAttributeValue<string>("torlanor_streetname")?.Trim());
            // Writing null on the Target clears these columns on save, so no earlier second or
            // third line survives next to the new address.
            target["msdyn_address2"] = null;
            target["msdyn_address3"] = null;
            target["msdyn_city"] = geographicAddress.GetAttributeValue<string>("torlanor_city");
            target["msdyn_stateorprovince"] = geographicAddress.GetAttributeValue<string>("torlanor_stateorprovince");
            target["msdyn_postalcode"] = geographicAddress.GetAttributeValue<string>("torlanor_postcode");
            target["msdyn_country"] = geographicAddress.GetAttributeValue<string>("torlanor_country");
            // A null coordinate is written as null too, clearing any value the work order held
            // before.
            target["msdyn_latitude"] = geographicAddress.GetAttributeValue<double?>("torlanor_latitude");
            target["msdyn_longitude"] = geographicAddress.GetAttributeValue<double?>("torlanor_longitude");
        }

        void UpdateFromGeographicLocation(Entity target, Entity geographicLocation)
        {
            target["msdyn_addressname"] = geographicLocation.GetAttributeValue<string>("torlanor_name");
            // A location has no postal parts, so every address column is cleared and only the name
            // and center coordinates carry over.
            target["msdyn_address1"] = null;
            target["msdyn_address2"] = null;
            target["msdyn_address3"] = null;
            target["msdyn_city"] = null;
            target["msdyn_stateorprovince"] = null;
            target["msdyn_postalcode"] = null;
            target["msdyn_country"] = null;
            target["msdyn_latitude"] = geographicLocation.GetAttributeValue<double?>("torlanor_centerlatitude");
            target["msdyn_longitude"] = geographicLocation.GetAttributeValue<double?>("torlanor_centerlongitude");
        }
    }
}
