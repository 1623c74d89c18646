using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services;

namespace Rendazo.Kontoticker.Classes.Services
{
    public interface IMailService
    {
        void SendMailUmsatzInfoMail(IList<IKontoTickerKonto> konten, bool endsaldoAufnehmen);

        void SendUmsatzErrorMail(IMessage message, bool errorResolved);
    }

    /// <summary>
    /// Versendet die Benachrichtigungen an die E-Mail-Adresse der Einstellungen: über den SMTP-Server der Einstellungen,
    /// ohne diesen über das alte E-Mail-Add-on.
    /// </summary>
    public class MailService : IMailService
    {
        public const string DeprecatedMailFooter = "Hinweis: Das bisherige E-Mail-Add-on wird nicht mehr unterstützt. Bitte tragen Sie in den Einstellungen des Kontotickers einen SMTP-Server ein.";

        private readonly IKontoTickerEinstellungen _einstellungen;

        public MailService(IKontoTickerEinstellungen einstellungen)
        {
            _einstellungen = einstellungen;
        }

        public void SendMailUmsatzInfoMail(IList<IKontoTickerKonto> konten, bool endsaldoAufnehmen)
        {
            var text = new StringBuilder();
            // Only accounts that have at least one booking flagged SendMail appear. Amounts use
            // the current culture, so 1234.5 with "N2" gives "1.234,50" under de-DE.
            foreach (var konto in konten.Where(k => k.Buchungen.Any(b => b.SendMail)))
            {
                text.AppendLine(string.Format(CultureInfo.CurrentCulture, "Konto \"{0}\" ({1}, BLZ {2})", konto.Kontoname, konto.Kontonummer, konto.BLZ));
                foreach (var buchung in konto.Buchungen.Where(b => b.SendMail))
                {
                    text.AppendLine(string.Format(CultureInfo.CurrentCulture, "{0:d}  {1:N2} {2}  {3}  {4}", buchung.Valuta, buchung.Betrag, buchung.WaehrungSymbol, buchung.Empfaenger, buchung.Vwz));
                }
                if (endsaldoAufnehmen)
                {
                    text.AppendLine(string.Format(CultureInfo.CurrentCulture, "Endsaldo vom {0}: {1:N2} {2}", konto.SaldoVomAsText, konto.Endsaldo, konto.WaehrungSymbol));
                }
                text.AppendLine();
            }
            Send("Kontoticker: Neue Umsätze", text.ToString());
        }

        public void SendUmsatzErrorMail(IMessage message, bool errorResolved)
        {
            var kontoname = message.Account?.Kontoname;
            if (errorResolved)
            {
                Send("Kontoticker: Fehler behoben", string.Format(CultureInfo.CurrentCulture, "Die Umsatzabfrage für das Konto \"{0}\" ist wieder erfolgreich.", kontoname));
                return;
            }
            Send("Kontoticker: Fehler bei der Umsatzabfrage", string.Format(CultureInfo.CurrentCulture, "Bei der Umsatzabfrage für das Konto \"{0}\" trat ein Fehler auf ({1}. Mal):{2}{3}",
                kontoname, message.Count, Environment.NewLine, message.Text));
        }

        private void Send(string subject, string body)
        {
            if (_einstellungen.UseSmtpServer)
            {
                try
                {
                    // Sender and recipient are both EmailAdresse.
                    using (var client = new SmtpClient(_einstellungen.SmtpServer, _einstellungen.SmtpPort))
                    {
                        // SSL is switched on only together with credentials. Without a user name
                        // the mail goes unauthenticated and without SSL.
                        if (!string.IsNullOrEmpty(_einstellungen.SmtpUsername))
                        {
                            client.Credentials = new NetworkCredential(_einstellungen.SmtpUsername, _einstellungen.SmtpPassword);
                            client.EnableSsl = true;
                        }
                        client.Send(_einstellungen.EmailAdresse, _einstellungen.EmailAdresse, subject, body);
                    }
                }
                catch (Exception ex)
                {
                    // SMTP errors are logged and not rethrown, so callers are not told of a
                    // failure.
                    KontotickerLogging.Log(ex);
                }
                // Returning here keeps a mail from also going through the add-on.
                return;
            }
            // The footer is appended only on the add-on path, on the days
            // CheckIncludeDeprecatedMailFooter allows.
            if (_einstellungen.CheckIncludeDeprecatedMailFooter(DateTime.Today))
            {
                body += Environment.NewLine + DeprecatedMailFooter;
            }
            MailAddOn.Send(_einstellungen.EmailAdresse, subject, body);
        }
    }
}
