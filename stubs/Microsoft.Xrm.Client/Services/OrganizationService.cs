// Replacement for the unserved Microsoft.Xrm.Client library, written from its callers in src/:
// an IOrganizationService for a CrmConnection. Instead of a CRM server it talks to the in-memory
// organization that the connection's Url names.
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client.Services
{
    public class OrganizationService : IOrganizationService
    {
        private readonly InMemoryOrganization organization;

        public OrganizationService(CrmConnection connection)
        {
            organization = InMemoryOrganization.For(connection.Url);
        }

        public Guid Create(Entity entity) { return organization.Create(entity); }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return organization.Retrieve(new EntityReference(entityName, id), columnSet, null);
        }

        public void Update(Entity entity) { organization.Update(entity); }

        public void Delete(string entityName, Guid id) { organization.Delete(entityName, id); }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            RetrieveRequest retrieve = request as RetrieveRequest;
            // Any request other than RetrieveRequest throws NotSupportedException here. The SDK's
            // real OrganizationService sends every request to the server.
            if (retrieve == null) throw new NotSupportedException(request.RequestName + " is not supported by the in-memory organization.");
            RetrieveResponse response = new RetrieveResponse();
            response["Entity"] = organization.Retrieve(retrieve.Target, retrieve.ColumnSet, retrieve.RelatedEntitiesQuery);
            return response;
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            organization.Link(new EntityReference(entityName, entityId), relationship, relatedEntities, true);
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            organization.Link(new EntityReference(entityName, entityId), relationship, relatedEntities, false);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            return organization.RetrieveMultiple((QueryExpression)query, null);
        }
    }
}
