/*
 * Code-behind for the password-creation view that moves keyboard focus into its password boxes as
 * they load.
 */
using System.Windows;
using Rendazo.Kontoticker.Classes.Dialogs.ViewModel;
using Rendazo.UI.Controls;

namespace Rendazo.KontoTicker.Classes.Dialogs.View
{
    public partial class CreatePasswordView
    {
        #region Constructors

        public CreatePasswordView()
        {
            InitializeComponent();
        }

        #endregion

        #region private methods

        /// <summary>
        /// The first box always asks for focus when it loads.
        /// </summary>
        private void PwBox1_OnLoaded(object sender, RoutedEventArgs e)
        {
            FocusHelper.Focus(sender as UIElement);
        }

        private void PwBox2_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as CreatePasswordViewModel;
            // The second box takes focus only if the DataContext is a CreatePasswordViewModel that
            // reports no existing password; in any other case it is left alone.
            if ((viewModel != null) && (viewModel.HasPassword == false))
            {
                FocusHelper.Focus(sender as UIElement);
            }
        }

        #endregion
    }
}
