/*
 * Handles a message saying account data has changed. It gathers the accounts, contacts and first
 * password from the message data and passes all of them to
 * KontoTickerData.Instance.SynchronizeAccounts.
 */
using System.Linq;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Kontoticker.Classes.Data;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandAccountDataHasChanged : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandAccountDataHasChanged(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
            // A missing message or missing data means nothing is synchronized and no error is
            // reported.
            if (MeinGeldNachricht == null || MeinGeldNachricht.Data  == null)
            {
                return;
            }
            var konten = MeinGeldNachricht.Data.DataOfType<IKontoTickerKonto>().ToList();
            var kontakte = MeinGeldNachricht.Data.DataOfType<IKontoTickerKontakt>().ToList();
            // Only the first password entry is used; when there is none, the value passed on is
            // whatever FirstDataOfType returns for no match.
            IKontoTickerKennwort kennwort = MeinGeldNachricht.Data.FirstDataOfType<IKontoTickerKennwort>();

            KontoTickerData.Instance.SynchronizeAccounts(konten, kontakte, kennwort);
        }
    }
}
