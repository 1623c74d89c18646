/*
 * Applies a contact change message to the stored data in three steps: account links first, then
 * contact data, then one final cleanup of contacts. Accounts from the message are matched to
 * stored accounts by Ident and get the message's KontaktID. Each contact in the message is then
 * passed to UpdateKontaktData, and DeleteAndFixupKontakte runs once at the end, after both kinds
 * of update.
 */
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandContactChanged : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandContactChanged(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
            ChangeContact();
        }

        private void ChangeContact()
        {
            if (MeinGeldNachricht == null || MeinGeldNachricht.Data == null)
            {
                return;
            }

            var kontakteEvt = MeinGeldNachricht.Data.DataOfType<IKontoTickerKontakt>();
            var kontenEvt = MeinGeldNachricht.Data.DataOfType<IKontoTickerKonto>();

            // This clone is only checked for null below; the contacts that get updated come from
            // the message itself.
            var kontakte = Data.KontoTickerData.Instance.GetKontakteClone();
            var konten = Data.KontoTickerData.Instance.GetKontenClone();

            if (kontakte == null || kontakteEvt == null || kontenEvt==null || konten == null)
            {
                return;
            }
            foreach (var evtKonto in kontenEvt)
            {
                foreach (var konto in konten)
                {
                    if (evtKonto.Ident == konto.Ident)
                    {
                        konto.KontaktID = evtKonto.KontaktID;
                        Data.KontoTickerData.Instance.UpdateKontoAndKontaktId(konto);
                        // Stops at the first stored account with the same Ident, so each message
                        // account updates at most one stored account.
                        break;
                    }
                }
            }

            foreach (var k in kontakteEvt)
            {
                Data.KontoTickerData.Instance.UpdateKontaktData(k);
            }
            Data.KontoTickerData.Instance.DeleteAndFixupKontakte();
        }
    }
}
