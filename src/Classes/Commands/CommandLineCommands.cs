/*
 * Holds two Prism CompositeCommand instances, created once and shared application-wide through
 * static getters, so separate components can register with and execute the same command object.
 */
using Microsoft.Practices.Prism.Commands;

namespace Rendazo.Kontoticker.Classes.Commands
{
    public class CommandLineCommands
    {
        private static readonly CompositeCommand _closeCommand = new CompositeCommand();
        private static readonly CompositeCommand _openCommand = new CompositeCommand();

        public static CompositeCommand CloseCommand
        {
            get { return _closeCommand; }
        }

        public static CompositeCommand OpenCommand
        {
            get { return _openCommand; }
        }
    }
}
