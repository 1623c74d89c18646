using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class MessageCollection : IMessageCollection, ISerializableData, IStreamWriterReaderSerializable, IEnumerable<IMessage>
    {
        private static class TagConstants
        {
            public const string Version = "Version";
            public const string GroupName = "Messages";

            public const string Anzahl = "Anzahl";
        }

        private const short StreamVersion = 1;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public MessageCollection()
        {
            Messages = new List<IMessage>();
        }

        private IList<IMessage> Messages { get; set; }

        /// <summary>
        /// Hinzufügen einer neuen Meldung
        /// -> Aktualisiert den entsprechenden Meldungstext des zugeordneten Konto
        /// </summary>
        /// <param name="message">Meldung</param>
        protected void Add(IMessage message)
        {
            if (Messages != null)
            {
                Messages.Add(message);
                // The text is rebuilt after adding, so it includes the new message.
                message.Account?.UpdateMeldungstext(GetMessageList(message.Account));
            }
        }

        /// <summary>
        /// Entfernen eine Meldung aus der Liste
        /// -> Aktualisiert den entsprechenden Meldungstext des zugeordneten Konto
        /// </summary>
        /// <param name="message">Meldung</param>
        public void RemoveMessage(IMessage message)
        {
            if (Messages != null && message != null)
            {
                // The stored instance with the same key is removed, which need not be the passed
                // reference. A message with no match is ignored.
                var messageToDelete = GetMessage(message);
                if (messageToDelete != null)
                {
                    Messages.Remove(messageToDelete);
                    messageToDelete.Account?.UpdateMeldungstext(GetMessageList(messageToDelete.Account));
                }
            }
        }

        /// <summary>
        /// Entfernen all für ein Konto gültigen Meldungen aus der Liste
        /// -> Aktualisiert den entsprechenden Meldungstext des zugeordneten Konto
        /// </summary>
        /// <param name="konto">Konto</param>
        public void ClearMessage(IKontoTickerKonto konto)
        {
            if (Messages != null)
            {
                // The loop runs over a snapshot because RemoveMessage changes Messages.
                // Enumerating the live list would throw InvalidOperationException.
                foreach (var mess in Messages.ToList())
                {
                    // A null konto selects the messages that have no account. Since && binds
                    // tighter than ||, the two cases are alternatives.
                    if (konto == null && mess.Account == null || konto != null &&
                        mess.Account != null && konto.Ident == mess.Account.Ident)
                    {
                        RemoveMessage(mess);
                    }
                }
                // After all removals the account text is reset with null, not an empty list.
                konto?.UpdateMeldungstext(null);
            }
        }

        /// <summary>
        /// Löscht alle Meldungen aus der Liste
        /// </summary>
        public void ClearMessages()
        {
            if (Messages != null)
            {
                foreach (var mess in Messages.ToList())
                {
                    RemoveMessage(mess);
                }
            }
        }

        /// <summary>
        /// Prüfung ob Meldung bereits in der Liste existiert
        /// </summary>
        /// <param name="message">Meldung</param>
        /// <returns>Status ob vorhanden</returns>
        public bool Exist(IMessage message)
        {
            // Only Text is compared, so a message under another account also counts. A null
            // message throws.
            return Messages.Any(m => m.Text == message.Text);
        }

        /// <summary>
        /// Prüfung ob zum Konto bereits Meldungen in der Liste existieren
        /// </summary>
        /// <param name="account">Konto</param>
        /// <returns>Status ob vorhanden</returns>
        public bool Exist(IKontoTickerKonto account)
        {
            // This is a reference comparison, unlike the Ident comparison used in GetMessage.
            return Messages.Any(m => m.Account == account);
        }

        /// <summary>
        /// Anzahl der vorhandenen vorhandene Meldungen zu einem Konto
        /// </summary>
        /// <param name="account">Konto</param>
        /// <returns>Anzahl</returns>
        public int Count(IKontoTickerKonto account)
        {
            return Messages.Count(m => m.Account == account);
        }

        /// <summary>
        /// Anzahl der vorhandenen gleichen Meldungen zu einem Konto
        /// </summary>
        /// <param name="message">Nachricht</param>
        /// <returns>Anzahl</returns>
        public int Count(IMessage message)
        {
            return Messages.Count(m => m.Text == message.Text);
        }

        /// <summary>
        /// Anzahl der vorhandenen Meldungen
        /// </summary>
        /// <returns>Anzahl aller Meldungen</returns>
        public int Count()
        {
            return Messages.Count();
        }

        /// <summary>
        /// Zugriff auf das erste gleiche Message-Objekt
        /// </summary>
        /// <param name="message">Nachricht/ Objekt</param>
        /// <returns>Objekt oder null</returns>
        public IMessage First(IMessage message)
        {
            return Messages.FirstOrDefault(m => m.Text == message.Text);
        }

        /// <summary>
        /// Id des Objekt-/Gruppentyps
        /// </summary>
        public virtual string GroupTypeId => typeof(IMessageCollection).Name;

        /// <summary>
        /// Deserialisierung des Objekts
        /// </summary>
        /// <param name="reader">Reader</param>
        /// <param name="parentVersionToCheck">Vaterversion zur Prüfung</param>
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            // Existing entries are dropped, so a collection read twice holds only the second
            // stream's content.
            Messages.Clear();
            var version = reader.ReadInt16(TagConstants.Version);
            var count = reader.ReadInt32(TagConstants.Anzahl);
            for (var index = 0; index < count; index++)
            {
                var message = new Message();
                // Each Message is read with the version found in the stream. Accounts are linked
                // later through FixupKonten.
                message.Deserialize(reader, version);
                Messages.Add(message);
            }
        }

        /// <summary>
        /// Serialisierung des Objekts
        /// </summary>
        /// <param name="writer">Writer</param>
        public void Serialize(BStreamWriter writer)
        {
            // The version must precede the count here, matching the read order in Deserialize.
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            writer.Write(Messages.Count, TagConstants.Anzahl);

            // Every message must implement IStreamWriterReaderSerializable, or the cast throws
            // InvalidCastException.
            foreach (var message in Messages)
            {
                ((IStreamWriterReaderSerializable)message).Serialize(writer);
            }

            writer.WriteGroupEnd();
        }

        internal void FixupKonten(KontoTickerKonten konten)
        {
            // Every element must be a Message, or the cast throws InvalidCastException. Account
            // becomes null when no konto has the stored AccountIdent.
            foreach (Message message in Messages)
            {
                message.Account = konten.FirstOrDefault(konto => konto.Ident == message.AccountIdent);
            }

            // Every konto is refreshed, including those without messages, which get an empty list.
            foreach (var konto in konten)
            {
                konto.UpdateMeldungstext(GetMessageList(konto));
            }
        }

        private IList<IMessage> GetMessageList(IKontoTickerKonto kontoTickerKonto)
        {
            // Accounts are compared by reference here, not by Ident. The result is sorted oldest
            // FirstOccur first.
            return Messages.Where(m=>m.Account==kontoTickerKonto).OrderBy(m=>m.FirstOccur).ToList();
        }

        /// <summary>
        /// Zugriff auf IEnumerator
        /// </summary>
        /// <returns>IEnumerator</returns>
        public IEnumerator<IMessage> GetEnumerator()
        {
            return Messages.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Messages.GetEnumerator();
        }

        /// <summary>
        /// Meldung modifizieren/hinzufügen
        /// </summary>
        /// <param name="message">Meldung</param>
        /// <param name="konten">Kontenliste für Update der Meldungstexts des Konto</param>
        /// <returns>Geupdatete oder hinzugefügte Meldung</returns>
        internal IMessage UpdateMessage(IMessage message, KontoTickerKonten konten)
        {
            var existingMessage = GetMessage(message);
            if (existingMessage == null)
            {
                if (message.Account != null)
                {
                    // This swaps in the konten instance with the same Ident so later reference
                    // comparisons match. If none matches, Account becomes null and the message is
                    // stored without an account.
                    message.Account = konten.FirstOrDefault(k => k.Ident == message.Account.Ident);
                }

                Messages.Add(message);
                // Account is checked again because the lookup above can set it to null.
                if (message.Account != null) // sicherheitshalber
                {
                    message.Account.UpdateMeldungstext(GetMessageList(message.Account));
                }

                return message;
            }

            // A repeat increments Count and moves LastOccur to local time. FirstOccur stays, so
            // the message keeps its place in the account text.
            existingMessage.Count++;
            existingMessage.LastOccur = DateTime.Now;
            if (existingMessage.Account != null)
            {
                existingMessage.Account.UpdateMeldungstext(GetMessageList(existingMessage.Account));
            }
            return existingMessage;
        }

        /// <summary>
        /// Zugriff auf eine Meldung/Objekt
        /// </summary>
        /// <param name="message">Objekt/Meldung auf welches eine andere Meldung gleich ist</param>
        /// <returns>Meldung oder null</returns>
        private IMessage GetMessage(IMessage message)
        {
            // Two messages count as the same when their Text matches and either both have no
            // account or both accounts have the same Ident. Only the first stored match is
            // returned.
            return Messages.FirstOrDefault(m => m.Text == message.Text && ((m.Account == null && message.Account == null) || (m.Account != null && message.Account != null && message.Account.Ident == m.Account.Ident)));
        }
    }
}
