/*
 * View model of the dialog that sets a password. It holds the old password and two entries of the
 * new one, and on OK it passes on to the base only when the old password verifies (if one exists)
 * and both new entries match. On a failed check it takes the window out of topmost, shows a
 * notice, clears all three fields and makes the window topmost again.
 */
using System.Windows;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base.BaseViewModel;
using Rendazo.MeinGeld.Services.Hinweise;

namespace Rendazo.Kontoticker.Classes.Dialogs.ViewModel
{
    public class CreatePasswordViewModel:DialogBaseViewModel
    {
        private string _oldPassword;
        private string _password1;
        private string _password2;
        private readonly IKontoTickerKennwort _kennwort;

        public CreatePasswordViewModel(IKontoTickerKennwort kennwort)
        {
            _kennwort = kennwort;
        }

        public bool HasPassword
        {
            get { return _kennwort.KennwortVorhanden; }
        }
        public string OldPassword
        {
            get { return _oldPassword; }
            set
            {
                _oldPassword = value;
                OnPropertyChanged(null, "OldPassword");
            }
        }

        public string Password1
        {
            get { return _password1; }
            set
            {
                _password1 = value;
                OnPropertyChanged(null, "Password1");
            }
        }

        public string Password2
        {
            get { return _password2; }
            set
            {
                _password2 = value;
                OnPropertyChanged(null, "Password2");
            }
        }
        public override void Ok_Execute(Window obj)
        {
            // The old password is checked only when one is already stored; when none is stored,
            // OldPassword is ignored.
            if (HasPassword && !_kennwort.VerifyPlain(OldPassword))
            {
                // The window leaves topmost while the notice is shown and is restored afterwards.
                SetTopMost(obj, false);
                HinweisProvider.Show(HinweisKonstanten.HKennwortAltFalsch);
                Clear();
                SetTopMost(obj, true);
                return;
            }

            // Plain string comparison: two null entries count as equal and pass, and a difference
            // in case counts as a mismatch.
            if (Password1 != Password2)
            {
                SetTopMost(obj, false);
                HinweisProvider.Show(HinweisKonstanten.HKennwortNichtGeaendert, "Die Kennwörter stimmen nicht überein.");
                Clear();
                SetTopMost(obj, true);
                return;
            }
            // Only reached when both checks pass.
            base.Ok_Execute(obj);
        }

        /// <summary>
        /// A null window is skipped, so Ok_Execute also works when no window is passed.
        /// </summary>
        private void SetTopMost(Window window, bool set)
        {
            if (window == null)
            {
                return;
            }

            window.Topmost = set;
        }

        private void Clear()
        {
            OldPassword = null;
            Password1 = null;
            Password2 = null;
        }
    }
}
