/*
 * Tests the account query end to end and the scheduler that drives it. The bank is a file named
 * after BLZ and account number in FileBankingAdapter.Folder, with one booking per line as
 * date;amount;name;purpose. QueryAll starts a round and waits until the scheduler is idle again.
 * With no SMTP server set, mails land as files in MailAddOn.Folder, which tests count before and
 * after. Stub commands stand in for the bank's wrong-PIN answer or record and restart themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LT5Banking;
using LT5Banking.Response;
using Rendazo.Banking.Adapter;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Commands;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services;
using Rendazo.MeinGeld.Services.Base;
using Rendazo.Utils.Interfaces;
using Xunit;

namespace Rendazo.Kontoticker.Tests
{
    public class UmsatzabfrageTests : TestBase
    {
        /// <summary>
        /// Built from the BLZ and account number that StartTests.Konto("123") sets.
        /// </summary>
        private const string BankFileName = "10010010_123.csv";

        public UmsatzabfrageTests()
        {
            // Deleting the bank file makes each test begin with a bank that has no data; the
            // failure test relies on this.
            Directory.CreateDirectory(FileBankingAdapter.Folder);
            File.Delete(Path.Combine(FileBankingAdapter.Folder, BankFileName));
            // The settings live on the shared Start, so each test resets the mail options that
            // others change.
            var einstellungen = Start.Einstellungen;
            einstellungen.EmailAdresse = "kunde@example.org";
            einstellungen.EmailBenachrichtigungAktivieren = false;
            // With no SMTP server, mails are written to MailAddOn.Folder.
            einstellungen.SmtpServer = null;
        }

        private static void AddKonto(string pin)
        {
            // The contact ID "K1" matches the default contact of StartTests.Konto, which ties the
            // account to this PIN.
            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", Pin = pin, StorePin = true });
            KontoTickerData.Instance.AddKonto(StartTests.Konto("123"));
        }

        private static void WriteBankFile(params string[] lines) => File.WriteAllLines(Path.Combine(FileBankingAdapter.Folder, BankFileName), lines);

        /// <summary>
        /// Reads the single account afresh each time, so a read after a later round sees that
        /// round's results.
        /// </summary>
        private static IKontoTickerKonto Konto => KontoTickerData.Instance.GetKontenClone(true).Single();

        /// <summary>
        /// Sorted by file name, and tests take the last entry as the newest mail; a missing folder
        /// counts as no mails.
        /// </summary>
        private static string[] Mails => Directory.Exists(MailAddOn.Folder) ? Directory.GetFiles(MailAddOn.Folder).OrderBy(f => f).ToArray() : new string[0];

        /// <summary>Queries all accounts now, as the button in the window does, and waits for the round to end.</summary>
        private static void QueryAll() => RunRound(() => KontenCommands.QueryAllAccountsCommand.Execute(null));

        /// <summary>
        /// The starred line is a booking but not part of the Endsaldo: 100.00 − 20.50 = 79.50, and
        /// after adding −7.25 it is 72.25. The starred booking stays last although its date is
        /// earlier.
        /// </summary>
        [Fact]
        public void NewBookingsAreStoredAndAnnounced()
        {
            AddKonto("pin");
            WriteBankFile("2026-12-01;100.00;Arbeitgeber;Gehalt", "2026-12-02;-20.50;Bäcker;Brötchen", "*2026-12-09;-5.00;Kiosk;Zeitung");
            var balloons = LogCount(UmsatzabfrageTriggerCommand.BubbleNeueDaten);
            var licence = LogCount("Es konnte keine gültige Produktlizenz gefunden werden");

            QueryAll();

            var konto = Konto;
            Assert.Equal(new[] { 100m, -20.5m, -5m }, konto.Buchungen.Select(b => b.Betrag));
            Assert.All(konto.Buchungen, b => Assert.False(string.IsNullOrEmpty(b.Hash)));
            Assert.Equal("Bäcker", konto.Buchungen[1].Empfaenger);
            Assert.Equal(79.5m, konto.Endsaldo);
            Assert.Equal(DateTime.Today, konto.SaldoVom.Date);
            Assert.Equal(DateTime.Today, konto.LUAbfrage.Date);
            Assert.Equal(DateTime.Today, konto.LetzteAktualisierungAm.Date);
            Assert.StartsWith("2:", konto.Blob);
            Assert.Single(konto.LtResponseList);
            Assert.Equal(balloons + 1, LogCount(UmsatzabfrageTriggerCommand.BubbleNeueDaten));
            // Here MeinGeld cannot be reached and the licence line is logged once;
            // GetTransactionsDoneGoesToMgWhenItCanBeReached shows the other case.
            Assert.Equal(licence + 1, LogCount("Es konnte keine gültige Produktlizenz gefunden werden"));

            // The same bank file again: nothing is new, so bookings, responses and balloons stay
            // as after the first round.
            QueryAll();

            Assert.Equal(3, Konto.Buchungen.Count);
            Assert.Single(Konto.LtResponseList);
            Assert.Equal(balloons + 1, LogCount(UmsatzabfrageTriggerCommand.BubbleNeueDaten));

            // Appends one booking; only this change should bring a second balloon.
            File.AppendAllText(Path.Combine(FileBankingAdapter.Folder, BankFileName), "2026-12-10;-7.25;Tankstelle;Benzin\n");
            QueryAll();

            Assert.Equal(new[] { 100m, -20.5m, -7.25m, -5m }, Konto.Buchungen.Select(b => b.Betrag));
            Assert.Equal(72.25m, Konto.Endsaldo);
            Assert.Equal(balloons + 2, LogCount(UmsatzabfrageTriggerCommand.BubbleNeueDaten));
        }

        /// <summary>
        /// An empty PIN blocks the query, giving no bookings and a balloon asking for the PIN; the
        /// PIN is not marked disabled as it is after a wrong PIN.
        /// </summary>
        [Fact]
        public void WithoutPinThereAreNoBookingsButAPinBalloon()
        {
            AddKonto(string.Empty);
            WriteBankFile("2026-12-01;100.00;Arbeitgeber;Gehalt");
            var balloons = LogCount("Für das Konto \"Konto 123\" ist eine Pin-Eingabe erforderlich");

            QueryAll();

            Assert.Empty(Konto.Buchungen);
            Assert.False(Konto.Kontakt.PinDisabled);
            Assert.Equal(balloons + 1, LogCount("Für das Konto \"Konto 123\" ist eine Pin-Eingabe erforderlich"));
        }

        /// <summary>
        /// No bank file exists, so the bank does not answer. The first failure makes one message
        /// and one error mail. A repeat only raises the message's count unless FuerJedeWiederholung
        /// is set. A later success removes the account's message, keeps the other one and mails
        /// that the error is gone.
        /// </summary>
        [Fact]
        public void FailuresBecomeMessagesWithErrorMailsAndAreClearedOnSuccess()
        {
            AddKonto("pin");
            var einstellungen = Start.Einstellungen;
            einstellungen.EmailBenachrichtigungAktivieren = true;
            einstellungen.BeiFehlerBenachrichtigen = true;
            einstellungen.FuerJedeWiederholung = false;
            einstellungen.BeimWegfallBenachrichtigen = true;
            var mails = Mails.Length;

            QueryAll();

            var message = KontoTickerData.Instance.GetMessagesClone().Single();
            Assert.Equal("Die Bank antwortet nicht für das Konto 123 (BLZ 10010010).", message.Text);
            Assert.Equal("1 Meldung", Konto.Meldungstext);
            Assert.Equal(mails + 1, Mails.Length);
            var mail = File.ReadAllText(Mails.Last());
            Assert.Contains("Subject: Kontoticker: Fehler bei der Umsatzabfrage", mail);
            Assert.Contains("Die Bank antwortet nicht für das Konto 123", mail);
            Assert.Contains(Rendazo.Kontoticker.Classes.Services.MailService.DeprecatedMailFooter, mail);

            QueryAll();

            // The repeated failure is counted on the existing message rather than added as a
            // second one: Count 2 after two rounds.
            Assert.Equal(2, KontoTickerData.Instance.GetMessagesClone().Single().Count);
            Assert.Equal(mails + 1, Mails.Length);

            einstellungen.FuerJedeWiederholung = true;
            QueryAll();

            Assert.Equal(mails + 2, Mails.Length);

            // This extra message, built with null and "Allgemein", shows that the success below
            // clears only the account's own message.
            KontoTickerData.Instance.UpdateMessage(new Message(null, "Allgemein"));
            WriteBankFile("2026-12-01;100.00;Arbeitgeber;Gehalt");
            QueryAll();

            Assert.Equal("Allgemein", KontoTickerData.Instance.GetMessagesClone().Single().Text);
            Assert.Equal(string.Empty, Konto.Meldungstext);
            Assert.Contains("Subject: Kontoticker: Fehler behoben", File.ReadAllText(Mails.Last()));

            // After the recovery the query goes on normally and picks up both bookings.
            WriteBankFile("2026-12-01;100.00;Arbeitgeber;Gehalt", "2026-12-02;-20.50;Bäcker;Brötchen");
            QueryAll();

            Assert.Equal(2, Konto.Buchungen.Count);
        }

        /// <summary>
        /// Limits are 100 for incoming and 50 for outgoing. Gehalt (150) is over its limit but
        /// read, so it is left out. Beitrag (−80) is in, and both "klein" bookings (20 and −10) are
        /// under the limits, so only Beitrag gets MailWasSend.
        /// </summary>
        [Fact]
        public void TransactionMailListsTheBookingsThatTheRulesSelect()
        {
            AddKonto("pin");
            WriteBankFile("2026-12-01;150.00;Arbeitgeber;Gehalt", "2026-12-02;20.00;Erstattung;klein", "2026-12-03;-80.00;Versicherung;Beitrag", "2026-12-04;-10.00;Bäcker;klein");
            var einstellungen = Start.Einstellungen;
            einstellungen.EmailBenachrichtigungAktivieren = true;
            einstellungen.BenachrichtigungFuerNeue = false;
            einstellungen.NurBenachrichtigenWennGrenzeUeberschritten = true;
            einstellungen.ZahlungseingangAb = 100;
            einstellungen.ZahlungsausgangAb = 50;
            einstellungen.EndsaldoAufnehmen = true;
            var mails = Mails.Length;

            QueryAll();
            // read before the mail goes: with BenachrichtigungFuerNeue it is left out
            einstellungen.BenachrichtigungFuerNeue = true;
            var gehalt = Konto.Buchungen.First();
            gehalt.Gelesen = true;
            ((KontoTickerData)KontoTickerData.Instance).UpdateBuchungGelesen(gehalt, false);
            // The mail goes out after the read update, and the test polls until a booking carries
            // the sent flag.
            WaitFor(() => Konto.Buchungen.Any(b => b.MailWasSend));

            var mail = File.ReadAllText(Mails.Last());
            // One mail in total shows that the query itself sent none while
            // BenachrichtigungFuerNeue was off.
            Assert.Equal(mails + 1, Mails.Length);
            Assert.Contains("Subject: Kontoticker: Neue Umsätze", mail);
            Assert.DoesNotContain("Gehalt", mail);
            Assert.Contains("Beitrag", mail);
            Assert.DoesNotContain("klein", mail);
            Assert.Contains("Endsaldo vom", mail);
            Assert.Equal(new[] { false, false, true, false }, Konto.Buchungen.Select(b => b.MailWasSend));
        }

        /// <summary>
        /// The error mail goes to the SmtpReceiver and not to the folder, so the folder count stays
        /// the same.
        /// </summary>
        [Fact]
        public void MailsGoToTheSmtpServerOfTheSettings()
        {
            AddKonto("pin");
            using (var server = new SmtpReceiver())
            {
                var einstellungen = Start.Einstellungen;
                einstellungen.EmailBenachrichtigungAktivieren = true;
                einstellungen.BeiFehlerBenachrichtigen = true;
                einstellungen.SmtpServer = "127.0.0.1";
                einstellungen.SmtpPort = server.Port;
                var mails = Mails.Length;

                QueryAll();
                // The round can end before the server has stored the mail, so the test polls for
                // it.
                WaitFor(() => server.Mails.Count == 1);

                Assert.Contains("Subject: Kontoticker: Fehler bei der Umsatzabfrage", server.Mails[0]);
                Assert.Contains("kunde@example.org", server.Mails[0]);
                Assert.Equal(mails, Mails.Length);

                // with a user name the mail goes only over TLS
                einstellungen.FuerJedeWiederholung = true;
                einstellungen.SmtpUsername = "kunde";
                einstellungen.SmtpPassword = "geheim";
                QueryAll();
                // The server refuses STARTTLS, so no second mail arrives and the count stays at
                // one.
                WaitFor(() => server.TlsAsked);

                Assert.Single(server.Mails);
            }
        }

        [Fact]
        public void GetTransactionsDoneGoesToMgWhenItCanBeReached()
        {
            AddKonto("pin");
            WriteBankFile("2026-12-01;100.00;Arbeitgeber;Gehalt");
            // Writing a communications file from MeinGeld's side, with window handle 99, lets the
            // Kontoticker find MeinGeld.
            var mg = new CommunicationInfo { WindowHandle = 99 };
            mg.Init();
            var mgSide = new DirectCommunications();
            mgSide.WriteCommunicationsFile(false, mg);
            // KtSpecLog turns on the log line for SendMessage that the assertion counts.
            MeinGeldKonstanten.KtSpecLog = true;
            var sent = LogCount("SendMessage: command GetTransactionsDone");
            var licence = LogCount("Es konnte keine gültige Produktlizenz gefunden werden");
            try
            {
                QueryAll();
            }
            finally
            {
                // Reset even on failure, so later tests run without the extra logging and without
                // a reachable MeinGeld.
                MeinGeldKonstanten.KtSpecLog = false;
                mgSide.WriteCommunicationsFile(false, null);
                mgSide.Dispose();
            }

            Assert.Equal(sent + 1, LogCount("SendMessage: command GetTransactionsDone"));
            // With MeinGeld reachable the licence line is not logged, unlike in
            // NewBookingsAreStoredAndAnnounced.
            Assert.Equal(licence, LogCount("Es konnte keine gültige Produktlizenz gefunden werden"));
        }

        /// <summary>
        /// Serves as query and answer at once: GetTransaction returns the object itself, which
        /// reports a failed, unexecuted query with the bank's PIN error text and no bookings.
        /// </summary>
        private class WrongPin : IUmsatzabfrage, IMovementResponse
        {
            public BankingResponseResult Status => BankingResponseResult.Failed;
            public string Message => "Auftrag abgelehnt (9800): PIN falsch (9942)";
            public bool IsExecuted => false;
            public string NewStartingPoint => null;
            public Balance ClosingBalance => null;
            public System.Collections.Generic.IEnumerable<Rendazo.Banking.Adapter.Interfaces.IBankBooking> BookedBookings => null;
            public System.Collections.Generic.IEnumerable<Rendazo.Banking.Adapter.Interfaces.IBankBooking> NonBookedBookings => null;

            public string Serialize() => null;

            public IMovementResponse GetTransaction(IKontoTickerKonto konto) => this;

            public IOrderResponse GetBestandsabfrage(IKontoTickerKonto konto, TransactionType type, ref string coWag) => null;

            public void CheckLogging(bool loggingActive)
            {
            }
        }

        [Fact]
        public void AWrongPinDisablesThePinOfTheContact()
        {
            AddKonto("pin");
            // The command gets this stub in place of the file bank, so the wrong-PIN answer
            // reaches it directly.
            var command = new UmsatzabfrageTriggerCommand(Start.Einstellungen, new BubbleMessageProvider(KontotickerConstants.Titel), new WrongPin());

            // Runs the command for the account on this thread, without the scheduler.
            command.Execute(this, new TriggerCommandEventArgs(Konto.Ident, false, false));

            Assert.True(Konto.Kontakt.PinDisabled);
            Assert.Equal("1 Meldung", Konto.Meldungstext);
            // The log joins the PIN request and the bank's text with CRLF.
            Assert.Contains("ist eine Pin-Eingabe erforderlich. Vorher ist keine Umsatzabfrage möglich.\r\nAuftrag abgelehnt (9800): PIN falsch (9942)", Log);
        }

        /// <summary>
        /// With two parameters and auto-stop, each Start runs one parameter and leaves the command
        /// inactive: "a" first with IsLastParameter false, then "b" with true.
        /// </summary>
        [Fact]
        public void TheSchedulerRunsTheParametersOneAfterAnotherAndStopsAfterEach()
        {
            var runs = new System.Collections.Generic.List<TriggerCommandEventArgs>();
            var command = new RecordingCommand(runs);
            SchedulerService.Instance.AddCommand<RecordingCommand>(command, 0, 0, new object[] { "a", "b" });
            SchedulerService.Instance.SetAutoStopAfterTrigger(command, true);

            SchedulerService.Instance.Start(command);
            WaitFor(() => runs.Count == 1);
            // The pause gives a second run time to appear; Assert.Single checks that none did.
            Thread.Sleep(300);

            Assert.Single(runs);
            Assert.False(SchedulerService.Instance.GetCommand(command).Active);

            SchedulerService.Instance.Start(command);
            WaitFor(() => runs.Count == 2);
            // Removing the command keeps it from running during later tests, since the scheduler
            // is shared.
            SchedulerService.Instance.RemoveCommand<RecordingCommand>(command);

            Assert.Equal(new object[] { "a", "b" }, runs.Select(r => r.Parameter));
            Assert.Equal(new[] { false, true }, runs.Select(r => r.IsLastParameter));
            Assert.DoesNotContain(runs, r => r.IsSingleParameter);
        }

        /// <summary>
        /// RestartingCommand starts the scheduler again from inside Execute; Overlapped is set if
        /// the next parameter begins before that Execute returns. Waiting for three runs makes sure
        /// several restarts were issued from inside Execute.
        /// </summary>
        [Fact]
        public void TheSchedulerBeginsTheNextParameterOnlyWhenTheLastHasReturned()
        {
            var command = new RestartingCommand();
            SchedulerService.Instance.AddCommand<RestartingCommand>(command, 0, 0, new object[] { "a", "b" });

            SchedulerService.Instance.Start(command);
            WaitFor(() => command.Runs >= 3);
            SchedulerService.Instance.RemoveCommand<RestartingCommand>(command);

            Assert.False(command.Overlapped);
        }

        /// <summary>Starts itself again and then goes on working, as UmsatzabfrageTriggerCommand's finally does.</summary>
        private class RestartingCommand : ITriggerCommand
        {
            /// <summary>
            /// Number of Execute calls in progress; a value above 1 means two runs overlap.
            /// </summary>
            private int _running;

            public int Runs;
            public bool Overlapped;

            public void Execute(object sender, TriggerCommandEventArgs args)
            {
                // Interlocked keeps the counter right even if the scheduler calls Execute on
                // several threads.
                Overlapped |= Interlocked.Increment(ref _running) > 1;
                SchedulerService.Instance.Start(this);
                // The pause keeps this run busy after the restart, leaving room for an overlapping
                // run to show up.
                Thread.Sleep(200);
                Interlocked.Decrement(ref _running);
                Interlocked.Increment(ref Runs);
            }
        }

        /// <summary>
        /// Records the event arguments of each run so the test can check the parameter order and
        /// the last-parameter flags.
        /// </summary>
        private class RecordingCommand : ITriggerCommand
        {
            private readonly System.Collections.Generic.List<TriggerCommandEventArgs> _runs;

            public RecordingCommand(System.Collections.Generic.List<TriggerCommandEventArgs> runs)
            {
                _runs = runs;
            }

            public void Execute(object sender, TriggerCommandEventArgs args) => _runs.Add(args);
        }
    }
}
