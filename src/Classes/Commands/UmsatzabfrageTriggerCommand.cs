/*
 * Runs a bank transaction enquiry for one account each time a scheduler trigger fires. Execute
 * resolves the account from the trigger parameter and skips inactive, suspended or PIN-disabled
 * accounts. It marks the scheduler busy and calls DoUmsatzabfrage repeatedly while the user picks
 * Retry in an error dialog. A successful response is stored on the account, mapped into bookings
 * and persisted through KontoTickerData; a failed one updates the PIN state and raises balloon
 * messages. The flags for success and new bookings build up over the calls of one trigger run and
 * are acted on and reset only for the last or single parameter. The finally block then restarts
 * scheduling, clears the busy flag and drops the per-run notification service.
 */
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Kontoticker.LicenseServiceInterface;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services.Base.Helper;
using Rendazo.MeinGeld.Services.Base.Interfaces;
using Rendazo.MeinGeld.Services.Hinweise;
using Rendazo.MeinGeld.Services.LetsTradeInterface;
using Rendazo.MeinGeld.Services.LicenseAccess;
using Rendazo.UI.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LT5Banking.Response;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;
using LT5Banking;

namespace Rendazo.Kontoticker.Classes.Commands
{
    public class UmsatzabfrageTriggerCommand : ITriggerCommand
    {
        public static readonly string BubbleNeueDaten = "Neue Daten sind eingetroffen";

        private const string TextNochKeinePinVergeben = "Für das Konto \"{0}\" ist eine Pin-Eingabe erforderlich. Vorher ist keine Umsatzabfrage möglich.";
        /// <summary>
        /// Placeholders {2} and {4} receive Environment.NewLine, so the blob value is logged on its
        /// own line.
        /// </summary>
        private const string TextUmsatzabfrageStartet = "Umsatzabfrage für Konto(Kto.Nr.={0}; BLZ={1}) {2}mit Blob={3}{4} startet...";
        private const string TextUmsatzabfrageAusgesetzt = "Umsatzabfrage für Konto \"{0}\" ausgesetzt: Active {1}, Ausgesetzt {2}, PinDisabled {3}";
        private const string TextUmsatzabfrageKontoNull = "Umsatzabfrage.Execute: Konto is null; Ident {0}";
        private const string TextAnzahlBuchungenAbgerufen = "Es wurden {0} Buchungen abgerufen, davon {1} hinzugefügt oder geändert, {2} gelöscht";
        private const string TextKeineNeuenBuchungen = "Es wurden keine neuen oder geänderten Buchungen abgerufen";
        private const string TextFehlerUmsatzabfrage = "Fehler bei der Umsatzabfrage: {0}";
        private const string TextUmsatzabfrageRueckgabeNull = "Umsatzabfrage für Konto(Kto.Nr.={0}; BLZ={1}) {2}mit Blob={3}{4} lieferte NULL von LetsTrade";
        private const string TextExceptionUmsatzabfrage = "Bei der Umsatzabfrage für Konto \"{0}\" ist ein Ausnahmefehler aufgetreten:{1}\r\nUmsatzabfragen für dieses Konto werden ausgesetzt.";
        private const string BubbleFehlerhafteUmsatzabfrage = "Fehler bei Umsatzabfrage für Konto \"{0}\": {1}";
        private const string BubbleFehlerhaftePin = "Für das Konto \"{0}\" ist eine Pin-Eingabe erforderlich. Vorher ist keine Umsatzabfrage möglich.\r\n{1}";
        private const string TextBestandsabfrageStartet = "Bestandsabfrage für Konto(Kto.Nr.={0}; BLZ={1}) mit Typ {2} startet...";

        private readonly IKontoTickerEinstellungen _einstellungen;
        private readonly IUmsatzabfrage _umsatzabfrage;
        private readonly IBubbleMessageProvider _bubbleMessageProvider;
        /// <summary>
        /// Created anew at the start of each Execute and set to null in its finally block;
        /// DoUmsatzabfrage depends on it being set, so it must only be reached through Execute.
        /// </summary>
        private NotificationService _notificationService;
        /// <summary>
        /// Last logging state pushed to _umsatzabfrage; CheckLogging compares against it so the
        /// enquiry object is only notified when the state changes.
        /// </summary>
        private bool _loggingActive;
        /// <summary>
        /// These flags survive between Execute calls, so results from several parameters of one
        /// trigger run add up until the last or single parameter is handled.
        /// </summary>
        private bool _erfolgreicheAbfrage;
        private bool _neueBuchungen;
        private bool _neueAuftraege;

