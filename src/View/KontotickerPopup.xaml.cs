/*
 * Code-behind of the popup window. It binds the settings as DataContext and fills the account,
 * booking and message lists from KontoTickerData, refilling them on each DataChanged. Removing the
 * handler on Closed stops a closed window from being refreshed or kept referenced by the data.
 */
using System;
using System.Windows;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.KontoTicker.View
{
    /// <summary>
    /// Das Popup-Fenster mit den Karteikarten Konten, Buchungen, Meldungen und Einstellungen.
    /// </summary>
    public partial class KontotickerPopup
    {
        private readonly KontoTickerEinstellungen _einstellungen;

        public KontotickerPopup(KontoTickerEinstellungen einstellungen)
        {
            InitializeComponent();
            Name = KontotickerConstants.PopupWindowName;
            Title = KontotickerConstants.Titel;
            _einstellungen = einstellungen;
            DataContext = einstellungen;
            // The checkbox reflects the current Windows autostart state rather than a stored
            // setting.
            Autostart.IsChecked = KontoTickerUtils.KtStartsWithWindows();
            Refresh();
            KontoTickerData.Instance.DataChanged += OnDataChanged;
            Closed += (s, e) => KontoTickerData.Instance.DataChanged -= OnDataChanged;
        }

        private void OnDataChanged(object sender, KontoTickerDataChangedEventArgs e)
        {
            // BeginInvoke runs the refresh on the window's dispatcher, whatever thread raised the
            // event.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            // Each refresh assigns new lists to all three views, replacing the previous sources.
            Konten.ItemsSource = KontoTickerData.Instance.GetKontenClone();
            Buchungen.ItemsSource = KontoTickerData.Instance.GetBuchungenClone();
            Meldungen.ItemsSource = KontoTickerData.Instance.GetMessagesClone();
        }

        private void Pin_LostFocus(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext must be an IKontoTickerKonto whose Kontakt is a
            // KontoTickerKontakt, or the casts throw.
            var konto = (IKontoTickerKonto)((FrameworkElement)sender).DataContext;
            ((KontoTickerKontakt)konto.Kontakt).OnPasswordBox_LostFocus(sender, e, null);
        }

        private void ClearMessages_Click(object sender, RoutedEventArgs e)
        {
            KontoTickerData.Instance.ClearAllMessages();
        }

        private void Autostart_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so an indeterminate checkbox counts as unchecked and removes
            // the autostart.
            if (Autostart.IsChecked == true)
            {
                KontoTickerUtils.SetKtWindowsStart();
            }
            else
            {
                KontoTickerUtils.UnsetKtWindowsStart();
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Settings edited through the bindings are written only here; until then they exist
            // only in memory.
            _einstellungen.Save();
        }
    }
}
