// Replacement for the unserved Microsoft.Xrm.Client library, written from its callers in src/:
// a connection parsed from a "Key=Value; Key=Value" string. Its Url names the in-memory
// organization that stands in for the CRM server.
using System;

namespace Microsoft.Xrm.Client
{
    public enum ServiceConfigurationInstanceMode { PerInstance }

    public class CrmConnection
    {
        public string Url { get; private set; }
        public ServiceConfigurationInstanceMode ServiceConfigurationInstanceMode { get; set; }

        public static CrmConnection Parse(string connectionString)
        {
            foreach (string pair in connectionString.Split(';'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim().Equals("Url", StringComparison.OrdinalIgnoreCase))
                {
                    return new CrmConnection { Url = parts[1].Trim() };
                }
            }
            throw new ArgumentException("The connection string names no Url.");
        }
    }
}
