/*
 * Holds the message that CommandManager dispatches for the AccountDataRefreshed command, so it can
 * be run through IKontoTickerFileCommand like the other commands.
 */
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Kontoticker.Classes.Data;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandAccountDataRefreshed : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandAccountDataRefreshed(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
           
        }
    }
}
