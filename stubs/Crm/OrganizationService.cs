// Part of the CRM stand-in (see Organization.cs): the organization service, over the records the
// organization keeps in memory. Each operation runs the steps registered on its message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Crm
{
    internal class OrganizationService : IOrganizationService
    {
        private readonly Organization _organization;
        private readonly Guid _userId;
        private readonly Guid _initiatingUserId;

        public OrganizationService(Organization organization, Guid userId, Guid initiatingUserId)
        {
            _organization = organization;
            _userId = userId;
            _initiatingUserId = initiatingUserId;
        }

        public Guid Create(Entity entity)
        {
            var target = Insert(entity);
            RunSteps("Create", entity.LogicalName, target.Id, new ParameterCollection { { "Target", target } });
            return target.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Row(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var row = Row(entity.LogicalName, entity.Id);
            Merge(row, entity);
            // A modifiedon given by the caller is kept here, whereas CRM sets modifiedon itself on
            // every update.
            if (!entity.Contains("modifiedon"))
                row["modifiedon"] = DateTime.UtcNow;
            RunSteps("Update", entity.LogicalName, entity.Id, new ParameterCollection { { "Target", entity } });
        }

        public void Delete(string entityName, Guid id)
        {
            Row(entityName, id);
            _organization.Tables[entityName].Remove(id);
            RunSteps("Delete", entityName, id, new ParameterCollection { { "Target", new EntityReference(entityName, id) } });
        }

        /// <summary>
        /// Each link is a row of the intersect entity named by the relationship's schema name,
        /// holding the &lt;entity&gt;id of both sides.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            foreach (var related in relatedEntities)
            {
                var link = new Entity(relationship.SchemaName);
                link[entityName + "id"] = entityId;
                link[related.LogicalName + "id"] = related.Id;
                Insert(link);
            }
            RunSteps("Associate", entityName, entityId, Links(entityName, entityId, relationship, relatedEntities));
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            foreach (var related in relatedEntities)
            {
                var links = Rows(relationship.SchemaName).Where(row => Same(Value(row, entityName + "id"), entityId) && Same(Value(row, related.LogicalName + "id"), related.Id));
                foreach (var link in links.ToList())
                    _organization.Tables[relationship.SchemaName].Remove(link.Id);
            }
            RunSteps("Disassociate", entityName, entityId, Links(entityName, entityId, relationship, relatedEntities));
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression and QueryByAttribute are read; a FetchExpression, which CRM
            // accepts, throws NotSupportedException here.
            var expression = query as QueryExpression ?? ToExpression(query as QueryByAttribute ?? throw new NotSupportedException(query.GetType().Name));
            var rows = Rows(expression.EntityName)
                .Where(row => Matches(row, expression.Criteria))
                .SelectMany(row => Enumerable.Repeat(row, Joins(row, expression.LinkEntities)));
            if (expression.Distinct)
                rows = rows.Distinct();
            foreach (var order in expression.Orders)
            {
                Func<Entity, object> key = row => Value(row, order.AttributeName);
                var comparer = Comparer<object>.Create(Compare);
                rows = rows is IOrderedEnumerable<Entity> sorted
                    ? (order.OrderType == OrderType.Ascending ? sorted.ThenBy(key, comparer) : sorted.ThenByDescending(key, comparer))
                    : (order.OrderType == OrderType.Ascending ? rows.OrderBy(key, comparer) : rows.OrderByDescending(key, comparer));
            }

            var all = rows.ToList();
            var result = new EntityCollection { EntityName = expression.EntityName };
            var page = expression.PageInfo;
            // Paging goes by page number alone; the paging cookie and total record count that CRM
            // uses are neither read nor set.
            if (page != null && page.Count > 0)
            {
                var skip = (Math.Max(page.PageNumber, 1) - 1) * page.Count;
                result.MoreRecords = all.Count > skip + page.Count;
                all = all.Skip(skip).Take(page.Count).ToList();
            }
            result.Entities.AddRange(all.Select(row => Project(row, expression.ColumnSet)));
            return result;
        }

        /// <summary>
        /// RetrieveEntity and FetchXmlToQueryExpression are answered here; any other request runs
        /// the steps registered on its name with its parameters as input, as a custom action does.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request.RequestName)
            {
                case "RetrieveEntity":
                    var name = (string)request["LogicalName"];
                    if (!_organization.Metadata.TryGetValue(name, out var metadata))
                        throw new InvalidOperationException($"Could not find an entity with name {name}.");
                    // The metadata holds only the four properties RegisterEntity sets, whatever
                    // EntityFilters asks for; CRM also fills the attributes and the rest.
                    return new Microsoft.Xrm.Sdk.Messages.RetrieveEntityResponse { Results = { ["EntityMetadata"] = metadata } };
                case "FetchXmlToQueryExpression":
                    return new Microsoft.Crm.Sdk.Messages.FetchXmlToQueryExpressionResponse { Results = { ["Query"] = FetchXml.ToQueryExpression((string)request["FetchXml"]) } };
                default:
                    // Any other request, even a Create or Update request that CRM would carry out,
                    // is handled as a custom action here and throws NotSupportedException when no
                    // step has its name.
                    if (RunSteps(request.RequestName, null, Guid.Empty, request.Parameters) == 0)
                        throw new NotSupportedException($"The request {request.RequestName} is not known.");
                    return new OrganizationResponse { ResponseName = request.RequestName };
            }
        }

        private int RunSteps(string message, string entityName, Guid entityId, ParameterCollection input)
        {
            return _organization.RunSteps(message, entityName, entityId, input, _userId, _initiatingUserId);
        }

        private static ParameterCollection Links(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            return new ParameterCollection
            {
                { "Target", new EntityReference(entityName, entityId) },
                { "Relationship", relationship },
                { "RelatedEntities", relatedEntities },
            };
        }

        /// <summary>
        /// Stores a copy; the id comes from Entity.Id or the &lt;entity&gt;id attribute, else is new.
        /// Returns the target with its id, as a Create step sees it.
        /// </summary>
        private Entity Insert(Entity entity)
        {
            var idAttribute = entity.LogicalName + "id";
            var id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid?>(idAttribute) ?? Guid.NewGuid();
            var target = new Entity(entity.LogicalName, id);
            target.Attributes.AddRange(entity.Attributes);
            target[idAttribute] = id;

            var row = new Entity(entity.LogicalName, id);
            Merge(row, target);
            var now = DateTime.UtcNow;
            // A createdon or modifiedon given by the caller is stored as given, whereas CRM sets
            // both itself.
            if (!row.Contains("createdon"))
                row["createdon"] = now;
            if (!row.Contains("modifiedon"))
                row["modifiedon"] = now;
            if (!_organization.Tables.TryGetValue(entity.LogicalName, out var table))
                _organization.Tables[entity.LogicalName] = table = new Dictionary<Guid, Entity>();
            table[id] = row;
            return target;
        }

        /// <summary>
        /// A null value clears the attribute, as CRM keeps no nulls.
        /// </summary>
        private static void Merge(Entity row, Entity changes)
        {
            foreach (var attribute in changes.Attributes)
            {
                if (attribute.Value == null)
                    row.Attributes.Remove(attribute.Key);
                else
                    row[attribute.Key] = attribute.Value;
            }
        }

        private Entity Row(string entityName, Guid id)
        {
            if (_organization.Tables.TryGetValue(entityName, out var table) && table.TryGetValue(id, out var row))
                return row;
            // A missing record throws InvalidOperationException here; CRM's service throws a
            // FaultException<OrganizationServiceFault>.
            throw new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");
        }

        private IEnumerable<Entity> Rows(string entityName)
        {
            return _organization.Tables.TryGetValue(entityName, out var table) ? table.Values : Enumerable.Empty<Entity>();
        }

        private static Entity Project(Entity row, ColumnSet columns)
        {
            var copy = new Entity(row.LogicalName, row.Id);
            foreach (var attribute in row.Attributes)
                if (columns.AllColumns || columns.Columns.Contains(attribute.Key) || attribute.Key == row.LogicalName + "id")
                    copy[attribute.Key] = attribute.Value;
            return copy;
        }

        private static QueryExpression ToExpression(QueryByAttribute query)
        {
            var expression = new QueryExpression(query.EntityName) { ColumnSet = query.ColumnSet ?? new ColumnSet(), PageInfo = query.PageInfo };
            for (int i = 0; i < query.Attributes.Count; i++)
                expression.Criteria.AddCondition(query.Attributes[i], ConditionOperator.Equal, query.Values[i]);
            expression.Orders.AddRange(query.Orders);
            return expression;
        }

        /// <summary>
        /// How many rows of the inner links (and their nested links) join this row.
        /// </summary>
        private int Joins(Entity row, IEnumerable<LinkEntity> links)
        {
            var count = 1;
            foreach (var link in links)
            {
                var joined = Rows(link.LinkToEntityName)
                    .Where(other => Same(Value(row, link.LinkFromAttributeName), Value(other, link.LinkToAttributeName)) && Matches(other, link.LinkCriteria))
                    .Sum(other => Joins(other, link.LinkEntities));
                count *= link.JoinOperator == JoinOperator.LeftOuter ? Math.Max(1, joined) : joined;
            }
            return count;
        }

        private static bool Matches(Entity row, FilterExpression filter)
        {
            if (filter == null)
                return true;
            var results = filter.Conditions.Select(condition => Matches(row, condition)).Concat(filter.Filters.Select(inner => Matches(row, inner)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(match => match) : !results.Any() || results.Any(match => match);
        }

        private static bool Matches(Entity row, ConditionExpression condition)
        {
            var value = Value(row, condition.AttributeName);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && Same(value, condition.Values[0]);
                case ConditionOperator.NotEqual:
                    return value != null && !Same(value, condition.Values[0]);
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.LastXDays:
                    var now = DateTime.UtcNow;
                    return value is DateTime date && date >= now.Date.AddDays(-Convert.ToInt32(condition.Values[0])) && date <= now;
                default:
                    // Only these five operators are known here; the many others CRM supports throw
                    // NotSupportedException.
                    throw new NotSupportedException($"The condition operator {condition.Operator} is not supported.");
            }
        }

        private static object Value(Entity row, string attribute)
        {
            row.Attributes.TryGetValue(attribute, out var value);
            return value;
        }

        private static bool Same(object a, object b)
        {
            return Compare(a, b) == 0;
        }

        /// <summary>
        /// Compares as CRM does: a Guid, an EntityReference and a string holding the same guid are
        /// equal whatever the case, and text compares without case.
        /// </summary>
        private static int Compare(object a, object b)
        {
            a = Normalize(a);
            b = Normalize(b);
            if (a == null || b == null)
                return a == null ? (b == null ? 0 : -1) : 1;
            if (a.GetType() == b.GetType() && !(a is string) && a is IComparable comparable)
                return comparable.CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private static object Normalize(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return reference.Id;
                case string text when Guid.TryParse(text, out var guid):
                    return guid;
                case OptionSetValue option:
                    return option.Value;
                default:
                    return value;
            }
        }
    }

    /// <summary>
    /// FetchXML to QueryExpression: entity, attributes, filters (and/or) with eq, ne, null and
    /// not-null conditions, and link-entities with their own filters and links.
    /// </summary>
    internal static class FetchXml
    {
        public static QueryExpression ToQueryExpression(string fetchXml)
        {
            var fetch = XElement.Parse(fetchXml);
            var entity = fetch.Element("entity");
            // Only the entity, its attributes, filters and link-entities are read; order, count,
            // page and top, which CRM carries into the query, are dropped.
            var query = new QueryExpression((string)entity.Attribute("name"))
            {
                Distinct = (string)fetch.Attribute("distinct") == "true",
                ColumnSet = entity.Element("all-attributes") != null ? new ColumnSet(true) : new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray()),
                Criteria = Filter(entity),
            };
            query.LinkEntities.AddRange(entity.Elements("link-entity").Select(link => Link(query.EntityName, link)));
            return query;
        }

        /// <summary>
        /// In FetchXML "from" names the linked entity's attribute and "to" the parent's.
        /// </summary>
        private static LinkEntity Link(string parentName, XElement element)
        {
            var link = new LinkEntity(parentName, (string)element.Attribute("name"), (string)element.Attribute("to"), (string)element.Attribute("from"),
                (string)element.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner)
            {
                EntityAlias = (string)element.Attribute("alias"),
                LinkCriteria = Filter(element),
            };
            link.LinkEntities.AddRange(element.Elements("link-entity").Select(inner => Link(link.LinkToEntityName, inner)));
            return link;
        }

        /// <summary>
        /// The conditions and filters under an element, joined by its type (and when not given).
        /// </summary>
        private static FilterExpression Filter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in element.Elements("condition"))
                filter.AddCondition(Condition(condition));
            foreach (var inner in element.Elements("filter"))
                filter.AddFilter(Filter(inner));
            return filter;
        }

        private static ConditionExpression Condition(XElement element)
        {
            var attribute = (string)element.Attribute("attribute");
            switch ((string)element.Attribute("operator"))
            {
                case "eq":
                    return new ConditionExpression(attribute, ConditionOperator.Equal, (string)element.Attribute("value"));
                case "ne":
                case "neq":
                    return new ConditionExpression(attribute, ConditionOperator.NotEqual, (string)element.Attribute("value"));
                case "null":
                    return new ConditionExpression(attribute, ConditionOperator.Null);
                case "not-null":
                    return new ConditionExpression(attribute, ConditionOperator.NotNull);
                default:
                    throw new NotSupportedException($"The FetchXML operator {(string)element.Attribute("operator")} is not supported.");
            }
        }
    }
}
