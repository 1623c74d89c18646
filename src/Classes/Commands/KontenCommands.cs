/*
 * Exposes four Prism CompositeCommand instances, each created once with the class and never
 * replaced, so any code that registers child commands on one and any code that executes it work
 * through the same shared object.
 */
using Microsoft.Practices.Prism.Commands;

namespace Rendazo.Kontoticker.Classes.Commands
{
    public class KontenCommands
    {
        /// <summary>
        /// A Prism CompositeCommand runs every registered child command on Execute and reports
        /// CanExecute true only when all registered children can execute.
        /// </summary>
        private static readonly CompositeCommand _queryAllAccountsCommand = new CompositeCommand();
        private static readonly CompositeCommand _querySingleAccountCommand = new CompositeCommand();
        private static readonly CompositeCommand _changedPasswordCommand = new CompositeCommand();
        private static readonly CompositeCommand _openPopupCommand = new CompositeCommand();

        public static CompositeCommand QueryAllAccountsCommand
        {
            get { return _queryAllAccountsCommand; }
        }

        public static CompositeCommand QuerySingleAccountCommand
        {
            get { return _querySingleAccountCommand; }
        }

	    public static CompositeCommand ChangedPasswordCommand
	    {
            get { return _changedPasswordCommand; }
	    }

	    public static CompositeCommand OpenPopupCommand
	    {
            get { return _openPopupCommand; }
	    }

    }
}
