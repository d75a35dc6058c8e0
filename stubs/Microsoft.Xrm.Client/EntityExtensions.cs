// Replacement for the unserved Microsoft.Xrm.Client library, written from its callers in src/:
// a public SetAttributeValue, since the SDK's own is protected.
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Client
{
    public static class EntityExtensions
    {
        public static void SetAttributeValue<T>(this Entity entity, string attributeLogicalName, T value)
        {
            entity[attributeLogicalName] = value;
        }
    }
}
