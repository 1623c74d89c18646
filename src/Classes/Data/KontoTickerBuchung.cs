/*
 * Holds one booking record (account, amount, text and status flags) and writes it to and reads it
 * back from a versioned tagged stream. A process-wide counter hands out booking IDs. Records read
 * from streams older than version 7 draw the next value from it. Records read with a stored ID
 * push the counter up, so later IDs stay above every loaded one. Serialize always writes the
 * version-8 layout, and Deserialize reads the same fields in the same order, leaving fields that
 * older versions lack at their current values.
 */
using System;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class KontoTickerBuchung : IKontoTickerBuchung, ISerializableData, IStreamWriterReaderSerializable
    {
        /// <summary>
        /// Highest booking ID issued or seen in this process; shared by all instances and guarded
        /// by LockObj.
        /// </summary>
        private static int _maxBuchungId;
        private static readonly object LockObj = new object();
        /// <summary>
        /// Written ahead of the fields; Deserialize compares the stored value against thresholds
        /// from 2 to 8 to decide which fields the stream contains.
        /// </summary>
        private const short StreamVersion = 8;

        /// <summary>
        /// Increments and then returns, so the first ID in a fresh process is 1 unless
        /// CheckMaxBuchungId has raised the counter first.
        /// </summary>
        public static int GetNextBuchungId()
        {
            lock (LockObj)
            {
                _maxBuchungId++;
                return _maxBuchungId;
            }
        }

        /// <summary>
        /// Only ever raises the counter: with a counter of 12, loading ID 7 leaves it at 12 and
        /// loading ID 20 moves it to 20, so the next GetNextBuchungId yields 21.
        /// </summary>
        private static void CheckMaxBuchungId(int buchungId)
        {
            lock (LockObj)
            {
                if (buchungId > _maxBuchungId)
                {
                    _maxBuchungId = buchungId;
                }
            }
        }

        internal void SetBuchungId()
        {
            BuchungId = GetNextBuchungId();
        }

        #region IKontoTickerBuchung Member

        public int BuchungId { get; set; }
        public string KontoIdent { get; set; }
        public string Kontoname { get; set; }
        public DateTime Valuta { get; set; }
        public DateTime EingetragenAm { get; set; }
        public string Blz { get; set; }
        public string Kontonummer { get; set; }
        public decimal Betrag { get; set; }
        public string WaehrungSymbol { get; set; }
        public string Empfaenger { get; set; }
        public string Vwz { get; set; }
        public bool Gelesen { get; set; }
        public bool BereitsUebertragen { get; set; }
        public bool Erwartet { get; set; }
        public bool SendMail { get; set; }
        public string Hash { get; set; }
        public BookingAction Action { get; set; }
        /// <summary>
        /// Set only by MemberwiseClone, so a deserialized or newly built record reports false.
        /// </summary>
        public bool IsClone { get; private set; }
        public DateTime Grenztag { get; set; }
        #endregion

        #region ISerializableData Member

        /// <summary>
        /// Resolves to the interface's type name, so every booking shares one group identifier
        /// whatever the concrete class.
        /// </summary>
        public string GroupTypeId => typeof (IKontoTickerBuchung).Name;

        #endregion

        #region MemberwiseClone

        /// <summary>
        /// Copies every field as is (a shallow copy) and marks only the copy with IsClone; the
        /// original is unchanged.
        /// </summary>
        public KontoTickerBuchung MemberwiseClone()
        {
            var clone = (KontoTickerBuchung)base.MemberwiseClone();
            clone.IsClone = true;
            return clone;
        }

        #endregion

        #region IStreamWriterReaderSerializable Members

        /// <summary>
        /// Tag names paired with each value in the stream; Name is read only from pre-version-8
        /// streams and is no longer written.
        /// </summary>
        private static class TagConstants
        {
            public const string Version = "Version";
            public const string GroupName = "KontoTickerBuchung";
            public const string BuchungId = "BuchungId";
            public const string Kontoname = "Kontoname";
            public const string Valuta = "Valuta";
            public const string Name = "Name";
            public const string Blz = "Blz";
            public const string Kontonummer = "Kontonummer";
            public const string Betrag = "Betrag";
            public const string WaehrungSymbol = "WaehrungSymbol";
            public const string Empfaenger = "Empfaenger";
            public const string Vwz = "Vwz";
            public const string Gelesen = "Gelesen";
            public const string BereitsUebertragen = "BereitsUebertragen";
            public const string Erwartet = "Erwartet";
            public const string SendMail = "SendMail";
            public const string Hash = "Hash";
            public const string EingetragenAm = "EingetragenAm";
            public const string Grenztag = "Grenztag";
            public const string KontoIdent = "KontoIdent";
            public const string MailWasSend = "MailWasSend";
        }

        /// <summary>
        /// Reads must follow the exact order of Serialize, and the version gates follow the order
        /// in which fields were added. For example, a version-5 stream supplies EingetragenAm,
        /// Grenztag, KontoIdent and MailWasSend but no BuchungId.
        /// </summary>
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            var version = reader.ReadInt16(TagConstants.Version);
            Kontoname = reader.ReadString(TagConstants.Kontoname);
            Valuta = reader.ReadDateTime(TagConstants.Valuta);
            // Streams older than version 8 hold an extra Name string here; it is read and
            // discarded to keep the reader aligned with the fields that follow.
            if (version < 8)
            {
                reader.ReadString(TagConstants.Name);
            }
            Blz = reader.ReadString(TagConstants.Blz);
            Kontonummer = reader.ReadString(TagConstants.Kontonummer);
            Betrag = reader.ReadDecimal(TagConstants.Betrag);
            WaehrungSymbol = reader.ReadString(TagConstants.WaehrungSymbol);
            Empfaenger = reader.ReadString(TagConstants.Empfaenger);
            Vwz = reader.ReadString(TagConstants.Vwz);
            Gelesen = reader.ReadBoolean(TagConstants.Gelesen);
            BereitsUebertragen = reader.ReadBoolean(TagConstants.BereitsUebertragen);
            Erwartet = reader.ReadBoolean(TagConstants.Erwartet);
            SendMail = reader.ReadBoolean(TagConstants.SendMail);
            Hash = reader.ReadString(TagConstants.Hash);
            if (version > 1)
            {
                EingetragenAm = reader.ReadDateTime(TagConstants.EingetragenAm);
            }
            if (version > 2)
            {
                Grenztag = reader.ReadDateTime(TagConstants.Grenztag);
            }
            if (version > 3)
            {
                KontoIdent = reader.ReadString(TagConstants.KontoIdent);
            }
            if (version > 4)
            {
                MailWasSend = reader.ReadBoolean(TagConstants.MailWasSend);
            }
            // Before version 7 no ID was stored, so one is drawn from the shared counter;
            // otherwise the stored ID is kept and the counter is raised to at least that value.
            if (version < 7)
            {
                SetBuchungId();
            }
            else
            {
                BuchungId = reader.ReadInt32(TagConstants.BuchungId);
                CheckMaxBuchungId(BuchungId);
            }
        }

        /// <summary>
        /// Stored as the last flag before the ID; streams before version 5 leave it unchanged.
        /// </summary>
        public bool MailWasSend { get; set; }

        /// <summary>
        /// The order of writes here defines the read order in Deserialize; BuchungId comes last,
        /// matching its late addition at version 7.
        /// </summary>
        public void Serialize(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            writer.Write(Kontoname, TagConstants.Kontoname);
            writer.Write(Valuta, TagConstants.Valuta);
            writer.Write(Blz, TagConstants.Blz);
            writer.Write(Kontonummer, TagConstants.Kontonummer);
            writer.Write(Betrag, TagConstants.Betrag);
            writer.Write(WaehrungSymbol, TagConstants.WaehrungSymbol);
            writer.Write(Empfaenger, TagConstants.Empfaenger);
            writer.Write(Vwz, TagConstants.Vwz);
            writer.Write(Gelesen, TagConstants.Gelesen);
            writer.Write(BereitsUebertragen, TagConstants.BereitsUebertragen);
            writer.Write(Erwartet, TagConstants.Erwartet);
            writer.Write(SendMail, TagConstants.SendMail);
            writer.Write(Hash, TagConstants.Hash);
            writer.Write(EingetragenAm, TagConstants.EingetragenAm);
            writer.Write(Grenztag, TagConstants.Grenztag);
            writer.Write(KontoIdent, TagConstants.KontoIdent);
            writer.Write(MailWasSend, TagConstants.MailWasSend);
            writer.Write(BuchungId, TagConstants.BuchungId);
            writer.WriteGroupEnd();
        }

        #endregion
    }
}
