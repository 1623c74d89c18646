/*
 * Represents one bank account with its bookings, its LtResponseList and its LtBestandsabfrageList,
 * and persists all of it through a tagged binary stream. Serialize always writes the newest
 * layout, version 13, while Deserialize reads the stored version first and then reads, skips or
 * defaults each later field, so the write order in Serialize and the read order in Deserialize
 * must stay aligned. UpdateBuchungen merges incoming bookings by their Action and Hash, and
 * ArchiveOutDatedData prunes responses and bookings older than a cutoff date. MustUpdateKonto
 * compares master data with another account, and MemberwiseClone yields a copy whose lists are
 * fresh and whose Kontakt is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.LetsTrade.Contracts;
using Rendazo.MeinGeld.Services.Base.Enums;
using Rendazo.Services.KontotickerWrapper.Umsatzabfrage;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class KontoTickerKonto : IKontoTickerKonto
    {
        // 06.10.2016 StreamVersion auf 11 hochgesetzt: Deserialisieren der zu ladenden Buchungen.
        // 06.01.2017 StreamVersion auf 12 hochgesetzt: Abspeichern und Laden von MaxResponseId 
        // 12.12.2017 StreamVersion auf 13 hochgesetzt: Abspeichern und Laden von LtBestandsabfrageList 
        private const short StreamVersion = 13;
        /// <summary>
        /// From this version on, bookings read from the stream are kept and the LtResponseList
        /// group is present; bookings of older versions are deserialized only to advance the
        /// stream.
        /// </summary>
        private const short Lt5StreamVersion = 11;

        /// <summary>
        /// Tag names passed with every value to the stream reader and writer; NaechsteAbfrage and
        /// IsEnable are used only when reading older versions, and Anzahl tags the booking count.
        /// </summary>
        private static class TagConstants
        {
            public const string Version = "Version";
            public const string GroupName = "KontoTickerKonto";
            public const string BLZ = "BLZ";
            public const string Bankname = "Bankname";
            public const string Kontonummer = "Kontonummer";
            public const string IBAN = "IBAN";
            public const string BIC = "BIC";
            public const string Kontoname = "Kontoname";
            public const string WaehrungSymbol = "WaehrungSymbol";
            public const string Endsaldo = "Endsaldo";
            public const string Buchungen = "Buchungen";
            public const string LUAbfrage = "LUAbfrage";
            public const string Abgleichverfahren = "Abgleichverfahren";
            public const string Zugang = "Zugang";
            public const string KontaktID = "KontaktID";
            public const string Blob = "Blob";
            public const string IsDepot = "IsDepot";
            public const string HBCIUnterkonto = "HBCIUnterkonto";
            public const string HBCIName = "HBCIName";
            public const string Waehrungskuerzel = "Waehrungskuerzel";
            public const string KontotypID = "KontotypID";
            public const string Kontotyp = "Kontotyp";
            public const string NaechsteAbfrage = "NaechsteAbfrage";
            public const string Meldungstext = "Meldungstext";
            public const string IsActive = "IsActive";
            public const string Anzahl = "Anzahl";
            public const string UseSepaUmsatzabfrage = "UseSepaUmsatzabfrage";
            public const string NewAccountTransactionSetResponsesCount = "NewAccountTransactionSetResponsesCount";
            public const string IsEnable = "IsEnable";
            public const string SaldoVom = "SaldoVom";
            public const string Grenztag = "Grenztag";
            public const string LetzteAktualisierungAm = "LetzteAktualisierungAm";
            public const string LtResponseCount = "LtResponseCount";
            public const string LtResponseList = "LtResponseList";
            public const string MaxResponseId = "MaxResponseId";
            public const string LtBestandsabfrageCount = "LtBestandsabfrageCount";
            public const string LtBestandsabfrageList = "LtBestandsabfrageList";            
        }

        /// <summary>
        /// A new instance starts active, not suspended and with empty lists, so Deserialize and
        /// UpdateBuchungen can add to the lists without null checks.
        /// </summary>
        public KontoTickerKonto()
        {
            IstAusgesetzt = false;
            IsActive = true;
            Buchungen = new List<IKontoTickerBuchung>();
            LtResponseList = new List<IKontoTickerLtResponse>();
            LtBestandsabfrageList = new List<IKontoTickerLtBestandabfrage>();
        }

        /// <summary>
        /// Set only on copies made by MemberwiseClone; instances built by the constructor keep
        /// false.
        /// </summary>
        public bool IsClone { get; private set; }

        /// <summary>
        /// Resolves Kontakt from the stored KontaktID after loading, taking the first contact with
        /// an equal id and leaving Kontakt null when none matches; a null kontakte makes
        /// FirstOrDefault throw.
        /// </summary>
        internal void FixupKontakt(IEnumerable<IKontoTickerKontakt> kontakte)
        {
            Kontakt = kontakte.FirstOrDefault(k => k.KontaktId == KontaktID);
        }

        internal void UpdateBuchungenGelesen(bool gelesen)
        {
            foreach (IKontoTickerBuchung buchung in Buchungen)
            {
                buchung.Gelesen = gelesen;
            }
        }

        /// <summary>
        /// Typed public copy that hides object.MemberwiseClone; it omits bookings and both response
        /// lists.
        /// </summary>
        public KontoTickerKonto MemberwiseClone()
        {
            return MemberwiseClone(false);
        }

        public KontoTickerKonto MemberwiseClone(bool mitBuchungen)
        {
            // base.MemberwiseClone copies field references, so the three lists and Kontakt would
            // be shared with the original; the next lines replace them so the clone can be changed
            // without touching this instance.
            KontoTickerKonto clone = (KontoTickerKonto) base.MemberwiseClone();
            clone.Buchungen = new List<IKontoTickerBuchung>();
            clone.LtResponseList = new List<IKontoTickerLtResponse>();
            clone.LtBestandsabfrageList = new List<IKontoTickerLtBestandabfrage>();
            clone.Kontakt = null;
            clone.IsClone = true;
            if (mitBuchungen)
            {
                // OfType copies only items of the concrete types, each through its own
                // MemberwiseClone; any other implementation of the list interfaces is left out of
                // the clone.
                foreach (var buchung in Buchungen.OfType<KontoTickerBuchung>())
                {
                    clone.Buchungen.Add(buchung.MemberwiseClone());
                }
                foreach (var response in LtResponseList.OfType<KontoTickerLtResponse>())
                {
                    clone.LtResponseList.Add(response.MemberwiseClone());
                }
                foreach (var response in LtBestandsabfrageList.OfType<KontoTickerLtBestandsabfrage>())
                {
                    clone.LtBestandsabfrageList.Add(response.MemberwiseClone());
                }
            }
            return clone;
        }

        public IKontoTickerKontakt Kontakt { get; internal set; }

        public List<IKontoTickerLtResponse> LtResponseList { get; private set; }
        public List<IKontoTickerLtBestandabfrage> LtBestandsabfrageList { get; private set; }

        /// <summary>
        /// Reads the count and then each booking in stream order. Every booking is deserialized to
        /// keep the stream position right, but below version 11 it is discarded; kept bookings take
        /// this account's Ident, so the fields Ident is built from must already have been read.
        /// </summary>
        private void ReadBuchungen(BStreamReader reader, short readVersion)
        {
            var count = reader.ReadInt32(TagConstants.Anzahl);
            for (var i = 0; i < count; i++)
            {
                var buchung = new KontoTickerBuchung();
                buchung.Deserialize(reader, readVersion);
                if (readVersion >= Lt5StreamVersion)
                {
                    buchung.KontoIdent = this.Ident;
                    Buchungen.Add(buchung);
                }
            }
        }

        /// <summary>
        /// Writes the count and then each booking, the order in which ReadBuchungen reads them
        /// back.
        /// </summary>
        private void WriteBuchungen(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.Buchungen);

            writer.Write(Buchungen.Count, TagConstants.Anzahl);
            foreach (var buchung in Buchungen)
            {
                buchung.Serialize(writer);
            }

            writer.WriteGroupEnd();
        }

        /// <summary>
        /// Merges incoming bookings by their Action: Add appends, Upsert replaces the booking with
        /// the same Hash at its position or appends, and Delete removes the first booking with the
        /// same Hash. Only KontoTickerBuchung items are handled; each gets this account's Ident,
        /// its name and one shared timestamp before it is stored.
        /// </summary>
        public void UpdateBuchungen(IList<IKontoTickerBuchung> buchungen)
        {
            // Evaluated once before the loop: if the account had no bookings at the start, every
            // Upsert in this batch is appended without a Hash lookup, even when two incoming
            // bookings share a Hash.
            bool isNewKonto = !Buchungen.Any();
            // One timestamp for the whole batch, so all bookings of one call carry the same
            // EingetragenAm.
            DateTime stichtag = DateTime.Now;
            foreach (KontoTickerBuchung buchung in buchungen.OfType<KontoTickerBuchung>())
            {
                buchung.KontoIdent = Ident;
                buchung.Kontoname = Kontoname;
                buchung.EingetragenAm = stichtag;
                switch (buchung.Action)
                {
                    case BookingAction.Add:
                        // Add does not look for an existing Hash, so the same booking sent twice
                        // as Add is stored twice.
                        buchung.SetBuchungId();
                        Buchungen.Add(buchung);
                        break;
                    case BookingAction.Upsert:
                        if (isNewKonto)
                        {
                            buchung.SetBuchungId();
                            Buchungen.Add(buchung);
                            break;
                        }
                        // Find returns null when no Hash matches, and IndexOf(null) then yields -1
                        // as long as Buchungen holds no null entry, which sends the booking to the
                        // append branch.
                        IKontoTickerBuchung existingBuchung = Buchungen.Find(i => i.Hash == buchung.Hash);
                        int index = Buchungen.IndexOf(existingBuchung);
                        if (index != -1)
                        {
                            Buchungen.RemoveAt(index);
                            // Die existierende Buchung authorisiert die neue! (SubId ist vom HBCI-Kernel nicht unterstützt und wird ggf. bei jeder Umsatzabfrage geändert.)
                            buchung.BuchungId = existingBuchung.BuchungId;
                            // An existing booking without a valid id (below 1) makes the
                            // replacement get a fresh id instead of inheriting it.
                            if (buchung.BuchungId < 1)
                            {
                                buchung.SetBuchungId();
                            }
                            // Inserten statt adden, damit Anzeige im Monitor mit korrekter Reihenfolge erfolgt.
                            Buchungen.Insert(index, buchung);
                        }
                        else
                        {
                            buchung.SetBuchungId();
                            Buchungen.Add(buchung);
                        }
                        break;
                    case BookingAction.Delete:
                        // Removes only the first booking with a matching Hash; an unknown Hash is
                        // ignored.
                        IKontoTickerBuchung buchungToDelete = Buchungen.Find(i => i.Hash == buchung.Hash);
                        if (buchungToDelete != null)
                        {
                            Buchungen.Remove(buchungToDelete);
                        }
                        break;
                }
            }
        }

        public string SaldoVomAsText
        {
            get
            {
                // Uses the current culture's short date pattern ("d"), so the text changes with
                // the culture settings.
                return SaldoVom.ToString("d", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Reads and discards the count-prefixed wrappers stored by versions 3 to 10; they are
        /// deserialized only so that the next field is read from the right position.
        /// </summary>
        private void ReadNewAccountTransactionSetResponses(BStreamReader reader)
        {
            var count = reader.ReadInt32(TagConstants.NewAccountTransactionSetResponsesCount);
            for (int i = 0; i < count; i++)
            {
                var wrapper = new NewAccountTransactionSetResponseWrapper();
                wrapper.Deserialize(reader);
            }
        }

        /// <summary>
        /// From version 12 the stored MaxResponseId comes first; for version 11 it keeps its
        /// current value, which is 0 on a new instance. Each response with ResponseId 0 is numbered
        /// by incrementing MaxResponseId, e.g. MaxResponseId 5 and two unnumbered responses gives
        /// them 6 and 7 and leaves MaxResponseId at 7.
        /// </summary>
        private void ReadLtResponseList(BStreamReader reader, short readVersion)
        {
            if (readVersion >= 12)
            {
                MaxResponseId = reader.ReadInt32(TagConstants.MaxResponseId);
            }
            var count = reader.ReadInt32(TagConstants.LtResponseCount);
            for (var i = 0; i < count; i++)
            {
                var ltResponse = new KontoTickerLtResponse();
                ltResponse.Deserialize(reader, readVersion);
                LtResponseList.Add(ltResponse);
                if (ltResponse.ResponseId == 0)
                {
                    MaxResponseId++;
                    ltResponse.ResponseId = MaxResponseId;
                }
            }
        }

        private void WriteLtResponseList(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.LtResponseList);

            // MaxResponseId precedes the count, the layout ReadLtResponseList expects from version
            // 12.
            writer.Write(MaxResponseId, TagConstants.MaxResponseId);
            writer.Write(LtResponseList.Count, TagConstants.LtResponseCount);
            foreach (var ltResponse in LtResponseList)
            {
                ltResponse.Serialize(writer);
            }

            writer.WriteGroupEnd();
        }

        /// <summary>
        /// This count-prefixed list exists only from stream version 13; each entry is deserialized
        /// with the stream's version.
        /// </summary>
        private void ReadLtBestandsliste(BStreamReader reader, short readVersion)
        {
            var count = reader.ReadInt32(TagConstants.LtBestandsabfrageCount);
            for (var i = 0; i < count; i++)
            {
                var ltBestandsabfrage = new KontoTickerLtBestandsabfrage();
                ltBestandsabfrage.Deserialize(reader, readVersion);
                LtBestandsabfrageList.Add(ltBestandsabfrage);
            }
        }

        private void WriteLtBestandsliste(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.LtBestandsabfrageList);
            writer.Write(LtBestandsabfrageList.Count, TagConstants.LtBestandsabfrageCount);
            foreach (var ltBestandsabfrage in LtBestandsabfrageList)
            {
                ltBestandsabfrage.Serialize(writer);
            }
            writer.WriteGroupEnd();
        }

        public string BLZ { get; set; }
        public string Bankname { get; set; }
        public string Kontonummer { get; set; }
        public string IBAN { get; set; }
        public string BIC { get; set; }
        public string Kontoname { get; set; }
        public string WaehrungSymbol { get; set; }
        public decimal Endsaldo { get; set; }
        /// <summary>
        /// Only MaxResponseId's neighbours in this class replace the list object (MemberwiseClone
        /// on copies); all other code changes its contents.
        /// </summary>
        public List<IKontoTickerBuchung> Buchungen { get; private set; }
        public DateTime LUAbfrage { get; set; } // ReSharper disable once InconsistentNaming
        public DateTime SaldoVom { get; set; }
        public DateTime LetzteAktualisierungAm { get; set; }
        public AbgleichVerfahren Abgleichverfahren { get; set; }
        public int Zugang { get; set; }
        public string KontaktID { get; set; }
        public string Blob { get; set; }
        public bool IsDepot { get; set; }
        public string HBCIUnterkonto { get; set; }
        public string HBCIName { get; set; }
        public string Waehrungskuerzel { get; set; }
        public int KontotypID { get; set; }
        public AccountType Kontotyp { get; set; }
        public DateTime Grenztag { get; set; }
        /// <summary>
        /// Set only by UpdateMeldungstext and Deserialize, which both keep HasMeldungen in step
        /// with it.
        /// </summary>
        public string Meldungstext { get; private set; }
        public bool HasMeldungen { get; set; }
        public bool IstAusgesetzt { get; set; }
        /// <summary>
        /// Highest ResponseId handed out so far; ReadLtResponseList increments it to number
        /// responses stored without an id.
        /// </summary>
        public int MaxResponseId { get; set; }

        /// <summary>
        /// Returns true at the first master-data difference with the other account, comparing
        /// strings culture-sensitively, where two nulls count as equal. IBAN, BIC, Endsaldo,
        /// SaldoVom, Grenztag, IsDepot, IsActive and the lists are not compared, so a change
        /// confined to them yields false.
        /// </summary>
        public bool MustUpdateKonto(IKontoTickerKonto kontoToCheck)
        {
            if (kontoToCheck == null)
            {
                throw new ArgumentNullException("kontoToCheck");
            }
            if (String.Compare(BLZ, kontoToCheck.BLZ, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(Bankname, kontoToCheck.Bankname, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(Kontonummer, kontoToCheck.Kontonummer, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(Kontoname, kontoToCheck.Kontoname, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(WaehrungSymbol, kontoToCheck.WaehrungSymbol, StringComparison.CurrentCulture) != 0) return true;
            if (LUAbfrage != kontoToCheck.LUAbfrage) return true;
            if (LetzteAktualisierungAm != kontoToCheck.LetzteAktualisierungAm) return true;
            if (Abgleichverfahren != kontoToCheck.Abgleichverfahren) return true;
            if (Zugang != kontoToCheck.Zugang) return true;
            if (String.Compare(KontaktID, kontoToCheck.KontaktID, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(Blob, kontoToCheck.Blob, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(HBCIUnterkonto, kontoToCheck.HBCIUnterkonto, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(HBCIName, kontoToCheck.HBCIName, StringComparison.CurrentCulture) != 0) return true;
            if (String.Compare(Waehrungskuerzel, kontoToCheck.Waehrungskuerzel, StringComparison.CurrentCulture) != 0) return true;
            if (KontotypID != kontoToCheck.KontotypID) return true;
            if (Kontotyp != kontoToCheck.Kontotyp) return true;
            if (IstAusgesetzt != kontoToCheck.IstAusgesetzt) return true;

            return false;
        }

        public void UpdateMeldungstext(IList<IMessage> meldungen)
        {
            // A null or empty list clears the text; otherwise only the count is used, e.g. one
            // message gives "1 Meldung" and three give "3 Meldungen".
            if (meldungen == null || meldungen.Any() == false)
            {
                Meldungstext = "";
                HasMeldungen = false;
                return;
            }
            int anzahlMeldungen = meldungen.Count;
            Meldungstext = anzahlMeldungen == 1 ? "1 Meldung" : anzahlMeldungen + " Meldungen";
            HasMeldungen = true;
        }

        /// <summary>
        /// Computed on every read from IBAN, Kontonummer passed through
        /// KontoTickerUtils.GetAccountnumberWithoutZeros, BLZ, HBCIUnterkonto, Kontotyp,
        /// Waehrungskuerzel and KontaktID. Bookings store the value as KontoIdent, so changing any
        /// of these fields later leaves existing bookings with the old value.
        /// </summary>
        public string Ident
        {
            get
            {
                return KontoTickerUtils.GetIdent(IBAN, KontoTickerUtils.GetAccountnumberWithoutZeros(Kontonummer), BLZ, HBCIUnterkonto, Kontotyp, Waehrungskuerzel, KontaktID);
            }
        }

        public bool IsActive { get; set; }

        /// <summary>
        /// Prunes data older than stichTag by calendar date. The cutoff first moves back to the
        /// earliest Grenztag of a booking not yet transferred, so no such booking is removed; e.g.
        /// stichTag on day 10 with untransferred bookings on days 4 and 7 moves the cutoff to day
        /// 4. Responses before the cutoff are then dropped with all bookings of the same Grenztag,
        /// and finally every remaining booking before the cutoff.
        /// </summary>
        public void ArchiveOutDatedData(DateTime stichTag)
        {
            // Buchungen außerhalb des Archiv-Zeitraums und Responses vor Stichtag werden nicht beachtet, d. h. nicht in die temp-Datei kopiert

            // Gibt es Buchungen vor dem Stichtag, die noch nicht in MGU übetragen wurden? -> dann nach vorne angleichen
            var possibleBuchungsLocks = Buchungen.Where(b => b.Grenztag.Date < stichTag.Date && b.BereitsUebertragen == false).Select(b => b.Grenztag.Date).Distinct().OrderBy(d => d).ToList();
            if (possibleBuchungsLocks.Any())
            {
                // The dates are sorted ascending, so First is the earliest one, and because each
                // is before stichTag the cutoff can only move backwards.
                stichTag = possibleBuchungsLocks.First();
            }

            // Entferne kurzlebigen Response-Datensätze außerhalb des Archiv-Zeitraums
            var deleteCandidates = LtResponseList.Where(b => b.Grenztag.Date < stichTag.Date).ToList();
            if (deleteCandidates.Count >= 1)
            {
                RemoveDeleteCandidatesAndRelatedBuchungen(deleteCandidates);
            }

            RemoveOrphanedBuchungen(stichTag);
        }

        private void RemoveOrphanedBuchungen(DateTime stichTag)
        {
            // Matches are copied to a list first, because removing from Buchungen while
            // enumerating the Where query would throw.
            var orphanedBuchungen = Buchungen.Where(b => b.Grenztag.Date < stichTag.Date).ToList();
            foreach (var buchung in orphanedBuchungen)
            {
                Buchungen.Remove(buchung);                
            }
        }

        /// <summary>
        /// For each expired response, removes every booking whose Grenztag has the same date and
        /// then the response itself; deleteCandidates is a separate list, so LtResponseList can be
        /// changed inside the loop.
        /// </summary>
        private void RemoveDeleteCandidatesAndRelatedBuchungen(List<IKontoTickerLtResponse> deleteCandidates)
        {
            foreach (var response in deleteCandidates)
            {
                var relatedBuchungen = Buchungen.Where(b => b.Grenztag.Date == response.Grenztag.Date).ToList();
                foreach (var buchung in relatedBuchungen)
                {
                    Buchungen.Remove(buchung);
                }
                LtResponseList.Remove(response);
            }
        }

        #region IAccessAccount

        /// <summary>
        /// The IAccessAccount properties map the German-named fields onto English names and hold no
        /// state of their own.
        /// </summary>
        public string AccountNumber
        {
            get
            {
                return Kontonummer;
            }
        }

        public string BankCode
        {
            get
            {
                return BLZ;
            }
        }

        public string Currency
        {
            get
            {
                return Waehrungskuerzel;
            }
        }

        public string ProductName
        {
            get
            {
                return HBCIName;
            }
        }

        public string Displayname
        {
            get
            {
                return Kontoname;
            }
        }

        public string SubAccountCharacteristic
        {
            get
            {
                return HBCIUnterkonto;
            }
        }

        public int AccessType
        {
            get
            {
                return Zugang;
            }
        }

        public AccountType AccountType
        {
            // Casts the stored KontotypID, not the separately stored Kontotyp, so the two can
            // differ.
            get { return (AccountType)KontotypID; }

        }

        /// <summary>
        /// Null until FixupKontakt finds a match, and null on a fresh clone.
        /// </summary>
        public IBankContact BankContact
        {
            get { return Kontakt; }
        }

        public string GroupTypeId
        {
            // Name of the interface type, "IKontoTickerKonto", the same for every implementing
            // class.
            get { return typeof(IKontoTickerKonto).Name; }
        }

        #endregion


        #region ISerializable Members

        /// <summary>
        /// Reads fields in the order Serialize writes them, starting with the version number.
        /// Fields added in later versions are read only when the stored version is high enough, and
        /// retired ones are still read so that later fields start at the right position.
        /// </summary>
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // Every conditional read below depends on this value; a version 13 stream contains all
            // groups.
            var readVersion = reader.ReadInt16(TagConstants.Version);
            BLZ = reader.ReadString(TagConstants.BLZ);
            Bankname = reader.ReadString(TagConstants.Bankname);
            Kontonummer = reader.ReadString(TagConstants.Kontonummer);
            IBAN = reader.ReadString(TagConstants.IBAN);
            BIC = reader.ReadString(TagConstants.BIC);
            Kontoname = reader.ReadString(TagConstants.Kontoname);
            WaehrungSymbol = reader.ReadString(TagConstants.WaehrungSymbol);
            Endsaldo = reader.ReadDecimal(TagConstants.Endsaldo);
            LUAbfrage = reader.ReadDateTime(TagConstants.LUAbfrage);
            Abgleichverfahren = (AbgleichVerfahren)reader.ReadInt32(TagConstants.Abgleichverfahren);
            Zugang = reader.ReadInt32(TagConstants.Zugang);
            KontaktID = reader.ReadString(TagConstants.KontaktID);
            Blob = reader.ReadString(TagConstants.Blob);
            IsDepot = reader.ReadBoolean(TagConstants.IsDepot);
            HBCIUnterkonto = reader.ReadString(TagConstants.HBCIUnterkonto);
            HBCIName = reader.ReadString(TagConstants.HBCIName);
            Waehrungskuerzel = reader.ReadString(TagConstants.Waehrungskuerzel);
            KontotypID = reader.ReadInt32(TagConstants.KontotypID);
            Kontotyp = (AccountType)reader.ReadInt32(TagConstants.Kontotyp);
            // ReSharper disable once InvertIf
            if (readVersion < 5)
            {
                reader.ReadDateTime(TagConstants.NaechsteAbfrage); // nicht mehr benötigtes Attribut -> Aufruf allein um Stream weiterzusetzen
            }

            Meldungstext = reader.ReadString(TagConstants.Meldungstext);
            // HasMeldungen is not stored but derived: a non-empty text means messages exist.
            HasMeldungen = !string.IsNullOrEmpty(Meldungstext);
            // ReSharper disable once InvertIf
            if (readVersion < 6)
            {
                reader.ReadBoolean(TagConstants.IsActive); // nicht mehr benötigtes Attribut -> Aufruf allein um Stream weiterzusetzen
            }

            // Buchungen aus MGU 5 nur mit Buchungschlüssel einlesen
            Buchungen.Clear();
            // ReSharper disable once InvertIf
            if (readVersion > 1)
            {
                // Bookings are present from version 2; for versions 2 to 10 they are read but not
                // kept.
                ReadBuchungen(reader, readVersion);
            }

            // 04.04.2013: NewAccountTransactionSetResponses sind nicht mehr erforderlich. Lediglich zum Stream weiterspringen einlesen. Speicher- und stream-technisch wird zukünftig darauf verzichtet.
            if (readVersion > 2 && readVersion < 11)
            {
                ReadNewAccountTransactionSetResponses(reader);
            }

            // IsActive is stored from version 4, under the tag IsEnable before version 6; older
            // streams leave it at its current value, true on a new instance.
            if (readVersion > 3)
            {
                if (readVersion < 6)
                {
                    IsActive = reader.ReadBoolean(TagConstants.IsEnable);
                }
                else
                {
                    IsActive = reader.ReadBoolean(TagConstants.IsActive);
                }
            }

            // Up to version 6 SaldoVom falls back to LUAbfrage, and up to version 8
            // LetzteAktualisierungAm falls back to SaldoVom, so a version 5 stream gets LUAbfrage
            // for both.
            if (readVersion > 6)
            {
                SaldoVom = reader.ReadDateTime(TagConstants.SaldoVom);
            }
            else
            {
                SaldoVom = LUAbfrage;
            }

            if (readVersion > 7)
            {
                // Grenztag is stored from version 8; older streams leave it at its current value.
                Grenztag = reader.ReadDateTime(TagConstants.Grenztag);
            }

            if (readVersion > 8)
            {
                LetzteAktualisierungAm = reader.ReadDateTime(TagConstants.LetzteAktualisierungAm);
            }
            else
            {
                LetzteAktualisierungAm = SaldoVom;
            }
            if (readVersion > 9)
            {
                reader.ReadBoolean(TagConstants.UseSepaUmsatzabfrage); // nicht mehr benötigtes Attribut -> Aufruf allein um Stream weiterzusetzen
            }

            // LtResponseList is read from version 11 and LtBestandsabfrageList from version 13;
            // entries are appended to the current lists, which are not cleared first.
            if (readVersion >= Lt5StreamVersion)
            {
                ReadLtResponseList(reader, readVersion);
            }
            if (readVersion >= 13)
            {
                ReadLtBestandsliste(reader, readVersion);
            }
        }

        /// <summary>
        /// Always writes the version 13 layout inside a KontoTickerKonto group, so every write here
        /// must stay in the same order as the reads in Deserialize, and later fields are read there
        /// only behind a check on the version number.
        /// </summary>
        public void Serialize(BStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            writer.Write(BLZ, TagConstants.BLZ);
            writer.Write(Bankname, TagConstants.Bankname);
            writer.Write(Kontonummer, TagConstants.Kontonummer);
            writer.Write(IBAN, TagConstants.IBAN);
            writer.Write(BIC, TagConstants.BIC);
            writer.Write(Kontoname, TagConstants.Kontoname);
            writer.Write(WaehrungSymbol, TagConstants.WaehrungSymbol);
            writer.Write(Endsaldo, TagConstants.Endsaldo);
            writer.Write(LUAbfrage, TagConstants.LUAbfrage);
            writer.Write((int)Abgleichverfahren, TagConstants.Abgleichverfahren);
            writer.Write(Zugang, TagConstants.Zugang);
            writer.Write(KontaktID, TagConstants.KontaktID);
            writer.Write(Blob, TagConstants.Blob);
            writer.Write(IsDepot, TagConstants.IsDepot);
            writer.Write(HBCIUnterkonto, TagConstants.HBCIUnterkonto);
            writer.Write(HBCIName, TagConstants.HBCIName);
            writer.Write(Waehrungskuerzel, TagConstants.Waehrungskuerzel);
            writer.Write(KontotypID, TagConstants.KontotypID);
            writer.Write((int)Kontotyp, TagConstants.Kontotyp);
            // HasMeldungen is not written; Deserialize rebuilds it from this text.
            writer.Write(Meldungstext, TagConstants.Meldungstext);

            // Bookings sit between Meldungstext and IsActive, matching the read order in
            // Deserialize.
            WriteBuchungen(writer);

            writer.Write(IsActive, TagConstants.IsActive);
            writer.Write(SaldoVom, TagConstants.SaldoVom);
            writer.Write(Grenztag, TagConstants.Grenztag);
            writer.Write(LetzteAktualisierungAm, TagConstants.LetzteAktualisierungAm);
            writer.Write(true, TagConstants.UseSepaUmsatzabfrage); // da mit MGU 5.5 das Flag faktisch immer auf true gesetzt wird, soll es mit 5.4 so beschrieben werden. (StreamVersion prüfen!)

            // MaxResponseId is written inside this group, as readers from version 12 expect.
            WriteLtResponseList(writer);
            WriteLtBestandsliste(writer);

            writer.WriteGroupEnd();
        }

        #endregion ISerializable Members

    }
}
