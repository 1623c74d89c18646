/*
 * Shows password dialogs for IPasswordProvider callers: one to enter an existing password and one
 * to create or change it, each through its own injected popup service. While a dialog runs, the
 * matching field points at its service, so the Open properties can report it and the BringInFront
 * methods can raise it. The finally blocks set the field back to null when the dialog returns.
 */
using System.Windows;
using Rendazo.ApplicationModel.Services;
using Rendazo.Kontoticker.Classes.Dialogs.ViewModel;
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.Kontoticker.Classes.Dialogs.Model
{
    public class UIPasswordProvider : IPasswordProvider
    {
        private readonly IPopupService _queryPasswordPopupService;
        private readonly IPopupService _createPasswordPopupService;
        /// <summary>
        /// Non-null only while the dialog is showing; the service itself stays in
        /// _queryPasswordPopupService.
        /// </summary>
        private IPopupService _queryPasswordDialog;
        private IPopupService _createPasswordDialog;

        public UIPasswordProvider(IPopupService queryPasswordPopupService, IPopupService createPasswordPopupService)
        {
            _queryPasswordPopupService = queryPasswordPopupService;
            _createPasswordPopupService = createPasswordPopupService;
        }

        public void BringQueryPasswordInFront()
        {
            _queryPasswordDialog?.BringInFront();
        }


        public bool QueryPasswordOpen
        {
            get { return _queryPasswordDialog != null; }
        }
        /// <summary>
        /// Uses "Kontoticker" as the dialog title.
        /// </summary>
        public string QueryPassword(bool vonMgUebernommen)
        {
            return QueryPassword(vonMgUebernommen, "Kontoticker");
        }

        public string QueryPassword(bool vonMgUebernommen, string titel)
        {
            _queryPasswordDialog = _queryPasswordPopupService;
            try
            {
                var popupArgs = new PopupArgs(titel)
                {
                    TopMost = true,
                    CenterOwner = false
                };
                using (var vmQueryPassword = new QueryPasswordViewModel())
                {
                    vmQueryPassword.KennwortUebernommenVisibility = vonMgUebernommen ? Visibility.Visible : Visibility.Collapsed;
                    // Only a result equal to true returns a password. An accepted dialog with no
                    // text yields an empty string, and any other result yields null.
                    if (true == _queryPasswordDialog.ShowViewModelInDialog(vmQueryPassword, popupArgs))
                    {
                        return vmQueryPassword.Password ?? "";
                    }
                }

                return null;
            }
            finally
            {
                _queryPasswordDialog = null;
            }
        }

        public string CreatePassword(IKontoTickerKennwort kennwort)
        {
            _createPasswordDialog = _createPasswordPopupService;
            try
            {
                var popupArgs = new PopupArgs("Kontoticker")
                {
                    CenterOwner = false,
                    TopMost = true
                };
                using (var vmCreatePassword = new CreatePasswordViewModel(kennwort))
                {
                    // An accepted dialog returns Password1 as entered. Any other result returns
                    // the fixed text "Canceld", so the method returns that string instead of null
                    // in that case.
                    if (true == _createPasswordDialog.ShowViewModelInDialog(vmCreatePassword, popupArgs))
                    {
                        return vmCreatePassword.Password1;
                    }
                }

                return "Canceld";
            }
            finally
            {
                _createPasswordDialog = null;
            }

        }

        public bool CreatePasswordOpen
        {
            get { return _createPasswordDialog != null; }
        }

        public void BringCreatePasswordInFront()
        {
            _createPasswordDialog?.BringInFront();
        }
    }
}
