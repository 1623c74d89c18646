/*
 * Command object that keeps the received message, but its ProcessCommand does nothing, so such a
 * message changes no stored data.
 */
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandGetTransactionsDone : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandGetTransactionsDone(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
        }
    }
}
