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
                IContact mgContact = adapterInterface.GetContactByBlob(mgContactBlob);
                IContact ktContact = adapterInterface.GetContactByBlob(ktContactBlob);
                var result = (CheckContactResult) adapterInterface.CompareContacts(mgContact, ktContact);
                mgContact.Dispose();
                ktContact.Dispose();
                return result;
            }
            catch (Exception)
            {
            }
            return CheckContactResult.Failed;
        }
    }
}
