/*
 * Keeps a geographic location's summary fields in step with its geographic points. Creating,
 * updating or deleting a point recomputes each location it belonged to, taken from the Target or
 * the registered images. UpdateGeographicLocationDetails reads all usable points of one location
 * in point-number order. From them it builds the encoded point list, the north-west and south-east
 * corners and a centre, and writes these in a single update.
 */
using TORLANOR.ZENVETO.Plugins.GeoSpatial.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    /// <summary>
    /// This class updates torlanor_geographiclocation when add or update geographic points and handles deletion if geographic point is deleted
    /// </summary>
    public class UpdateLocationDetails : IPlugin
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
                // Not rethrown, so the plugin returns normally and a failed recompute shows only
                // in the trace log.
                crm.Tracing.Trace("ERROR: {0} ({1}){2}", ex.Message, ex.GetType().ToString(), (ex.InnerException != null ? ". Inner Exception: " + ex.InnerException.Message + " (" + ex.InnerException.GetType().ToString() + ")" : ""));
            }
        }

        private void ExecuteInternal(CrmService crm)
        {
            // Messages other than Create, Update or Delete fall through the switch and do nothing.
            if (!crm.Context.PrimaryEntityName.Equals("torlanor_geographicpoint"))
                return;

            switch (crm.Context.MessageName)
            {
                case "Create":
                    OnCreate(crm);
                    break;
                case "Update":
                    OnUpdate(crm);
                    break;
                case "Delete":
                    OnDelete(crm);
                    break;
            }
        }

        /// <summary>
        /// Clamps value into the lower to upper range: CheckRange(95, -90, 90) gives 90,
        /// CheckRange(-200, -180, 180) gives -180, and in-range values come back unchanged; NaN
        /// fails both tests and is returned as is.
        /// </summary>
        private double CheckRange(double value, double lower, double upper)
        {
            if (value > upper)
            {
                return upper;
            }
            else if (value < lower)
            {
                return lower;
            }
            else
            {
                return value;
            }
        }

        private void UpdateGeographicLocationDetails(CrmService crm, EntityReference geographicLocation)
        {
            // A point with no location has nothing to summarise, so no query or update is made.
            if (geographicLocation == null)
                return;

            var query = new QueryExpression("torlanor_geographicpoint");
            query.ColumnSet = new ColumnSet("torlanor_x", "torlanor_y");
            // Points lacking x, y or a point number are left out, so they affect neither the
            // encoded list, the bounds nor the centre.
            query.Criteria = new FilterExpression(LogicalOperator.And)
            {
                Conditions =
                {
                    new ConditionExpression("torlanor_geographiclocationid", ConditionOperator.Equal, geographicLocation.Id),
                    new ConditionExpression("torlanor_x", ConditionOperator.NotNull),
                    new ConditionExpression("torlanor_y", ConditionOperator.NotNull),
                    new ConditionExpression("torlanor_pointnumber", ConditionOperator.NotNull)
                }
            };
            // Ascending point number fixes the order in which points reach PointCompression.Encode
            // and Centroid.CalcCentroid.
            query.Orders.Add(new OrderExpression("torlanor_pointnumber", OrderType.Ascending));

            var points = crm.Service.RetrieveMultiple(query);

            var pointsList = points.Entities.Select(etn => new Location(etn.GetAttributeValue<double>("torlanor_x"), etn.GetAttributeValue<double>("torlanor_y"))).ToList();

            double? nWLatitude = null;
            double? nWLongitude = null;
            double? sELatitude = null;
            double? sELongitude = null;

            // North-west takes the largest latitude and smallest longitude, south-east the
            // reverse: latitudes 10 and 30 with longitudes 20 and 5 give NW (30, 5) and SE (10,
            // 20); with no points all four stay null.
            if (pointsList.Count > 0)
            {
                nWLatitude = pointsList.Max(pt => pt.Latitude);
                nWLongitude = pointsList.Min(pt => pt.Longitude);
                sELatitude = pointsList.Min(pt => pt.Latitude);
                sELongitude = pointsList.Max(pt => pt.Longitude);
            }

            double? centerLatitude = null;
            double? centerLongitude = null;

            // Zero points leave the centre null and one point is its own centre. Two points use
            // the plain midpoint, so latitudes 10 and 30 give 20. Three or more use
            // Centroid.CalcCentroid, and a NaN in either coordinate leaves both centre fields
            // null.
            switch (pointsList.Count)
            {
                case 0:
                    break;
                case 1:
                    centerLatitude = pointsList[0].Latitude;
                    centerLongitude = pointsList[0].Longitude;
                    break;
                case 2:
                    centerLatitude = CheckRange((pointsList[0].Latitude + pointsList[1].Latitude) / 2, -90, 90);
                    centerLongitude = CheckRange((pointsList[0].Longitude + pointsList[1].Longitude) / 2, -180, 180);
                    break;
                default:
                    var centroid = Centroid.CalcCentroid(pointsList.ToArray());
                    if (!Double.IsNaN(centroid.Latitude) && !Double.IsNaN(centroid.Longitude))
                    {
                        centerLatitude = CheckRange(centroid.Latitude, -90, 90);
                        centerLongitude = CheckRange(centroid.Longitude, -180, 180);
                    }
                    break;
            }

            // All eight fields are written each time, so nulls computed above overwrite earlier
            // values, and a location with no usable points loses its bounds and centre.
            var entity = new Entity("torlanor_geographiclocation")
            {
                Id = geographicLocation.Id,
                ["torlanor_encodedpoints"] = PointCompression.Encode(pointsList),
                ["torlanor_nwlatitude"] = nWLatitude,
                ["torlanor_nwlongitude"] = nWLongitude,
                ["torlanor_selatitude"] = sELatitude,
                ["torlanor_selongitude"] = sELongitude,
                ["torlanor_centerlatitude"] = centerLatitude,
                ["torlanor_centerlongitude"] = centerLongitude
            };

            crm.Service.Update(entity);
        }

        private void OnCreate(CrmService crm)
        {
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity)
            {
                var target = (Entity)crm.Context.InputParameters["Target"];
                var geographicLocation = target.GetAttributeValue<EntityReference>("torlanor_geographiclocationid");
                // On create the location comes only from the Target; a null reference is ignored
                // by the recompute.
                UpdateGeographicLocationDetails(crm, geographicLocation);
            }
        }

        private void OnUpdate(CrmService crm)
        {
            // Both images must be registered; without either, an update triggers no recompute.
            if (crm.Context.InputParameters.Contains("Target") && crm.Context.InputParameters["Target"] is Entity && crm.Context.PreEntityImages.Contains("PreImage") && crm.Context.PostEntityImages.Contains("PostImage"))
            {
                var preImage = crm.Context.PreEntityImages["PreImage"];
                var postImage = crm.Context.PostEntityImages["PostImage"];
                var oldLocation = preImage.GetAttributeValue<EntityReference>("torlanor_geographiclocationid");
                var newLocation = postImage.GetAttributeValue<EntityReference>("torlanor_geographiclocationid");

                // Equal ids, including both null, mean the point kept its location, which is
                // recomputed once; otherwise the old and new locations are each recomputed.
                if (oldLocation?.Id == newLocation?.Id)
                {
                    if (oldLocation != null)
                        UpdateGeographicLocationDetails(crm, oldLocation);
                }
                else
                {
                    if (oldLocation != null)
                        UpdateGeographicLocationDetails(crm, oldLocation);
                    if (newLocation != null)
                        UpdateGeographicLocationDetails(crm, newLocation);
                }
            }
        }

        private void OnDelete(CrmService crm)
        {
            // The location is taken from the pre-image; without that image a delete triggers no
            // recompute.
            if (crm.Context.PreEntityImages.Contains("PreImage"))
            {
                var preImage = crm.Context.PreEntityImages["PreImage"];
                var oldLocation = preImage.GetAttributeValue<EntityReference>("torlanor_geographiclocationid");
                if (oldLocation != null)
                    UpdateGeographicLocationDetails(crm, oldLocation);
            }
        }
    }
}
