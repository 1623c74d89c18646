namespace Rendazo.Kontoticker.Classes.Data
{
	using System;
	using System.Globalization;
	using Rendazo.MeinGeld.Services;
	using Rendazo.Kontoticker.Interfaces;
	using Rendazo.MeinGeld.LetsTrade.Contracts;
	using Rendazo.Utils.Classes;
	using Rendazo.Utils.Classes.Encryption;
	using Rendazo.Utils.Classes.StreamWriterReader;

	/// <summary>
	/// Konteninformation des Kontotickers, die in LetsTrade gespeichert sind
	/// </summary>
	public class KontoTickerKennwort : IKontoTickerKennwort
	{
		/// <summary>
		/// StreamWriterReader TagConstants
		/// </summary>
		private static class TagConstants
		{
			/// <summary>Die Version</summary>
			public const string Version = "Version";

			/// <summary>Der Kennwort, der beim Kontoticker eingegeben wurde</summary>
			public const string Kennwort = "Kennwort";

			/// <summary>Der Name der Gruppe in der intern serialisierten Datei</summary>
			public const string GroupName = "Kennwort";

			/// <summary>Ob das Kennwort beim Kontoticker genutzt werden soll</summary>
			public const string KennwortNutzen = "KennwortNutzen";

			/// <summary>Ob das Kennwort übernommen wurde</summary>
			public const string VonMeinGeldUebernommen = "VonMeinGeldUebernommen";
		}

		/// <summary>
		/// StreamWriterReader
		/// </summary>
		private const short StreamVersion = 3;

		/// <summary>
		/// Speichert/liest das Kennwort, der beim Kontoticker eingegeben wurde
		/// </summary>
		public string Kennwort { get; set; }

		/// <summary>
		/// Speichert/liest ob das Kennwort, der beim Kontoticker genutzt werden soll
		/// </summary>
		public bool KennwortNutzen { get; set; }

		/// <summary>
		/// Speichert/liest ob der Kennwort aus LT übernommen wird
		/// </summary>
		public bool VonMeinGeldUebernommen { get; set; }

		/// <summary>
		/// True, wenn Kennwort vorhanden
		/// </summary>
		public bool KennwortVorhanden => !VerifyPlain(string.Empty);

		/// <summary>
		/// Geklonter Kontoticker?
		/// </summary>
		public bool IsClone { get; private set; }

		/// <summary>
		/// Clone it
		/// </summary>
		/// <returns>Ein Klon der aktuellen Instanz</returns>
		public KontoTickerKennwort MemberwiseClone()
		{
			// Shallow copy of every field. Only the copy gets IsClone set; the source instance is
			// left unchanged.
			KontoTickerKennwort clone = (KontoTickerKennwort)base.MemberwiseClone();

			clone.IsClone = true;

			return clone;
		}

		/// <summary>
		/// Setzt das Passwort als Klartext
		/// </summary>
		/// <param name="kennwort">Klartext</param>
		public void SetPlain(string kennwort)
		{
			// Only the hash is kept in Kennwort, never the plain text. Null or empty input stays
			// null or empty, because Hash returns such input unchanged.
			Kennwort = Hash(kennwort);
		}

		#region ISerializableData-Member

		/// <summary>
		/// Id des Typs für Serialisierung
		/// </summary>
		public virtual string GroupTypeId => typeof(IKontoTickerKennwort).Name;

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

			// Fields are read in the order Serialize writes them. Version 1 streams hold only
			// Kennwort after the version.
			short typeVersion = reader.ReadInt16(TagConstants.Version);
			Kennwort = reader.ReadString(TagConstants.Kennwort);
			if (typeVersion > 1)
			{
				KennwortNutzen = reader.ReadBoolean(TagConstants.KennwortNutzen);
				VonMeinGeldUebernommen = reader.ReadBoolean(TagConstants.VonMeinGeldUebernommen);
			}
			else
			{
				// vor Umstellung war dieser Wert immer false
				KennwortNutzen = false;
				VonMeinGeldUebernommen = false;
			}

			// Streams before version 3 held Kennwort encrypted. It is decrypted and hashed here,
			// so memory always holds the hash form, and the next Serialize writes version 3.
			if (typeVersion < 3)
			{
				// das war bisher encrypted
				SetPlain(new Encryption().DecryptData(Kennwort, null));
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
			writer.Write(Kennwort, TagConstants.Kennwort);
			writer.Write(KennwortNutzen, TagConstants.KennwortNutzen);
			writer.Write(VonMeinGeldUebernommen, TagConstants.VonMeinGeldUebernommen);
			writer.WriteGroupEnd();
		}

		#endregion

		public static string Hash(string data)
		{
			// Sixteen rounds are the default. Changing the count makes every stored Kennwort fail
			// VerifyPlain.
			return Hash(data, 16);
		}

		public static string Hash(string data, int runden)
		{
			// Null and empty pass through unhashed, so "no password" stays recognisable as an
			// empty value.
			if (string.IsNullOrEmpty(data))
			{
				return data;
			}

			if (runden < 1)
			{
				runden = 16;
			}

			string hash = data;
			HashAndSalt hashAndSalt = new HashAndSalt();

			// Each round appends i*17 in invariant digits: round 1 appends "17", round 2 "34",
			// round 16 "272". Stored values only match while both the round count and this suffix
			// stay fixed.
			for (int i = 1; i <= runden; i++)
			{
				hash = hashAndSalt.GetHashAsString(hash + (i * 17).ToString(CultureInfo.InvariantCulture));
			}

			return hash;
		}

		/// <summary>
		/// Vergleicht ein Klartext mit diesem Passwort
		/// </summary>
		/// <param name="data">Klartext</param>
		/// <returns>True, wenn Kennwort gleich ist</returns>
		public bool VerifyPlain(string data)
		{
			// Both empty counts as a match. With empty data but Kennwort set, Hash returns empty
			// and the compare fails, so KennwortVorhanden is true exactly when Kennwort is
			// non-empty.
			if (string.IsNullOrEmpty(data) && string.IsNullOrEmpty(Kennwort))
			{
				return true;
			}

			var hash = Hash(data);
			return string.Compare(Kennwort, hash, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// Takes a value that is already hashed, such as another instance's Kennwort. Nothing is
		/// hashed here.
		/// </summary>
		public bool Verify(string hash)
		{
			return string.Compare(Kennwort, hash, StringComparison.Ordinal) == 0;
		}
	}
}