        /// <summary>
        /// When set, the finally block of Execute hands rescheduling to StartSchedulerAgain instead
        /// of restarting the scheduler with this command directly.
        /// </summary>
        public bool OnlyOneTime;

        public UmsatzabfrageTriggerCommand(IKontoTickerEinstellungen einstellungen, IBubbleMessageProvider bubbleMessageProvider, IUmsatzabfrage umsatzabfrage)
        {
            _loggingActive = false;
            _einstellungen = einstellungen;
            _bubbleMessageProvider = bubbleMessageProvider;
            _umsatzabfrage = umsatzabfrage;
            _erfolgreicheAbfrage = false;
            _neueBuchungen = false;
            _neueAuftraege = false;
        }

        public void Execute(object sender, TriggerCommandEventArgs args)
        {
            IKontoTickerKonto konto = null;
            // Starts true so the enquiry runs at least once; DoUmsatzabfrage resets it to false
            // unless the user chooses Retry.
            bool loop = true;
            _notificationService = new NotificationService(_einstellungen);
            try
            {
                // An early return still runs the finally block, so scheduling is restarted and the
                // busy flag is cleared even for a null parameter.
                if (args.Parameter == null)
                {
                    return;
                }
                string kontoIdent = args.Parameter.ToString();
                CheckLogging();
                konto = KontoTickerData.Instance.GetKontoClone(kontoIdent, true);
                // The null check comes first, so the short-circuit keeps konto.Kontakt from being
                // read on a null account.
                if (konto == null || konto.IsActive == false || konto.IstAusgesetzt == true || konto.Kontakt.PinDisabled == true)
                {
                    if (konto == null)
                    {
                        KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, TextUmsatzabfrageKontoNull, kontoIdent));
                    }
                    else
                    {
                        KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, TextUmsatzabfrageAusgesetzt, kontoIdent, konto.IsActive, konto.IstAusgesetzt, konto.Kontakt.PinDisabled));
                    }
                    return;
                }

                KontotickerLogging.Log(
                    string.Format(CultureInfo.InvariantCulture,
                        TextUmsatzabfrageStartet,
                        konto.Kontonummer,
                        konto.BLZ, Environment.NewLine, konto.Blob, Environment.NewLine));

                // kontoticker is now busy because of transaction-enquire
                SchedulerService.Instance.IsBusy = true;

                while (loop)
                {
                    DoUmsatzabfrage(konto, out loop);
                }
            }
            catch (Exception exception)
            {
                KontotickerLogging.Log(exception);
                // konto is still null if the failure happened before or during loading, which is
                // why "n/a" is substituted for the account name.
                string message = string.Format(CultureInfo.CurrentCulture, TextExceptionUmsatzabfrage, konto == null ? "n/a" : konto.Kontoname, exception.Message);
                _bubbleMessageProvider.SendMessage(message, BalloonIcon.Error);
                Message meldung = new Message(konto, message);
                KontoTickerData.Instance.UpdateMessage(meldung);
                if (konto != null)
                {
                    konto.IstAusgesetzt = true;
                    KontoTickerData.Instance.UpdateKonto(konto);
                }
            }
            finally
            {
                // Batch-end work runs once per trigger run: for the last parameter of several, or
                // for a single one.
                if (args.IsLastParameter || args.IsSingleParameter)
                {
                    var lizenzpruefung = new Lizenzpruefung();
                    // The licence warning is only shown as a balloon when no partner communication
                    // is available.
                    if (!lizenzpruefung.Pruefe())
                    {
                        if (KontotickerManager.Instance.CanCommunicateWithPartner == false)
                        {
                            _bubbleMessageProvider.SendMessage($"Es konnte keine gültige Produktlizenz gefunden werden.{Environment.NewLine}Bitte starten Sie {LicenseService.ProduktConfig.ApplikationsName} und überprüfen Sie dort Ihren Lizenzstatus.", BalloonIcon.Error);
                        }
                    }
                    if (_erfolgreicheAbfrage)
                    {
                        // The method group binds the current _notificationService instance when
                        // the delegate is created, so setting the field to null later in this
                        // finally block does not affect the delegate passed here.
                        RegisteredInstances.Resolve<ISwitchThread>().Execute(_notificationService.Send);
                        SendTransactionResponseDoneToMg();
                        if (_loggingActive)
                        {
                            _umsatzabfrage?.CheckLogging(_loggingActive);
                        }
                    }
                    // Reset whether or not the run succeeded, so the next batch starts clean.
                    _erfolgreicheAbfrage = false;

                    if (_neueBuchungen)
                    {
                        _bubbleMessageProvider.SendMessage(BubbleNeueDaten, BalloonIcon.Info, GeheZuBuchungen);
                        _neueBuchungen = false;
                    }

                    if (_neueAuftraege)
                    {
                        _neueAuftraege = false;
                    }
                }

                // With OnlyOneTime, rescheduling follows the rules in StartSchedulerAgain;
                // otherwise this command is simply started again.
                if (OnlyOneTime)
                {
                    StartSchedulerAgain(args);
                }
                else
                {
                    SchedulerService.Instance.Start(this);
                }
                // Cleared only after rescheduling, so the scheduler stays busy for the whole of
                // the run's cleanup.
                SchedulerService.Instance.IsBusy = false;
                _notificationService = null;
            }
        }

        /// <summary>
        /// If args is null, OnlyOneTime is reset and the interval command runs. For the last or
        /// single parameter, the interval command runs and OnlyOneTime is reset. For other
        /// parameters, this command is started again. A non-null args with a null Parameter changes
        /// nothing, and OnlyOneTime stays set. Exceptions are logged and swallowed, so the caller's
        /// finally block still clears the busy flag.
        /// </summary>
        private void StartSchedulerAgain(TriggerCommandEventArgs args)
        {
            try
            {
                if (args != null)
                {
                    if (args.Parameter != null)
                    {
                        if (args.IsLastParameter || args.IsSingleParameter)
                        {
                            KontoTickerCommands.StartUmsatzabfrageWithIntervallAndRemovePastCommand?.Execute(null);
                            OnlyOneTime = false;
                        }
                        else
                        {
                            SchedulerService.Instance.Start(this);
                        }
                    }
                }
                else
                {
                    OnlyOneTime = false;
                    KontoTickerCommands.StartUmsatzabfrageWithIntervallAndRemovePastCommand?.Execute(null);
                }
            }
            catch (Exception e)
            {
                KontotickerLogging.Log(e);
            }
        }

        /// <summary>
        /// Performs one enquiry. loop is reported back to Execute and becomes true only when
        /// ShowFehlerHinweis returns Retry. Exceptions are logged and swallowed here, so they never
        /// reach Execute's catch, and the account is not suspended by them.
        /// </summary>
        private void DoUmsatzabfrage(IKontoTickerKonto konto, out bool loop)
        {
            loop = false;
            IMovementResponse accountMovementsResponse = null;
            try
            {
                accountMovementsResponse = _umsatzabfrage.GetTransaction(konto);
                // A null response is only logged: no account state changes and the run is not
                // counted as successful.
                if (accountMovementsResponse == null)
                {
                    KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture,
                                                         TextUmsatzabfrageRueckgabeNull,
                                                         konto.Kontonummer,
                                                         konto.BLZ,
                                                         Environment.NewLine,
                                                         konto.Blob,
                                                         Environment.NewLine));
                    return;
                }

                // One timestamp is used for the stored response, the enquiry time and the
                // last-update time, so all of them agree.
                DateTime requestedDate = DateTime.Now;
                // Called for every non-null response; the first argument tells the notification
                // service whether the status was Failed.
                _notificationService.HandleErrorNotification(accountMovementsResponse.Status == BankingResponseResult.Failed, konto, accountMovementsResponse.Message);

                if (accountMovementsResponse.IsExecuted)
                {
                    // A successful enquiry proves the PIN works, so any earlier PIN block is
                    // lifted.
                    konto.Kontakt.PinValid = true;
                    konto.Kontakt.PinDisabled = false;
                    // Blob is the starting point of the next enquiry; an unchanged starting point
                    // means nothing new arrived, so no response is stored.
                    if (konto.Blob != accountMovementsResponse.NewStartingPoint)
                    {
                        DeleteResponsesIfNecessary(konto);
                        // The counter is increased before use, so ids grow strictly: with
                        // MaxResponseId 4, the new response gets id 5.
                        konto.MaxResponseId++;
                        konto.LtResponseList.Add(
                            new KontoTickerLtResponse
                            {
                                Grenztag = requestedDate,
                                Response = accountMovementsResponse.Serialize(),
                                ZeitpunktDerAbfrage = requestedDate,
                                ResponseId = konto.MaxResponseId,
                                BlobVorAbfrage = konto.Blob
                            });

                        // Materialized once so the persistence call and the counts below all see
                        // the same list without mapping again.
                        var buchungen = MapTransactionResponse(accountMovementsResponse, konto).ToList();

                        konto.LUAbfrage = requestedDate;
                        konto.LetzteAktualisierungAm = requestedDate;
                        konto.Blob = accountMovementsResponse.NewStartingPoint;
                        // Without a closing balance, the previous Endsaldo and SaldoVom are kept.
                        if (accountMovementsResponse.ClosingBalance != null)
                        {
                            konto.Endsaldo = accountMovementsResponse.ClosingBalance.Amount;
                            konto.SaldoVom = accountMovementsResponse.ClosingBalance.Timestamp;
                        }

                        KontoTickerData.Instance.UpdateUmsatzabfrage(konto, buchungen);

                        // Example: 5 bookings with 3 Create, 1 Update and 1 Delete log as 5
                        // retrieved, 4 added or changed and 1 deleted.
                        var neu = buchungen.Count(b => b.Action == BookingAction.Create || b.Action == BookingAction.Update);
                        var loeschen = buchungen.Count(b => b.Action == BookingAction.Delete);
                        KontotickerLogging.Log(RendazoLoggingCategory.Info, string.Format(CultureInfo.InvariantCulture, TextAnzahlBuchungenAbgerufen, buchungen.Count, neu, loeschen));

                        // Any booking, even a delete, makes the batch end with the new-data
                        // balloon.
                        if (buchungen.Any())
                        {
                            _neueBuchungen = true;
                        }
                    }
                    else
                    {
                        KontotickerLogging.Log(RendazoLoggingCategory.Info, TextKeineNeuenBuchungen);
                        konto.LetzteAktualisierungAm = requestedDate;
                        // Passing null bookings persists only the refreshed last-update time.
                        KontoTickerData.Instance.UpdateUmsatzabfrage(konto, null);
                    }

                    // Counted as success even when nothing was new, so partner notification and
                    // the done message still go out.
                    _erfolgreicheAbfrage = true;
                }
                else
                {
                    var pinFehler = CheckPinFehler(accountMovementsResponse.Message);
                    // Overwritten on every failed response, so a failure not recognised as a PIN
                    // error clears an earlier PIN block, and a PIN error makes Execute skip the
                    // account next time.
                    konto.Kontakt.PinDisabled = pinFehler;
                    KontoTickerData.Instance.UpdatePinData(konto.Kontakt);
                    if (accountMovementsResponse.Status == BankingResponseResult.PinRequired)
                    {
                        _bubbleMessageProvider.SendMessage(string.Format(CultureInfo.CurrentCulture, TextNochKeinePinVergeben, konto.Kontoname), BalloonIcon.Warning, GeheZuKonten);
                        KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, TextNochKeinePinVergeben, konto.Kontoname));
                    }
                    else
                    {
                        string meldung = accountMovementsResponse.Message;
                        KontotickerLogging.Log(RendazoLoggingCategory.Error, string.Format(CultureInfo.InvariantCulture, TextFehlerUmsatzabfrage, meldung));
                        if (pinFehler)
                        {
                            _bubbleMessageProvider.SendMessage(
                                string.Format(CultureInfo.CurrentCulture, BubbleFehlerhaftePin, konto.Kontoname, meldung),
                                BalloonIcon.Warning, GeheZuKonten);
                        }
                        else
                        {
                            _bubbleMessageProvider.SendMessage(
                                string.Format(CultureInfo.CurrentCulture, BubbleFehlerhafteUmsatzabfrage, konto.Kontoname, meldung), BalloonIcon.Warning);
                        }
                        // The retry/cancel dialog only appears while the popup window is visible;
                        // otherwise loop stays false and the run ends.
                        if (KontoTickerUtils.IsWindowVisible(KontotickerConstants.PopupWindowName))
                        {
                            ShowFehlerHinweis(
                                konto, pinFehler ? HinweisKonstanten.HKTSonstigerFehler : HinweisKonstanten.HKTAllgemeinerFehler, meldung, out loop);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                KontotickerLogging.Log(exception);
            }
        }

        /// <summary>
        /// Runs an outstanding-orders enquiry for each transaction type from ModifyTerminHelper and
        /// rebuilds LtBestandsabfrageList from the responses. It returns true when any type's
        /// response is new or differs from the stored one. Throws on a null account, and returns
        /// false without any change when the PIN is invalid or disabled.
        /// </summary>
        protected bool DoBestandsabfrage(IKontoTickerKonto konto)
        {
            if (konto == null)
            {
                throw new ArgumentNullException("konto");
            }

            if (konto.Kontakt.PinValid == false || konto.Kontakt.PinDisabled == true)
            {
                return false;
            }

            int aenderungen = 0;
            // A snapshot is taken before clearing, so each new response can be compared with the
            // previous one of the same type.
            List<IKontoTickerLtBestandabfrage> kopieBestand = konto.LtBestandsabfrageList.ToList();
            konto.LtBestandsabfrageList.Clear();

            var transactions = ModifyTerminHelper.GeTransactionTypes().ToList();
            // Once a Start or plain outstanding-orders type returns entries, its matching Change
            // type is skipped, but only if that Change type comes later in the enumeration.
            var processed = new List<TransactionType>();
            var data = string.Empty;
            foreach (var type in transactions)
            {
                if (processed.Contains(type))
                {
                    continue;
                }

                KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture,
                    TextBestandsabfrageStartet,
                    konto.Kontonummer,
                    konto.BLZ, type));

                string sCoWag = null;
                // The response is disposed at the end of each iteration; only its string form and
                // contact data are kept.
                using (var bestandsabfrageResponse = _umsatzabfrage.GetBestandsabfrage(konto, type, ref sCoWag))
                {
                    // A null response or entry list records nothing for that type, drops that
                    // type's old entry because the list was cleared, and counts as no change.
                    if (bestandsabfrageResponse?.EntryList != null)
                    {
                        if (type == TransactionType.StartChoreographyOutstandingOrdersEnquire)
                        {
                            processed.Add(TransactionType.ChangeChoreographyOutstandingOrdersEnquire);
                        }
                        else if (type == TransactionType.OutstandingOrdersEnquire)
                        {
                            processed.Add(TransactionType.ChangeOutstandingOrdersEnquire);
                        }

                        var response = new KontoTickerLtBestandsabfrage
                        {
                            Response = bestandsabfrageResponse.ToString(),
                            TransactionType = type,
                            ZeitpunktDerAbfrage = DateTime.Now
                        };
                        konto.LtBestandsabfrageList.Add(response);
                        // A type missing from the snapshot, or one with a different response
                        // string, counts as one change; identical strings count as none.
                        var entry = kopieBestand.FirstOrDefault(e => e.TransactionType == type);
                        if (entry == null || entry.Response != response.Response)
                        {
                            aenderungen++;
                        }

                        if (bestandsabfrageResponse.ContactChanged)
                        {
                            // If several types report a contact change, the last one in the
                            // enumeration wins.
                            data = bestandsabfrageResponse.ContactBlob;
                        }
                    }
                }
            }

            // The contact data is only overwritten when a non-empty blob was received; the flag
            // also tells UpdateBestandsabfrage whether the contact was touched.
            bool updateSelf = string.IsNullOrEmpty(data) == false;
            if (updateSelf)
            {
                konto.Kontakt.KontaktData = data;
            }

            KontoTickerData.Instance.UpdateBestandsabfrage(konto, updateSelf);
            return aenderungen > 0;
        }

        /// <summary>
        /// Takes the earliest Grenztag of the stored responses, falling back to the account's own
        /// Grenztag when there are none, so an empty list never clears anything. Example: account
        /// Grenztag on the 1st and earliest response on the 5th gives 1st &lt; 5th, so the bookings
        /// are cleared.
        /// </summary>
        private static void DeleteResponsesIfNecessary(IKontoTickerKonto konto)
        {
            var ltResponse = konto.LtResponseList.OrderBy(r => r.Grenztag).FirstOrDefault();
            var grenztag = ltResponse != null ? ltResponse.Grenztag : konto.Grenztag;
            if (konto.Grenztag < grenztag)
            {
                KontoTickerData.Instance.ClearBuchungen(konto);
            }
        }

        private void SendTransactionResponseDoneToMg()
        {
            // The done message is only sent while partner communication is available; otherwise it
            // is skipped silently.
            if (KontotickerManager.Instance.CanCommunicateWithPartner)
            {
                KontotickerManager.Instance.SendMessageFromKontoticker(KontotickerConstants.CommandsForCommunication.GetTransactionsDone, 10000u);
            }
        }

        /// <summary>
        /// Passes the account name and the message to the dialog as named parameters. Retry asks
        /// Execute to repeat the enquiry; Cancel suspends the account and persists that. Any other
        /// result leaves loop false and the account active.
        /// </summary>
        private void ShowFehlerHinweis(IKontoTickerKonto konto, int hinweisId, string text, out bool loop)
        {
            loop = false;
            HinweisProvider.SetParameter("Kontoname", konto.Kontoname);
            HinweisProvider.SetParameter("Meldung", text);

            var ret = HinweisProvider.Show(hinweisId);
            switch (ret)
            {
                case HinweisDialogResult.Retry:
                    loop = true;
                    break;
                case HinweisDialogResult.Cancel:
                    konto.IstAusgesetzt = true;
                    KontoTickerData.Instance.UpdateKonto(konto);
                    break;
            }
        }

        private void CheckLogging()
        {
            bool loggingActive = KontotickerLogging.IsLoggingAvailable();
            // The log level and the request-logging switch are applied on every call; only the
            // enquiry object's notification is limited to actual changes.
            DefaultLogging.LogLevel = loggingActive ? RendazoLogLevel.Debug : RendazoLogLevel.Info;
            RequestLetstradeAccess.LoggingEnabled = loggingActive;
            if (loggingActive == _loggingActive)
            {
                return;
            }

            _loggingActive = loggingActive;
            _umsatzabfrage?.CheckLogging(_loggingActive);
        }

        /// <summary>
        /// Balloon click callback that opens the popup on the bookings tab.
        /// </summary>
        private void GeheZuBuchungen(object obj)
        {
            KontenCommands.OpenPopupCommand.Execute(KontotickerConstants.BuchungenTabIndex);
        }

        /// <summary>
        /// Balloon click callback that opens the popup on the accounts tab.
        /// </summary>
        private void GeheZuKonten(object obj)
        {
            KontenCommands.OpenPopupCommand.Execute(KontotickerConstants.KontoTabIndex);
        }

        /// <summary>
        /// Appends one booking per bank entry to the given list, marked as not yet transferred and
        /// unread. Entries mapped with booked false are flagged Erwartet, meaning not yet booked.
        /// The account supplies the identifier and the currency symbol.
        /// </summary>
        private void MapTransactions(IList<IKontoTickerBuchung> kontoTickerBuchungen, IEnumerable<IBankBooking> bookings, IKontoTickerKonto konto, bool booked)
        {
            foreach (IBankBooking booking in bookings)
            {
                IKontoTickerBuchung buchung = new KontoTickerBuchung
                {
                    KontoIdent = konto.Ident,
                    BereitsUebertragen = false,
                    Gelesen = false,
                    Blz = booking.BankCode,
                    Kontonummer = booking.AccountNumber,
                    Valuta = booking.ValidityDate,
                    Empfaenger = booking.Name,
                    Betrag = booking.Amount,
                    WaehrungSymbol = konto.WaehrungSymbol,
                    Erwartet = booked == false,
                    Hash = booking.BookingIdentifier,
                    Action = booking.Action,
                    Vwz = booking.Purpose,
                    Grenztag = booking.Grenztag
                };
                kontoTickerBuchungen.Add(buchung);
            }
        }

        private IEnumerable<IKontoTickerBuchung> MapTransactionResponse(IMovementResponse accountMovementsResponse, IKontoTickerKonto konto)
        {
            IList<IKontoTickerBuchung> kontoTickerBuchungen = new List<IKontoTickerBuchung>();
            // Booked entries come first, ordered by value date, followed by the non-booked entries
            // in the order the response gives them.
            MapTransactions(kontoTickerBuchungen, accountMovementsResponse.BookedBookings.OrderBy(x => x.ValidityDate), konto, true);
            MapTransactions(kontoTickerBuchungen, accountMovementsResponse.NonBookedBookings, konto, false);
            return kontoTickerBuchungen;
        }

        /// <summary>
        /// Matches without regard to case through ToUpperInvariant. It returns true only when
        /// "(9800)" appears together with "PIN", "ANMELDUNG", "(9010)" or "(9942)". Example:
        /// "(9800) pin falsch" gives true, while "(9010)" alone gives false.
        /// </summary>
        private bool CheckPinFehler(string msg)
        {
            var upper = msg.ToUpperInvariant();
            if (upper.Contains("(9800)"))
            {
                if (upper.Contains("PIN") || upper.Contains("ANMELDUNG") || upper.Contains("(9010)") || upper.Contains("(9942)"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
