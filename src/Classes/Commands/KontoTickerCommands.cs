/*
 * Exposes five application-wide Prism CompositeCommands through static getters, so separate parts
 * of the program can register handlers on one shared instance and trigger all of them by calling
 * Execute. Each field is created once by its static initializer and is never replaced, so
 * registrations persist for the lifetime of the process. A CompositeCommand forwards Execute to
 * every registered child command.
 */
using Microsoft.Practices.Prism.Commands;

namespace Rendazo.Kontoticker.Classes.Commands
{
    public class KontoTickerCommands
    {
        /// <summary>
        /// Readonly static instances mean callers may rely on reference identity; a registration
        /// made on one getter result is visible to every other caller.
        /// </summary>
        private static readonly CompositeCommand _startStopKontoTickerFromMgCommand = new CompositeCommand();
        private static readonly CompositeCommand _kontoTickerStartedCommand = new CompositeCommand();
        private static readonly CompositeCommand _startUmsatzabfrageWithIntervallAndRemovePastCommand = new CompositeCommand();
        private static readonly CompositeCommand _removeUmsatzabfragAndStartUmsatzabfrageNowCommand = new CompositeCommand();
        private static readonly CompositeCommand _reloadConfigCommand = new CompositeCommand();

        public static CompositeCommand StartStopKontoTickerFromMgCommand
        {
            get { return _startStopKontoTickerFromMgCommand; }
        }


        public static CompositeCommand KontoTickerStartedCommand
        {
            get { return _kontoTickerStartedCommand; }
        }

        public static CompositeCommand StartUmsatzabfrageWithIntervallAndRemovePastCommand
        {
            get { return _startUmsatzabfrageWithIntervallAndRemovePastCommand; }
        }

        public static CompositeCommand RemoveUmsatzabfragAndStartUmsatzabfrageNowCommand
        {
            get { return _removeUmsatzabfragAndStartUmsatzabfrageNowCommand; }
        }

        public static CompositeCommand ReloadConfigCommand
        {
            get { return _reloadConfigCommand; }
        }
    }
}
