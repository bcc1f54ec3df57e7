/*
 * Contract shared by both cache implementations: map a sender to a customer, fetch that customer's
 * configuration, refresh a tenant and report the customer count.
 */
using System;
using SELSARIO.MailSignature;

namespace LocalSignatures.Interfaces
{
    public interface ISignatureCache
    {
        int GetCustomerListSize();

		void RefreshTenant(string strRedisConnection, String strTenant);

        LocalSignatures.Classes.LocalSignatureCustomers GetLocalSignatureCustomerObject(string strFrom );

        SignatureConfigurationListItem GetCustomerCacheWithDomain(LocalSignatures.Classes.LocalSignatureCustomers objCustomer);
   
    }
}
