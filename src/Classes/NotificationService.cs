/*
 * Sends e-mail notifications about new bookings and about account errors through the registered
 * IMailService. Send arms a delayed timer whose tick picks the bookings to mail using the settings
 * rules, sends one mail and marks those bookings as mailed. HandleErrorNotification records or
 * clears an account's error message and decides, based on the settings, whether to mail about a
 * new, repeated or resolved error. Both paths do nothing beyond bookkeeping unless e-mail
 * notification is enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Classes.Services;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base;

namespace Rendazo.Kontoticker.Classes
{
  public class NotificationService
    {
        /// <summary>
        /// Set while a mail run is in progress so that another timer tick reschedules itself
        /// instead of running at the same time.
        /// </summary>
        private bool _running;
        private readonly IKontoTickerEinstellungen _einstellungen;

        public NotificationService(IKontoTickerEinstellungen einstellungen)
        {
            _einstellungen = einstellungen;
        }

        public void Send()
        {
            // The delay is 5 seconds normally, or 2 minutes when BenachrichtigungFuerNeue is set.
            // Each call creates its own timer, so several calls can leave several pending timers.
            TimeSpan interval = !_einstellungen.BenachrichtigungFuerNeue ? TimeSpan.FromSeconds(5) : TimeSpan.FromMinutes(2);
            DispatcherTimer sendTransactionMailTimer = new DispatcherTimer
            {
                Interval = interval
            };
            sendTransactionMailTimer.Tick += OnSendTransactionTimer_Tick;
            KontotickerLogging.Log(Utils.Interfaces.RendazoLoggingCategory.Trace, string.Format(CultureInfo.InvariantCulture, "E-Mail-Versand wird geprüft in {0} Sek.", interval.TotalSeconds));
            sendTransactionMailTimer.Start();
        }

        private void OnSendTransactionTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first, so each timer runs at most one mail check; it is
            // restarted only for a retry.
            var timer = sender as DispatcherTimer;
            if (timer != null) timer.Stop();
            if (_running)
            {
                // If a run is still busy, this timer tries again 30 seconds later, and repeats
                // that until the flag is clear.
                if (timer != null) timer.Interval = TimeSpan.FromSeconds(30);
                if (timer != null) timer.Start();
                return;
            }
            _running = true;

            try
            {
                DoSendTransactionMails();
            }
            finally
            {
                // Resetting in finally keeps an exception from DoSendTransactionMails from
                // blocking all later runs.
                _running = false;
            }
        }

        private void DoSendTransactionMails()
        {
            var konten = KontoTickerData.Instance.GetKontenClone(true);
            if (konten == null)
              return;

            List<IKontoTickerBuchung> umsaetze2Send = new List<IKontoTickerBuchung>();

            foreach (var konto in konten)
            {
                // SendMail flags are set on the cloned bookings, and the flagged ones are
                // collected across all accounts.
                CheckNotifications(konto.Buchungen);
                umsaetze2Send.AddRange(konto.Buchungen.Where(b => b.SendMail));
            }
            KontotickerLogging.Log(Utils.Interfaces.RendazoLoggingCategory.Trace, string.Format(CultureInfo.InvariantCulture, "E-Mail-Versand für {0} Buchungen", umsaetze2Send.Count));

            if (!umsaetze2Send.Any())
                return;

            IMailService service = Rendazo.MeinGeld.Services.Base.Helper.RegisteredInstances.Resolve<IMailService>();
            // One mail is sent for all accounts together; EndsaldoAufnehmen is passed on as a
            // setting to the service.
            service.SendMailUmsatzInfoMail(konten, _einstellungen.EndsaldoAufnehmen);

            // Only the bookings collected above are marked as mailed, and only after the send call
            // returns.
            KontoTickerData.Instance.UpdateBuchungenMailWasSend(umsaetze2Send);
        }

        private void CheckNotifications(IEnumerable<IKontoTickerBuchung> buchungen)
        {
            foreach (var buchung in buchungen)
            {
                CheckSingleTransactionNotification(buchung);
            }
        }

        private void CheckSingleTransactionNotification(IKontoTickerBuchung buchung)
        {
            // Bookings with any Action set are never mailed, even when notification is disabled.
            if (buchung.Action != BookingAction.NotSet)
            {
                buchung.SendMail = false;
                return;
            }
            // When notification is disabled the SendMail flag is left as it was, not reset.
            if (!_einstellungen.EmailBenachrichtigungAktivieren)
                return;

            if (buchung.MailWasSend)
            {
                //Mail wurde bereits gesendet; JETZT auch NICHT!
                buchung.SendMail = false;
                return;
            }

            buchung.SendMail = true;
            // With BenachrichtigungFuerNeue on, bookings already marked as read are skipped.
            if (_einstellungen.BenachrichtigungFuerNeue && buchung.Gelesen)
            {
                buchung.SendMail = false;
                return;
            }

            // Example with ZahlungseingangAb 100: a booking of 50 gets no mail and one of 150
            // does. Amounts of zero or below are checked by absolute value against
            // ZahlungsausgangAb, so -80 with a limit of 50 is mailed.
            if (_einstellungen.NurBenachrichtigenWennGrenzeUeberschritten)
            {
                if (buchung.Betrag > 0)
                {
                    if (buchung.Betrag < _einstellungen.ZahlungseingangAb)
                    {
                        buchung.SendMail = false;
                    }
                }
                else
                {
                    if (Math.Abs(buchung.Betrag) < _einstellungen.ZahlungsausgangAb)
                    {
                        buchung.SendMail = false;
                    }
                }
            }
        }

        /// <summary>
        /// With no error, a mail for the resolved error is considered, and stored messages are
        /// cleared, only if a message for this account's Ident exists. With an error, the message
        /// is stored or updated and the returned instance, with its Count, decides the mail.
        /// </summary>
        public void HandleErrorNotification(bool errorOccured, IKontoTickerKonto konto, string errorString)
        {
            var messages = KontoTickerData.Instance.GetMessagesClone();

            if (errorOccured == false)
            {
                if (messages.Any(m => m.Account?.Ident == konto.Ident))
                {
                    //Jetzt Meldung löschen

                    IMessage resolvedMessage = new Message(konto, string.Empty);
                    // The resolved notice carries an empty error text; the mail decision runs
                    // before the stored messages are cleared.
                    CheckErrorNotification(resolvedMessage, true);
                    KontoTickerData.Instance.ClearMessages(konto);
                }
            }
            else
            {
                IMessage scheduleMessage = new Message(konto, errorString);
                scheduleMessage = KontoTickerData.Instance.UpdateMessage(scheduleMessage);
                CheckErrorNotification(scheduleMessage, false);
            }
        }

        /// <summary>
        /// Needs both e-mail notification and BeiFehlerBenachrichtigen to be enabled.
        /// </summary>
        private void CheckErrorNotification(IMessage message, bool errorResolved)
        {
            if (!_einstellungen.EmailBenachrichtigungAktivieren)
                return;

            if (!_einstellungen.BeiFehlerBenachrichtigen)
                return;

            bool sendNotification = false;

            if (errorResolved == false)
            {
                if (!_einstellungen.FuerJedeWiederholung)
                {
                    // Without FuerJedeWiederholung only the first occurrence (Count 1) is mailed;
                    // a second or later repeat of the same error is not.
                    if (message.Count == 1)
                    {
                        sendNotification = true;
                    }
                }
                else
                {
                    sendNotification = true;
                }
            }
            else
            {
                // A resolved error is mailed only when BeimWegfallBenachrichtigen is set.
                if (_einstellungen.BeimWegfallBenachrichtigen)
                {
                    sendNotification = true;
                }
            }

            if (sendNotification)
                SendMail(message, errorResolved);
        }

        private void SendMail(IMessage message, bool errorResolved)
        {
            IMailService service = Rendazo.MeinGeld.Services.Base.Helper.RegisteredInstances.Resolve<IMailService>();
            service.SendUmsatzErrorMail(message, errorResolved);
        }
    }
}
