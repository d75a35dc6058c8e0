// Stand-in for a Dynamics CRM organization; the server is not rebuilt. A plain in-memory store of
// records and many-to-many links, one per connection Url, that starts empty and is kept for the
// life of the process, as a server keeps its data between requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client.Services
{
    internal class InMemoryOrganization
    {
        private static readonly Dictionary<string, InMemoryOrganization> Organizations = new Dictionary<string, InMemoryOrganization>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<Guid, Entity> records = new Dictionary<Guid, Entity>();
        // A link is its relationship's schema name and the ids of its two records, the smaller first.
        private readonly HashSet<Tuple<string, Guid, Guid>> links = new HashSet<Tuple<string, Guid, Guid>>();

        public static InMemoryOrganization For(string url)
        {
            lock (Organizations)
            {
                InMemoryOrganization organization;
                if (!Organizations.TryGetValue(url, out organization)) Organizations[url] = organization = new InMemoryOrganization();
                return organization;
            }
        }

        public Guid Create(Entity entity)
        {
            lock (records)
            {
                Entity record = Copy(entity, null);
                record.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
                record["createdon"] = DateTime.UtcNow;
                records.Add(record.Id, record);
                return record.Id;
            }
        }

        public Entity Retrieve(EntityReference target, ColumnSet columns, RelationshipQueryCollection relatedQueries)
        {
            lock (records)
            {
                Entity found = Copy(Find(target), columns);
                foreach (KeyValuePair<Relationship, QueryBase> related in relatedQueries ?? new RelationshipQueryCollection())
                {
                    HashSet<Guid> linked = new HashSet<Guid>(links.Where(l => l.Item1 == related.Key.SchemaName && (l.Item2 == target.Id || l.Item3 == target.Id))
                        .Select(l => l.Item2 == target.Id ? l.Item3 : l.Item2));
                    found.RelatedEntities[related.Key] = RetrieveMultiple((QueryExpression)related.Value, linked);
                }
                return found;
            }
        }

        public void Update(Entity entity)
        {
            lock (records)
            {
                Entity record = Find(entity.ToEntityReference());
                foreach (KeyValuePair<string, object> attribute in entity.Attributes) record[attribute.Key] = attribute.Value;
            }
        }

        public void Delete(string entityName, Guid id)
        {
            lock (records)
            {
                Find(new EntityReference(entityName, id));
                records.Remove(id);
                links.RemoveWhere(l => l.Item2 == id || l.Item3 == id);
            }
        }

        public void Link(EntityReference entity, Relationship relationship, EntityReferenceCollection relatedEntities, bool associate)
        {
            lock (records)
            {
                Find(entity);
                foreach (EntityReference related in relatedEntities)
                {
                    Find(related);
                    Tuple<string, Guid, Guid> link = entity.Id.CompareTo(related.Id) < 0
                        ? Tuple.Create(relationship.SchemaName, entity.Id, related.Id)
                        : Tuple.Create(relationship.SchemaName, related.Id, entity.Id);
                    if (associate) links.Add(link);
                    else links.Remove(link);
                }
            }
        }

        // Only what the callers ask for: And-ed Equal, In and Like conditions, strings compared ignoring case as
        // CRM does, and a page of PageInfo.Count records when it is set.
        public EntityCollection RetrieveMultiple(QueryExpression query, HashSet<Guid> among)
        {
            FilterExpression criteria = query.Criteria;
            // Here an Or filter, a nested filter, or any operator other than Equal, In and Like
            // throws NotSupportedException. A CRM organization would run such a query.
            if (criteria.FilterOperator != LogicalOperator.And || criteria.Filters.Count > 0
                || criteria.Conditions.Any(c => c.Operator != ConditionOperator.Equal && c.Operator != ConditionOperator.In && c.Operator != ConditionOperator.Like))
            {
                throw new NotSupportedException("The in-memory organization takes only And-ed Equal, In and Like conditions.");
            }
            lock (records)
            {
                List<Entity> matched = records.Values
                    .Where(r => r.LogicalName == query.EntityName && (among == null || among.Contains(r.Id)))
                    .Where(r => criteria.Conditions.All(c => c.Values.Any(v => Same(r.Contains(c.AttributeName) ? r[c.AttributeName] : null, v, c.Operator))))
                    .ToList();
                PagingInfo page = query.PageInfo;
                IEnumerable<Entity> returned = page.Count <= 0 ? matched
                    : matched.Skip((int)Math.Min(int.MaxValue, (page.PageNumber - 1L) * page.Count)).Take(page.Count);
                EntityCollection found = new EntityCollection(returned.Select(r => Copy(r, query.ColumnSet)).ToList());
                found.EntityName = query.EntityName;
                found.TotalRecordCount = page.ReturnTotalRecordCount ? matched.Count : -1;
                return found;
            }
        }

        // Like takes SQL's wildcards: % for any run of characters, _ for one.
        private static bool Same(object stored, object wanted, ConditionOperator how)
        {
            if (how == ConditionOperator.Like)
            {
                string pattern = "^" + Regex.Escape((string)wanted).Replace("%", ".*").Replace("_", ".") + "$";
                return stored is string && Regex.IsMatch((string)stored, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            if (stored is string && wanted is string) return string.Equals((string)stored, (string)wanted, StringComparison.OrdinalIgnoreCase);
            return Equals(stored, wanted);
        }

        private Entity Find(EntityReference reference)
        {
            Entity record;
            if (records.TryGetValue(reference.Id, out record) && record.LogicalName == reference.LogicalName) return record;
            string message = string.Format("{0} With Id = {1} Does Not Exist", reference.LogicalName, reference.Id);
            throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
        }

        private static Entity Copy(Entity entity, ColumnSet columns)
        {
            Entity copy = new Entity(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key)) copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }
    }
}
