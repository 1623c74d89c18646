/*
 * Removes accounts that a received message reports as deactivated. It removes them from the shared
 * KontoTickerData instance, then removes any contacts from that message that no remaining account
 * refers to. Any exception is logged and swallowed, so a failure partway through leaves the
 * removals done up to that point in place.
 */
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandAccountDeactivated : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandAccountDeactivated (IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
            DeleteAccountFromKontoticker();
        }

        public void DeleteAccountFromKontoticker()
        {
            try
            {
                if (MeinGeldNachricht == null || MeinGeldNachricht.Data == null)
                    return;

                KontoTickerUtils tickerUtils = new KontoTickerUtils();
                // The accounts known here are matched against the received ones by Ident (see
                // KontoTickerUtils.CompareAccounts). The objects passed on for deletion are taken
                // from the received list, not from this clone.
                var ktKonten = KontoTickerData.Instance.GetKontenClone(false);
                var receivedkonten = MeinGeldNachricht.Data.DataOfType<IKontoTickerKonto>().ToList();
                var kontenToDelete = tickerUtils.GetSameAccounts(ktKonten, receivedkonten);
                // Each matched account has its messages cleared before it is removed.
                tickerUtils.DeleteAccountsThatAreNotActive(kontenToDelete, KontoTickerData.Instance);

                var kontakte = MeinGeldNachricht.Data.DataOfType<IKontoTickerKontakt>();
                if (kontakte == null)
                    return;

                // The clone is taken again after the deletion, so accounts removed above no longer
                // count as using a contact.
                IList<IKontoTickerKonto> remainingAccounts = KontoTickerData.Instance.GetKontenClone(false);
                List<IKontoTickerKontakt> kontakteToDelete = new List<IKontoTickerKontakt>();
                foreach (IKontoTickerKontakt kontoTickerKontakt in kontakte)
                {
                // A contact is removed only if no remaining account has its KontaktID. Example:
                // the message holds contacts A and B, and one remaining account points to B, so
                // only A is removed.
                if (remainingAccounts.All(tickerkonto => tickerkonto.KontaktID != kontoTickerKontakt.KontaktId))
                    {
                        kontakteToDelete.Add(kontoTickerKontakt);
                    }
                }
                foreach (IKontoTickerKontakt tickerKontakt in kontakteToDelete)
                {
                    KontoTickerData.Instance.RemoveKontakt(tickerKontakt);
                }
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
            }
         }
    }
}
