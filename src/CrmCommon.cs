/*
 * These are the organization calls that the membership and role providers share, each as one
 * static method. Every method builds a new OrganizationService from the given CrmConnection, sends
 * one request and keeps no state between calls. Callers pass in ready-made Entity objects or
 * FilterExpressions. They get back raw EntityCollections or Guids, or have links added or removed
 * over a named many-to-many relationship.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Applications.Framework.Web.Providers
{
    // The calls to the CRM organization that both providers share.
    public static class CrmCommon
    {
        // A page size of zero asks for every record; TotalRecordCount counts them all either way.
        public static EntityCollection RetrieveByFilter(string EntityName, FilterExpression Filter, CrmConnection Connection, bool AllColumns, int PageIndex = 0, int PageSize = 0)
        {
            QueryExpression query = new QueryExpression(EntityName);
            // With AllColumns true every attribute comes back; with false the records carry only
            // their ids.
            query.ColumnSet = new ColumnSet(AllColumns);
            query.Criteria = Filter;
            // The total is asked for even when paging, so the caller gets the full match count
            // along with one page.
            query.PageInfo.ReturnTotalRecordCount = true;
            if (PageSize > 0)
            {
                // PageIndex counts from zero but CRM page numbers count from one. For example,
                // PageIndex 1 with PageSize 2 asks for page 2, which holds records three and four.
                query.PageInfo.PageNumber = PageIndex + 1;
                query.PageInfo.Count = PageSize;
            }
            return new OrganizationService(Connection).RetrieveMultiple(query);
        }

        // The records of RelatedEntityName linked to Entity over the named many-to-many relationship.
        public static EntityCollection RetrieveRelated(Entity Entity, string RelationshipName, string RelatedEntityName, CrmConnection Connection)
        {
            Relationship relationship = new Relationship(RelationshipName);
            RetrieveRequest request = new RetrieveRequest();
            request.Target = Entity.ToEntityReference();
            // The target record itself is fetched with no columns; only the related records carry
            // every attribute.
            request.ColumnSet = new ColumnSet(false);
            request.RelatedEntitiesQuery = new RelationshipQueryCollection();
            request.RelatedEntitiesQuery.Add(relationship, new QueryExpression(RelatedEntityName) { ColumnSet = new ColumnSet(true) });

            RetrieveResponse response = (RetrieveResponse)new OrganizationService(Connection).Execute(request);
            // The related records are keyed by the same Relationship object that was added to the
            // query.
            return response.Entity.RelatedEntities[relationship];
        }

        public static Guid CreateEntity(Entity Entity, CrmConnection Connection)
        {
            return new OrganizationService(Connection).Create(Entity);
        }

        public static void UpdateEntity(Entity Entity, CrmConnection Connection)
        {
            new OrganizationService(Connection).Update(Entity);
        }

        public static void DeleteEntity(Entity Entity, CrmConnection Connection)
        {
            // Only the logical name and id of the passed entity are used.
            new OrganizationService(Connection).Delete(Entity.LogicalName, Entity.Id);
        }

        // Links Entity with every record of Related; an empty collection does nothing.
        public static void AddRelated(Entity Entity, EntityCollection Related, string RelationshipName, CrmConnection Connection)
        {
            if (Related.Entities.Count == 0) return;
            new OrganizationService(Connection).Associate(Entity.LogicalName, Entity.Id, new Relationship(RelationshipName), ToReferences(Related));
        }

        // Unlinks Entity from every record of Related; an empty collection does nothing.
        public static void RemoveRelated(Entity Entity, EntityCollection Related, string RelationshipName, CrmConnection Connection)
        {
            if (Related.Entities.Count == 0) return;
            new OrganizationService(Connection).Disassociate(Entity.LogicalName, Entity.Id, new Relationship(RelationshipName), ToReferences(Related));
        }

        private static EntityReferenceCollection ToReferences(EntityCollection Entities)
        {
            // Each record becomes a reference made of its logical name and id; other attributes
            // are dropped.
            return new EntityReferenceCollection(Entities.Entities.Select(x => x.ToEntityReference()).ToList());
        }
    }
}
