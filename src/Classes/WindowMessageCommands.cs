/*
 * Provides one application-wide Prism CompositeCommand through which received window messages
 * reach every command registered with it.
 */
using Microsoft.Practices.Prism.Commands;

namespace Rendazo.Kontoticker.Classes
{
    public class WindowMessageCommands
    {
        private static readonly CompositeCommand _receiveMessageCommand = new CompositeCommand();

        public static CompositeCommand ReceiveMessageCommand
        {
            get { return _receiveMessageCommand; }
        }
    }
}
