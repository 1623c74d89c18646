using System;
using System.Collections.Generic;
using LT5Banking.Response;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services.Base.Enums;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Interfaces
{
    public interface IKontoTickerKonto : IAccessAccount, ISerializableData
    {
        /// <summary>
        /// Equality key used by CompareAccounts and by matching messages to accounts.
        /// </summary>
        string Ident { get; }
        bool IsClone { get; }
        bool IsActive { get; set; }
        bool IstAusgesetzt { get; set; }
        IKontoTickerKontakt Kontakt { get; }
        string BLZ { get; set; }
        string Bankname { get; set; }
        string Kontonummer { get; set; }
        string IBAN { get; set; }
        string Kontoname { get; set; }
        string WaehrungSymbol { get; set; }
        decimal Endsaldo { get; set; }
        /// <summary>
        /// Filled only on clones requested with bookings, as NotificationService does.
        /// </summary>
        List<IKontoTickerBuchung> Buchungen { get; }
        DateTime LUAbfrage { get; set; }
        DateTime SaldoVom { get; set; }
        string SaldoVomAsText { get; }
        DateTime LetzteAktualisierungAm { get; set; }
        AbgleichVerfahren Abgleichverfahren { get; set; }
        int Zugang { get; set; }
        string KontaktID { get; set; }
        string Blob { get; set; }
        string HBCIUnterkonto { get; set; }
        string HBCIName { get; set; }
        string Waehrungskuerzel { get; set; }
        int KontotypID { get; set; }
        AccountType Kontotyp { get; set; }
        DateTime Grenztag { get; set; }
        string Meldungstext { get; }
        int MaxResponseId { get; set; }
        List<IKontoTickerLtResponse> LtResponseList { get; }
        List<IKontoTickerLtBestandabfrage> LtBestandsabfrageList { get; }

        void UpdateMeldungstext(IList<IMessage> meldungen);

        void UpdateBuchungen(IList<IKontoTickerBuchung> buchungen);

        void ArchiveOutDatedData(DateTime stichTag);
    }

    public interface IKontoTickerBuchung : ISerializableData
    {
        /// <summary>
        /// Compared only when both bookings have a value above 0. Otherwise Hash decides equality.
        /// </summary>
        int BuchungId { get; set; }
        string KontoIdent { get; set; }
        string Kontoname { get; set; }
        DateTime Valuta { get; set; }
        string Empfaenger { get; set; }
        /// <summary>
        /// The sign selects the threshold: positive is incoming, zero or negative is outgoing.
        /// </summary>
        decimal Betrag { get; set; }
        string WaehrungSymbol { get; set; }
        string Vwz { get; set; }
        bool Gelesen { get; set; }
        bool BereitsUebertragen { get; set; }
        /// <summary>
        /// Working flag set by the notification check. MailWasSend is the persisted record that
        /// stops a second mail.
        /// </summary>
        bool SendMail { get; set; }
        bool MailWasSend { get; set; }
        string Hash { get; set; }
        /// <summary>
        /// Bookings with any value other than NotSet are never mailed.
        /// </summary>
        BookingAction Action { get; set; }
        bool IsClone { get; }
        DateTime Grenztag { get; set; }
    }

    public interface IKontoTickerKontakt : IBankContact, ISerializableData
    {
        string KontaktId { get; set; }
        string Pin { get; set; }
        string KontaktData { get; set; }
        bool StorePin { get; set; }
        bool PinValid { get; set; }
        bool PinDisabled { get; set; }
        bool IsClone { get; }
    }

    public interface IKontoTickerKontakte : IEnumerable<IKontoTickerKontakt>, ISerializableData
    {
        IKontoTickerKontakt Add(IKontoTickerKontakt kontakt);

        void Remove(IKontoTickerKontakt kontakt);
    }

    public interface IKontoTickerKonten : IEnumerable<IKontoTickerKonto>, ISerializableData
    {
        IKontoTickerKonto Add(IKontoTickerKonto konto);

        void Remove(IKontoTickerKonto konto);
    }

    public interface IKontoTickerKennwort : ISerializableData
    {
        string Kennwort { get; set; }
        bool KennwortNutzen { get; set; }
        bool VonMeinGeldUebernommen { get; set; }
        bool KennwortVorhanden { get; }

        void SetPlain(string kennwort);

        bool VerifyPlain(string data);

        bool Verify(string hash);
    }

    public interface IKontoTickerTechDb : ISerializableData
    {
        string TechDb { get; set; }
    }

    public interface IKontoTickerLtResponse : ISerializableData
    {
        DateTime Grenztag { get; }
        int ResponseId { get; }
        bool IsClone { get; }
    }

    public interface IKontoTickerLtBestandabfrage : ISerializableData
    {
        string Response { get; }
        TransactionType TransactionType { get; }
    }

    public interface IMessage
    {
        string Text { get; }
        IKontoTickerKonto Account { get; set; }
        /// <summary>
        /// Number of occurrences. It decides whether a repeated error is mailed again.
        /// </summary>
        int Count { get; set; }
        DateTime FirstOccur { get; }
        DateTime LastOccur { get; set; }
    }

    public interface IMessageCollection : ISerializableData
    {
    }

    public interface IMeinGeldNachricht : ISerializableData
    {
        int Nachricht { get; }
        SerializableDataWithFactory Data { get; }
    }

    public interface IKontoTickerFileCommand
    {
        void ProcessCommand();
    }

    public interface IPasswordProvider
    {
        string QueryPassword(bool vonMgUebernommen);

        string CreatePassword(IKontoTickerKennwort kennwort);
    }

    public interface IUmsatzabfrage
    {
        IMovementResponse GetTransaction(IKontoTickerKonto konto);

        IOrderResponse GetBestandsabfrage(IKontoTickerKonto konto, TransactionType type, ref string coWag);

        void CheckLogging(bool loggingActive);
    }

    public interface IPinHelper
    {
        void RaisePinChangingEvent(bool changing);
    }

    public interface IKontoTickerEinstellungen
    {
        event EventHandler<EventArgs> IntervallChanged;

        int Intervall { get; set; }
        bool UmsatzabfrageAussetzen { get; set; }
        int ArchivPeriodDays { get; set; }
        int MaxBackupCount { get; set; }
        int MinutesBetweenBackups { get; set; }
        string EmailAdresse { get; set; }
        bool EmailBenachrichtigungAktivieren { get; set; }
        /// <summary>
        /// Also changes the delay before the mail check, from 5 seconds to 2 minutes.
        /// </summary>
        bool BenachrichtigungFuerNeue { get; set; }
        bool EndsaldoAufnehmen { get; set; }
        /// <summary>
        /// When true, the thresholds below apply as inclusive minimums of the absolute amount.
        /// </summary>
        bool NurBenachrichtigenWennGrenzeUeberschritten { get; set; }
        decimal ZahlungseingangAb { get; set; }
        decimal ZahlungsausgangAb { get; set; }
        bool BeiFehlerBenachrichtigen { get; set; }
        bool FuerJedeWiederholung { get; set; }
        bool BeimWegfallBenachrichtigen { get; set; }
        string SmtpServer { get; set; }
        int SmtpPort { get; set; }
        string SmtpUsername { get; set; }
        string SmtpPassword { get; set; }
        /// <summary>
        /// Read-only. It decides between direct SMTP and the add-on.
        /// </summary>
        bool UseSmtpServer { get; }

        bool CheckIncludeDeprecatedMailFooter(DateTime today);

        FileOpenResult Load();

        void Save();
    }

    public interface IKontoTickerData : IStreamWriterReaderSerializable
    {
        event KontoTickerDataChangedEventHandler DataChanged;

        string TechDb { get; set; }

        void OnStartup();

        IList<IKontoTickerKonto> GetKontenClone();

        IList<IKontoTickerKonto> GetKontenClone(bool mitBuchungen);

        IKontoTickerKonto GetKontoClone(string ident, bool mitBuchungen);

        IList<IKontoTickerKontakt> GetKontakteClone();

        IList<IKontoTickerBuchung> GetBuchungenClone();

        IList<IMessage> GetMessagesClone();

        IKontoTickerKennwort GetKennwortClone();

        void ClearAllMessages();

        void ClearMessages(IKontoTickerKonto konto);

        void RemoveMessage(IMessage message);

        IMessage UpdateMessage(IMessage message);

        void UpdateUmsatzabfrage(IKontoTickerKonto konto, List<IKontoTickerBuchung> buchungen);

        void UpdateBestandsabfrage(IKontoTickerKonto konto, bool updateKontakt);

        void RemoveKontakt(IKontoTickerKontakt kontakt);

        void UpdateKontaktData(IKontoTickerKontakt kontakt);

        void UpdatePinData(IKontoTickerKontakt kontakt);

        void UpdateKontoAndKontaktId(IKontoTickerKonto konto);

        void UpdateKonto(IKontoTickerKonto konto);

        void UpdateBuchungen();

        /// <summary>
        /// Passing false lets a caller update many bookings and raise a single event afterwards
        /// through UpdateBuchungen.
        /// </summary>
        void UpdateBuchungBereitsUebertragen(IKontoTickerBuchung buchung, bool triggerEvent);

        /// <summary>
        /// Called after the mail was handed over, with the bookings flagged SendMail.
        /// </summary>
        void UpdateBuchungenMailWasSend(List<IKontoTickerBuchung> mailsToSendFor);

        void UpdateKennwort(IKontoTickerKennwort kennwort);

        void DeleteAndFixupKontakte();

        void AddKontakt(IKontoTickerKontakt kontakt);

        void AddKonto(IKontoTickerKonto konto);

        void RemoveKonto(IKontoTickerKonto konto);

        void ArchiveOutDatedData(DateTime stichTag);

        void ClearBuchungen(IKontoTickerKonto konto);

        void SynchronizeAccounts(IList<IKontoTickerKonto> ktKontenFromMg, IList<IKontoTickerKontakt> ktKontakteFromMg, IKontoTickerKennwort ktKennwortFromMg);
    }

    public enum KontoTickerDataChangedType
    {
        Konto,
        Buchung,
        Kontakt,
        Message,
        Kennwort,
        TechDb,
        Bestandsabfrage,
        Kontoverwaltung
    }

    public class KontoTickerDataChangedEventArgs : EventArgs
    {
        public KontoTickerDataChangedEventArgs(List<KontoTickerDataChangedType> types)
        {
            Types = types;
        }

        /// <summary>
        /// One event may report several kinds of change at once.
        /// </summary>
        public List<KontoTickerDataChangedType> Types { get; }
    }

    public delegate void KontoTickerDataChangedEventHandler(object sender, KontoTickerDataChangedEventArgs e);

    public enum FileOpenResult
    {
        Ok,
        /// <summary>
        /// Success is an alias of Ok with the same value, so a switch can list only one of them.
        /// </summary>
        Success = Ok,
        NotFound,
        FileNotExists,
        Locked,
        PasswordMissing,
        DataCorrupt,
        InvalidVersion,
        InvalidFile,
        InvalidFileVersion,
        Exceptional
    }

    public class KontoTickerAddCloneException : Exception
    {
        /// <summary>
        /// The message always gets a fixed German prefix.
        /// </summary>
        public KontoTickerAddCloneException(string message)
            : base("Ein Klon kann nicht hinzugefügt werden: " + message)
        {
        }
    }

    public class KontoTickerObjectNotFoundException : Exception
    {
        public KontoTickerObjectNotFoundException(string message)
            : base(message)
        {
        }
    }
}
