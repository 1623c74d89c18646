namespace Rendazo.Kontoticker.Classes.Data
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using Rendazo.Kontoticker.Interfaces;
	using Rendazo.Utils.Classes.StreamWriterReader;

	/// <summary>
	/// Konten Sammlung, die in LetsTrade gespeichert ist
	/// </summary>
	public class KontoTickerKonten : IKontoTickerKonten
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
			public const string GroupName = "Konten";

			/// <summary>Anzahl</summary>
			public const string Anzahl = "Anzahl";
		}

		/// <summary>
		/// StreamWriterReader
		/// </summary>
		private const short StreamVersion = 1;

		#endregion

		#endregion

		#region Felder

		/// <summary>
		/// Speichert die Konten
		/// </summary>
		private readonly IList<IKontoTickerKonto> _konten;

		#endregion

		#region ctor

		public KontoTickerKonten()
		{
			_konten = new List<IKontoTickerKonto>();
		}

		#endregion

		#region IKontoTickerKonten-Member

		/// <summary>
		/// Fügt einen Konto hinzu
		/// </summary>
		/// <param name="konto">Der Konto</param>
		/// <returns>Der übergebene Konto</returns>
		public IKontoTickerKonto Add(IKontoTickerKonto konto)
		{
			if (konto is null)
			{
				throw new ArgumentNullException(nameof(konto));
			}

			// Clones are refused, but duplicates are not checked, so the same Konto can be added
			// twice.
			if (konto.IsClone)
			{
				throw new KontoTickerAddCloneException($"Konto \"{konto.Kontoname}\"");
			}

			_konten.Add(konto);
			return konto;
		}

		/// <summary>
		/// Entfernt einen Konto
		/// </summary>
		/// <param name="konto">Der Konto</param>
		public void Remove(IKontoTickerKonto konto)
		{
			// A Konto that is absent or null is ignored without error.
			_konten.Remove(konto);
		}

		/// <summary>
		/// Die Anzahl der hinzugefügten Konten
		/// </summary>
		public int Count => _konten.Count;

		/// <summary>
		/// Löscht alle Konten
		/// </summary>
		public void Clear()
		{
			_konten.Clear();
		}

		/// <summary>
		/// Gibt einen Konto anhand seines Identifier's
		/// </summary>
		/// <param name="ident">Der Identifier des Konten</param>
		/// <returns>Konto oder null</returns>
		public IKontoTickerKonto this[string ident]
		{
			get
			{
				// Ident is compared ordinally, ignoring case. The first match wins, and null is
				// returned when none matches.
				return _konten.FirstOrDefault(item => string.Equals(item.Ident, ident, StringComparison.OrdinalIgnoreCase));
			}
		}
		#endregion

		internal void FixupKontakte(KontoTickerKontakte kontakte)
		{
			// Every entry must be a KontoTickerKonto. Any other IKontoTickerKonto implementation
			// throws InvalidCastException here, in UpdateBuchungenGelesen and in Serialize.
			foreach (IKontoTickerKonto konto in _konten)
			{
				((KontoTickerKonto)konto).FixupKontakt(kontakte);
			}
		}

		internal void UpdateBuchungenGelesen(bool gelesen)
		{
			foreach (IKontoTickerKonto konto in _konten)
			{
				((KontoTickerKonto)konto).UpdateBuchungenGelesen(gelesen);
			}
		}

		#region ISerializableData-Member

		/// <summary>
		/// Id des Typs für Serialisierung
		/// </summary>
		public virtual string GroupTypeId => typeof(IKontoTickerKonten).Name;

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

			// Deserialize replaces the whole content rather than merging with it.
			_konten.Clear();
			short typeVersion = reader.ReadInt16(TagConstants.Version);
			// The count precedes the entries and tells the loop how many Konto groups follow. Zero
			// or a negative count yields an empty collection.
			int anzahl = reader.ReadInt32(TagConstants.Anzahl);
			for (int i = 0; i < anzahl; ++i)
			{
				// Entries are created and added directly, bypassing Add and its clone check.
				KontoTickerKonto konto = new KontoTickerKonto();
				// This group's version is passed to each Konto as its parent version.
				konto.Deserialize(reader, typeVersion);
				_konten.Add(konto);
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
			// The count must be written before the entries, because Deserialize reads it first to
			// size its loop.
			writer.Write(Count, TagConstants.Anzahl);
			foreach (KontoTickerKonto konto in _konten)
			{
				konto.Serialize(writer);
			}

			writer.WriteGroupEnd();
		}

		#endregion

		#region IEnumerable<IKontoTickerKonto>-Member

		/// <summary>
		/// Liefert einen Enumerator zum iterieren der Konten
		/// </summary>
		/// <returns>einen Enumerator, der die Konten iteriert</returns>
		public IEnumerator<IKontoTickerKonto> GetEnumerator()
		{
			// This is the live list enumerator. Changing the collection while enumerating throws
			// InvalidOperationException.
			return _konten.GetEnumerator();
		}

		/// <summary>
		/// Liefert einen Enumerator zum iterieren der Konten
		/// </summary>
		/// <returns>einen Enumerator, der die Konten iteriert</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _konten.GetEnumerator();
		}

		#endregion
	}
}
