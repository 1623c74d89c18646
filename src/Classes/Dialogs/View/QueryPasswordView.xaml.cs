/*
 * Code-behind for the password query view; its only logic moves keyboard focus into the password
 * box once that box has loaded.
 */
using System.Windows;
using Rendazo.UI.Controls;

namespace Rendazo.KontoTicker.Classes.Dialogs.View
{
    public partial class QueryPasswordView
    {
        #region Constructors

        public QueryPasswordView()
        {
            InitializeComponent();
        }

        #endregion

        #region private methods

        private void PwBox_OnLoaded(object sender, RoutedEventArgs e)
        {
            FocusHelper.Focus(sender as UIElement);
        }

        #endregion
    }
}
