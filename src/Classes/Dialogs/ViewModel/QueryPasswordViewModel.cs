/*
 * View model of the password query dialog. It holds the entered password and whether the
 * KennwortUebernommen hint is shown, and raises a change notification on each set.
 */
using System.Windows;
using Rendazo.MeinGeld.Services.Base.BaseViewModel;

namespace Rendazo.Kontoticker.Classes.Dialogs.ViewModel
{
    public class QueryPasswordViewModel:DialogBaseViewModel
    {
        private string _password;

        private Visibility _kennwortUebernommenVisibility;
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged(null, "Password");
        }
        }
        /// <summary>
        /// Set by UIPasswordProvider.QueryPassword to Visible or Collapsed, depending on its
        /// vonMgUebernommen flag.
        /// </summary>
        public Visibility KennwortUebernommenVisibility
        {
            get { return _kennwortUebernommenVisibility; }
            set
            {
                _kennwortUebernommenVisibility = value;
                OnPropertyChanged(null, "KennwortUebernommenVisibility");
            }
        }
    }
}
