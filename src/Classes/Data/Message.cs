using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    /// <summary>
    /// Hier werden die Meldungen behandelt.
    /// Bei gleichen Meldungen wird jeweils nur eine Meldung angezeigt.
    /// Der Count sagt dann nur, wie oft die gleiche Meldung eingehen ist.
    /// </summary>
    public class Message : IMessage, IStreamWriterReaderSerializable
    {
        private static class TagConstants
        {
            public const string Version = "Version";
            public const string GroupName = "Message";

            public const string Text = "Text";
            public const string AccountIdent = "AccountIdent";
            public const string Count = "Count";
            public const string FirstOccur = "FirstOccur";
            public const string LastOccur = "LastOccur";
            public const string Occur = "Occur";
            public const string Send = "Send";
        }

        private const short streamVersion = 2;

        /// <summary>
        /// This leaves Count at 0 and both dates at DateTime.MinValue until Deserialize fills them.
        /// </summary>
        internal Message()
        {
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="account">Konto</param>
        /// <param name="text">Text</param>
        public Message(IKontoTickerKonto account, string text)
        {
            // A new message counts as one occurrence, so its first and last occurrence share the
            // same local timestamp.
            FirstOccur = DateTime.Now;
            LastOccur = FirstOccur;
            Account = account;
            Text = text;
            Count = 1;
        }

        /// <summary>
        /// Text der Meldung
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Konto bei dem die Meldung auftrat
        /// </summary>
        public IKontoTickerKonto Account { get; set; }
        /// <summary>
        /// Anzahl wie oft die Meldung eingegangen ist
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Zeitpunkt des ersten auftretens
        /// </summary>
        public DateTime FirstOccur { get; set; }
        /// <summary>
        /// Zeitpunkt des letzten auftretens
        /// </summary>
        public DateTime LastOccur { get; set; }
        /// <summary>
        /// wurde Meldung versendet
        /// </summary>
        public bool Send { get; set; }
        /// <summary>
        /// Ident des Kontos zum Fixup beim Deserialisieren
        /// </summary>
        public string AccountIdent { get; private set; }


        /// <summary>
        /// Meldung ist nur ein Klon
        /// </summary>
        public bool IsClone { get; private set; }

        /// <summary>
        /// Die Meldung als Klonen
        /// -> Die Meldung ist nie einem Konto zugeordnet
        /// -> Die Meldung ist als Kopie gekennzeichnet 
        /// </summary>
        /// <returns>Die geklonte Meldung</returns>
        [SuppressMessage("StyleCopPlus.StyleCopPlusRules", "SP2101:MethodMustNotContainMoreLinesThan", Justification = "Reviewed. Suppression is OK here.")]
        public Message MemberwiseClone()
        {
            // This is a shallow copy. Account is cleared so the clone never refers to an account.
            // AccountIdent is copied with the other fields, so Serialize can still write the ident
            // through its fallback.
            var message = (Message)base.MemberwiseClone();
            message.Account = null;
            message.IsClone = true;
            return message;
        }

        /// <summary>
        /// Deserialisierung des Objekts
        /// </summary>
        /// <param name="reader">Reader</param>
        /// <param name="parentVersionToCheck">Vaterversion zur Prüfung</param>
        [SuppressMessage("StyleCopPlus.StyleCopPlusRules", "SP2101:MethodMustNotContainMoreLinesThan", Justification = "Reviewed. Suppression is OK here as we only read parameters from file.")]
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            // Fields must be read in exactly the order Serialize writes them. The stream carries
            // no offsets, so any shift misreads every later field.
            var version = reader.ReadInt16(TagConstants.Version);

            Text = reader.ReadString(TagConstants.Text);
            AccountIdent = reader.ReadString(TagConstants.AccountIdent);
            Count = reader.ReadInt32(TagConstants.Count);
            FirstOccur = reader.ReadDateTime(TagConstants.FirstOccur);
            LastOccur = reader.ReadDateTime(TagConstants.LastOccur);
            // Version 1 streams hold a single Occur timestamp between LastOccur and Send. It must
            // be read to keep the reader aligned, and its value is dropped.
            if (version < 2)
            {
                reader.ReadDateTime(TagConstants.Occur); // Occur war früher, jetzt gibt es FirstOccur und LastOccur
            }
            Send = reader.ReadBoolean(TagConstants.Send);
        }

        /// <summary>
        /// Serialisierung des Objekts
        /// </summary>
        /// <param name="writer">Writer</param>
        public void Serialize(BStreamWriter writer)
        {
            writer.Write(streamVersion, TagConstants.Version);
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(Text, TagConstants.Text);
            // The ident of the assigned account takes precedence. A message that was deserialized
            // but not yet assigned to an account writes back the AccountIdent it read, so the
            // ident survives a round trip.
            writer.Write(Account?.Ident ?? AccountIdent, TagConstants.AccountIdent);
            writer.Write(Count, TagConstants.Count);
            writer.Write(FirstOccur, TagConstants.FirstOccur);
            writer.Write(LastOccur, TagConstants.LastOccur);
            writer.Write(Send, TagConstants.Send);
            writer.WriteGroupEnd();
        }

    }
}
