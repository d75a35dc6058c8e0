// Replacement for the unserved Microsoft.Xrm.Client library, written from its callers in src/:
// the SDK's OrganizationServiceContext over an OrganizationService for a CrmConnection.
using System;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client
{
    public class CrmOrganizationServiceContext : OrganizationServiceContext
    {
        public CrmOrganizationServiceContext(CrmConnection connection) : base(new OrganizationService(connection)) { }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            RetrieveRequest request = new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet };
            return ((RetrieveResponse)Execute(request)).Entity;
        }
    }
}
