using System.Collections.Generic;
using System.Linq;
using HotelBookingEngine;

namespace Core
{
    public static class Credentials
    {
        /// <summary>
        /// Sets the api key, secret and (when setCurrency) currency of the agent's mapping for
        /// supplierCode; false when the agent has no such mapping.
        /// </summary>
        public static bool getCredentials(List<AgentSupplierMapping> mappings, ref string userName, ref string password, ref string currency, string traceId, string supplierCode, bool setCurrency)
        {
            AgentSupplierMapping mapping = mappings == null ? null : mappings.FirstOrDefault(m => m.SupplierCode == supplierCode);
            if (mapping == null)
                return false;
            userName = mapping.UserName;
            password = mapping.Password;
            if (setCurrency)
                currency = mapping.Currency;
            return true;
        }
    }
}
