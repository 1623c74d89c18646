/*
 * Holds the message that CommandManager dispatches for the AccountDeactivate command, exposing it
 * through IKontoTickerFileCommand for the caller to run.
 */
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Kontoticker.Classes.Data;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandAccountDeactivate : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandAccountDeactivate(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
        }
    }
}
