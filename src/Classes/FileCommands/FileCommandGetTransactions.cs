/*
 * Handles a message that asks for transactions. Accounts named in the message that also exist in
 * the stored data are passed to RemoveUmsatzabfragAndStartUmsatzabfrageNowCommand, and nothing
 * runs when there is no match. Any exception is logged and not passed on.
 */
using System;
using System.Linq;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Kontoticker.Classes.Commands;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandGetTransactions : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandGetTransactions(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
            GetTransactionsForAccounts();
        }

        public void GetTransactionsForAccounts()
        {
            try
            {
                if (MeinGeldNachricht == null || MeinGeldNachricht.Data == null)
                {
                    return;
                }

                var utils = new KontoTickerUtils();

                var konten = Data.KontoTickerData.Instance.GetKontenClone(false);
                var data = MeinGeldNachricht.Data.DataOfType<IKontoTickerKonto>().ToList();
                // Only accounts present on both sides are kept; GetSameAccounts decides which
                // fields make two accounts equal.
                var equalKonten = utils.GetSameAccounts(konten, data);
                if (equalKonten.Any())
                {
                    KontoTickerCommands.RemoveUmsatzabfragAndStartUmsatzabfrageNowCommand.Execute(equalKonten);
                }
            }
            catch (Exception e)
            {
                KontotickerLogging.Log(e);
            }
        }
    }
}
