/*
 * Runs the ticker as a WPF app with no visible window. OnStartup creates a hidden main window,
 * hooks one registered window message into ReceiveMessageCommand and wires the password dialogs
 * into KontotickerStart. It registers the commands that open the popup and starts the background
 * part unless the command line asks to stop. It then polls queued messages every 500 ms and passes
 * the command line to the parser. OpenPopup keeps at most one popup and asks for the password
 * first when one is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Commands;
using Rendazo.ApplicationModel.Services;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Commands;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Classes.Dialogs.Model;
using Rendazo.KontoTicker.Classes.Dialogs.View;
using Rendazo.KontoTicker.View;
using Rendazo.Utils.Classes;

namespace Rendazo.KontoTicker
{
    /// <summary>
    /// Startet den Kontoticker: ein unsichtbares Hauptfenster für die Fensternachrichten von MeinGeld, das Popup-Fenster auf Anforderung.
    /// </summary>
    public partial class App
    {
        private KontotickerStart _start;
        private UIPasswordProvider _passwordProvider;
        private KontotickerPopup _popup;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var parser = new KontoTickerCommandLineParser(e.Args);
            _passwordProvider = new UIPasswordProvider(new PopupService<QueryPasswordView>(), new PopupService<CreatePasswordView>());
            _start = new KontotickerStart(new DispatcherSwitchThread(Dispatcher), _passwordProvider, Shutdown);
            MainWindow = new Window { Title = KontotickerConstants.Titel, ShowInTaskbar = false };
            // EnsureHandle creates the window handle without showing the window, so the hook can
            // be attached and the handle can be passed to Start.
            var handle = new WindowInteropHelper(MainWindow).EnsureHandle();
            // RegisterWindowMessage returns the same id for the same string in every process, so
            // other processes that register this name send a matching id.
            var messageId = RegisterWindowMessage(KontotickerConstants.WindowMessages);
            HwndSource.FromHwnd(handle).AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // Other messages return zero and leave handled false, so WPF goes on processing
                // them as usual.
                if (msg != messageId)
                {
                    return IntPtr.Zero;
                }
                var message = new WindowMessageParams((uint)msg, KontotickerConstants.WindowMessages, wParam, lParam);
                WindowMessageCommands.ReceiveMessageCommand.Execute(message);
                // Marking the message handled ends further processing, and message.Result goes
                // back to the sender as the message's return value.
                handled = true;
                return message.Result;
            });
            CommandLineCommands.OpenCommand.RegisterCommand(new DelegateCommand<object>(o =>
            {
                // The command does nothing when the parser reports a start by StartedFromMeinGeld
                // or StartedFromRegistry; otherwise it opens the popup on the Konten tab.
                if (!parser.StartedFromMeinGeld && !parser.StartedFromRegistry)
                {
                    OpenPopup(KontotickerConstants.KontoTabIndex);
                }
            }));
            // BeginInvoke queues OpenPopup on the dispatcher, so the command returns before any
            // password dialog opens; the parameter must be a boxed int, or the cast throws.
            KontenCommands.OpenPopupCommand.RegisterCommand(new DelegateCommand<object>(tab => Dispatcher.BeginInvoke(new Action(() => OpenPopup((int)tab)))));
            // With StopKontoTicker set, Start is skipped. If Start returns false because the data
            // could not be loaded, the app shuts down before the timer and the command-line
            // handling are set up.
            if (!parser.StopKontoTicker && !_start.Start(handle.ToInt64()))
            {
                Shutdown();
                return;
            }
            // Every 500 ms at Background priority, the timer drains KontotickerManager's message
            // queue through ProcessWindowMessages.
            new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (s, a) => _start.ProcessWindowMessages(), Dispatcher).Start();
            parser.HandleCommandLineCommands(MainWindow);
        }

        private void OpenPopup(int tabIndex)
        {
            // An existing popup skips the password check and only switches the tab and activates
            // it.
            if (_popup == null)
            {
                var kennwort = KontoTickerData.Instance.GetKennwortClone();
                // When a password is set, the loop asks again after each wrong entry. A null reply
                // (cancel) returns without a popup, and a correct entry breaks out.
                while (kennwort.KennwortVorhanden)
                {
                    var password = _passwordProvider.QueryPassword(kennwort.VonMeinGeldUebernommen);
                    if (password == null)
                    {
                        return;
                    }
                    if (kennwort.VerifyPlain(password))
                    {
                        break;
                    }
                }
                _popup = new KontotickerPopup(_start.Einstellungen);
                // Clearing the field on Closed makes the next call create a new popup and ask for
                // the password again.
                _popup.Closed += (s, e) => _popup = null;
                _popup.Show();
            }
            _popup.Tabs.SelectedIndex = tabIndex;
            _popup.Activate();
        }
    }
}
