// Stands in for Dataverse: an in-memory organization service holding records by logical name and
// id, answering only the queries and requests that the plug-ins send.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Dataverse
{
    public class OrganizationService : IOrganizationService
    {
        public static readonly string[] AddressInputs = { "Line1", "City", "StateOrProvince", "PostalCode", "Country" };

        private DateTime lastCreatedOn = DateTime.MinValue;

        public Dictionary<string, Dictionary<Guid, Entity>> Records { get; } = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>
        /// Option labels by entity, attribute and value, answered to RetrieveAttributeRequest.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<int, string>>> OptionSets { get; } = new Dictionary<string, Dictionary<string, Dictionary<int, string>>>();

        /// <summary>
        /// Known addresses for msdyn_GeocodeAddress, in the order of AddressInputs.
        /// </summary>
        public List<(string[] Address, double Latitude, double Longitude)> Geocodes { get; } = new List<(string[] Address, double Latitude, double Longitude)>();

        public Dictionary<Guid, Entity> Table(string entityName)
        {
            if (!Records.TryGetValue(entityName, out var table))
                Records[entityName] = table = new Dictionary<Guid, Entity>();
            return table;
        }

        /// <summary>
        /// Unlike Dataverse, which refuses a Create whose id already belongs to a record, this stub
        /// overwrites the stored record with that id.
        /// </summary>
        public Guid Create(Entity entity)
        {
            var record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            foreach (var attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
            record[entity.LogicalName + "id"] = record.Id;

            // Kept strictly increasing, so that "newest first" holds for records made in one tick.
            if (!record.Contains("createdon"))
            {
                var now = DateTime.UtcNow;
                lastCreatedOn = now > lastCreatedOn ? now : lastCreatedOn.AddTicks(1);
                record["createdon"] = lastCreatedOn;
            }

            Table(entity.LogicalName)[record.Id] = record;
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var record = Find(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
        }

        public void Delete(string entityName, Guid id)
        {
            if (!Table(entityName).Remove(id))
                throw Missing(entityName, id);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a QueryExpression is read here, and link entities, nested filters and an Or
            // filter operator are ignored, so every top-level condition is joined with And.
            // Dataverse also takes FetchExpression and QueryByAttribute, which fail this cast.
            var expression = (QueryExpression)query;
            var rows = Table(expression.EntityName).Values
                .Where(row => expression.Criteria.Conditions.All(condition => Matches(row, condition)));

            // Stable sorts applied from the last order to the first give the orders' precedence.
            foreach (var order in expression.Orders.Reverse())
            {
                Func<Entity, object> key = row => Comparable(row.GetAttributeValue<object>(order.AttributeName));
                rows = order.OrderType == OrderType.Ascending ? rows.OrderBy(key, Comparer<object>.Default) : rows.OrderByDescending(key, Comparer<object>.Default);
            }

            if (expression.TopCount != null)
                rows = rows.Take(expression.TopCount.Value);

            return new EntityCollection(rows.Select(row => Project(row, expression.ColumnSet)).ToList()) { EntityName = expression.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveAttributeRequest attributeRequest)
            {
                var options = new OptionMetadataCollection();
                foreach (var option in OptionSets[attributeRequest.EntityLogicalName][attributeRequest.LogicalName])
                    options.Add(new OptionMetadata(new Label { UserLocalizedLabel = new LocalizedLabel(option.Value, 1033) }, option.Key));

                var response = new RetrieveAttributeResponse();
                response.Results["AttributeMetadata"] = new PicklistAttributeMetadata { LogicalName = attributeRequest.LogicalName, OptionSet = new OptionSetMetadata(options) };
                return response;
            }

            if (request.RequestName == "msdyn_GeocodeAddress")
            {
                var address = AddressInputs.Select(name => request.Parameters[name]).ToArray();
                var response = new OrganizationResponse { ResponseName = request.RequestName };

                // An unknown address gets an answer with no coordinates.
                foreach (var known in Geocodes.Where(row => row.Address.SequenceEqual(address)).Take(1))
                {
                    response.Results["Latitude"] = known.Latitude;
                    response.Results["Longitude"] = known.Longitude;
                }
                return response;
            }

            throw new NotSupportedException("The stand-in does not answer " + request.RequestName);
        }

        /// <summary>
        /// Associate and Disassociate always throw here, unlike Dataverse, which links or unlinks
        /// the records.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        private Entity Find(string entityName, Guid id)
        {
            if (!Table(entityName).TryGetValue(id, out var record))
                throw Missing(entityName, id);
            return record;
        }

        /// <summary>
        /// A missing record gives an InvalidOperationException here, whereas Dataverse throws a
        /// FaultException carrying an OrganizationServiceFault.
        /// </summary>
        private static Exception Missing(string entityName, Guid id)
        {
            return new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");
        }

        private static Entity Project(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                    copy[attribute.Key] = attribute.Value;
            return copy;
        }

        private static bool Matches(Entity row, ConditionExpression condition)
        {
            var value = Comparable(row.GetAttributeValue<object>(condition.AttributeName));
            switch (condition.Operator)
            {
                // Only Equal, NotEqual and NotNull are handled; Dataverse accepts many more
                // condition operators.
                case ConditionOperator.Equal:
                    return value != null && value.Equals(Comparable(condition.Values[0]));
                case ConditionOperator.NotEqual:
                    return value != null && !value.Equals(Comparable(condition.Values[0]));
                case ConditionOperator.NotNull:
                    return value != null;
                default:
                    throw new NotSupportedException("The stand-in does not filter with " + condition.Operator);
            }
        }

        /// <summary>
        /// A reference compares by its id and an option by its value, as in Dataverse queries.
        /// </summary>
        private static object Comparable(object value)
        {
            return value is EntityReference reference ? reference.Id
                : value is OptionSetValue option ? option.Value
                : value;
        }
    }
}
