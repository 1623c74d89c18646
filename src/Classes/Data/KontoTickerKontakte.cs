namespace Rendazo.Kontoticker.Classes.Data
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using Rendazo.Kontoticker.Interfaces;
	using Rendazo.MeinGeld.LetsTrade.Contracts;
	using Rendazo.Utils.Classes.StreamWriterReader;
	using LT5Banking.Interface;

	/// <summary>
	/// Kontakte Sammlung, die in LetsTrade gespeichert ist
	/// </summary>
	public class KontoTickerKontakte : IKontoTickerKontakte
	{
		#region Konstanten

		#region StreamWriterReader TagConstants

		/// <summary>
		/// StreamWriterReader TagConstants
		/// </summary>
		private static class TagConstants
		{
			/// <summary>Die Version</summary>
			public const string Version = "Version";

			/// <summary>Der Name der Gruppe in der intern serialisierten Datei</summary>
			public const string GroupName = "Kontakte";

			/// <summary>Anzahl</summary>
			public const string Anzahl = "Anzahl";
		}

		#endregion

		#endregion

		#region Felder

		/// <summary>
		/// Die Kontakte
		/// </summary>
		private readonly IList<IKontoTickerKontakt> _kontakte;

		#endregion

		#region ctor

		public KontoTickerKontakte()
		{
			_kontakte = new List<IKontoTickerKontakt>();
		}

		#endregion

		#region IKontoTickerKontakte-Member

		/// <summary>
		/// Fügt einen Kontoticker Kontakt hinzu
		/// </summary>
		/// <param name="kontakt">Der Kontakt</param>
		/// <returns>Der übergebene Kontakt</returns>
		public IKontoTickerKontakt Add(IKontoTickerKontakt kontakt)
		{
			// Null is rejected here. Duplicate Ids are not checked, so the indexer returns
			// whichever matching entry was added first.
			if (kontakt is null)
			{
				throw new ArgumentNullException(nameof(kontakt));
			}

			// Contacts marked as clones are refused with KontoTickerAddCloneException, so only
			// non-clone instances enter the collection.
			if (kontakt.IsClone)
			{
				throw new KontoTickerAddCloneException($"Kontakt mit Id {kontakt.KontaktId}");
			}

			_kontakte.Add(kontakt);
			return kontakt;
		}

		/// <summary>
		/// Entfernt eine Kontoticker Kontakt
		/// </summary>
		/// <param name="kontakt">Der Kontakt</param>
		public void Remove(IKontoTickerKontakt kontakt)
		{
			// A contact that is not in the list is ignored. Removal uses the list's equality on
			// the instance, not the KontaktId.
			_kontakte.Remove(kontakt);
		}

		/// <summary>
		/// Die Anzahl der hinzugefügten Kontakte
		/// </summary>
		public int Count => _kontakte.Count;

		/// <summary>
		/// Löscht alle Kontakte
		/// </summary>
		public void Clear()
		{
			_kontakte.Clear();
		}

		/// <summary>
		/// Liefert einen Kontoticker Kontakt, oder erstellt einen neuen
		/// </summary>
		/// <param name="kontaktId">Die Id des Kontakts</param>
		/// <returns>Ein Kontoticker Kontakt</returns>
		public IKontoTickerKontakt GetOrCreate(string kontaktId)
		{
			// The lookup ignores case, so an Id differing only in case reuses the existing
			// contact.
			var kontakt = this[kontaktId];
			if (kontakt is null)
			{
				kontakt = new KontoTickerKontakt
				{
					KontaktId = kontaktId,
					PinValid = false,
					StorePin = false,
					Pin = string.Empty
				};
				// New contacts go through Add, so they pass the null and clone checks.
				Add(kontakt);
			}

			return kontakt;
		}

		#endregion

		#region IKontoTickerKontakte-Member

		/// <summary>
		/// Gibt einen Kontakt anhand seines Id's
		/// </summary>
		/// <param name="kontaktId">Die Id des Kontakts</param>
		/// <returns>Kontakt oder null</returns>
		public IKontoTickerKontakt this[string kontaktId]
		{
			get
			{
				// Case-insensitive ordinal match on KontaktId. Returns null when nothing matches;
				// with duplicates, the first added wins.
				return _kontakte.FirstOrDefault(item => string.Equals(item.KontaktId, kontaktId, StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>
		/// Gibt einen Kontoticker Kontakt, der keiner Konto zugeordnet ist. Wird dieser gefunden kann er für einen Konto
		/// benutzt werden. Ist keiner gefunden, wird einen neuen Kontakt angelegt, der aber noch
		/// nicht in der Datenbank gespeichert wurde. Erst, wenn der Konto diesen Kontakt innerhalb der
		/// Modifizierung mit ihm in Verbindung setzt, ist der neue Kontakt gültig.
		/// </summary>
		/// <param name="kontaktId">Die Id des Kontakts</param>
		/// <returns>Kontoticker Kontakt, der noch keiner Konto zugeordnet ist</returns>
		public IKontoTickerKontakt GetKontakt(string kontaktId)
		{
			var kontakt = this[kontaktId];

			if (kontakt is null)
			{
				kontakt = new KontoTickerKontakt
				{
					KontaktId = kontaktId,
					StorePin = false,
					PinValid = false
				};

				// This adds straight to the list and bypasses the checks in Add. Unlike
				// GetOrCreate, Pin is not set here.
				_kontakte.Add(kontakt);
			}

			return kontakt;
		}

		/// <summary>
		/// Migration for the Ziehung of PII from the Kontothicker Setting Table to the SqlDB credential Tables.
		/// </summary>
		/// <returns>Flag indicating whether a migration was performed or not.</returns>
		public bool MigrateContacts()
		{
			// A freshly constructed collection has _readVersion 0, so migration runs unless
			// Deserialize last read a stream of version 2 or higher.
			if (_readVersion >= Lt5Version)
			{
				return false; // migration has already been performed
			}

			foreach (IContact contact in Rendazo.MeinGeld.LetsTrade.Contracts.LetsTradeApp.Instance.GetAdapter().ExecuteTechDbConversion())
			{
				// The Blob is copied before the contact is disposed; swapping these two lines
				// would read from a disposed object.
				GetOrCreate(contact.ContactId).KontaktData = contact.Blob;
				contact.Dispose();
			}

			return true;
		}

		#endregion

		#region ISerializableData-Member

		/// <summary>
		/// Id des Typs für Serialisierung
		/// </summary>
		public virtual string GroupTypeId => typeof(IKontoTickerKontakte).Name;

		/// <summary>
		/// Deserialize the Object
		/// </summary>
		/// <param name="reader">StreamReader to read from</param>
		/// <param name="parentVersionToCheck">Version of the parent group</param>
		public void Deserialize(BStreamReader reader, int parentVersionToCheck)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// Clearing first makes a repeated Deserialize replace the contents instead of
			// appending to them.
			_kontakte.Clear();
			_readVersion = reader.ReadInt16(TagConstants.Version);
			var anzahl = reader.ReadInt32(TagConstants.Anzahl);
			for (int i = 0; i < anzahl; ++i)
			{
				var kontakt = new KontoTickerKontakt();
				// Each contact gets the collection's stream version, not parentVersionToCheck.
				kontakt.Deserialize(reader, _readVersion);
				_kontakte.Add(kontakt);
			}
		}

		/// <summary>
		/// Serialize the Object
		/// </summary>
		/// <param name="writer">StreamWriter to write into</param>
		public void Serialize(BStreamWriter writer)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.WriteGroupStart(TagConstants.GroupName);
			writer.Write(StreamVersion, TagConstants.Version);
			// The count is written before the items because Deserialize reads it first to know how
			// many contacts follow.
			writer.Write(Count, TagConstants.Anzahl);
			foreach (IKontoTickerKontakt kontakt in _kontakte)
			{
				kontakt.Serialize(writer);
			}

			writer.WriteGroupEnd();
		}

		#endregion

		#region IEnumerable<IKontoTickerKontakt>-Member

		/// <summary>
		/// Liefert einen Enumerator zum iterieren der Kontakte
		/// </summary>
		/// <returns>einen Enumerator, der die Kontakte iteriert</returns>
		public IEnumerator<IKontoTickerKontakt> GetEnumerator()
		{
			return _kontakte.GetEnumerator();
		}

		/// <summary>
		/// Liefert einen Enumerator zum iterieren der Kontakte
		/// </summary>
		/// <returns>einen Enumerator, der die Kontakte iteriert</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _kontakte.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// StreamWriterReader
		/// </summary>
		private const short StreamVersion = 2;

		/// <summary>
		/// Max. zugelassene Versionsnummer für Serialisierung kompatibel mit LT5
		/// </summary>
		private const short Lt5Version = 2;

		/// <summary>
		/// Version des zuletzt geladenen Kontakte-Streams
		/// </summary>
		private int _readVersion;
	}
}
