/*
 * Compares two contacts, given as blobs, through the LetsTrade adapter and disposes both contact
 * objects once the comparison returns.
 */
using System;
using LT5Banking.Interface;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.LetsTrade.Contracts;

namespace Rendazo.Kontoticker.Classes
{
    public class ContactHelper
    {
        public static CheckContactResult CompareContacts(string mgContactBlob, string ktContactBlob)
        {
            try
            {
                IMGGlobalAdapterInterface adapterInterface = LetsTradeApp.Instance.GetAdapter();
                using (IContact mgContact = adapterInterface.GetContactByBlob(mgContactBlob))
                using (IContact ktContact = adapterInterface.GetContactByBlob(ktContactBlob))
                {
                    // The adapter's result is cast directly, so its values have to line up with
                    // CheckContactResult.
                    return (CheckContactResult) adapterInterface.CompareContacts(mgContact, ktContact);
                }
            }
            catch (Exception)
            {
            }
            // Any exception, whether from getting the adapter, building a contact or comparing, is
            // swallowed and reported as Failed.
            return CheckContactResult.Failed;
        }
    }
}
