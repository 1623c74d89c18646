namespace Rendazo.Kontoticker.Classes.Data
{
	using System;
	using System.Windows;
	using Rendazo.Banking.Adapter;
	using Rendazo.Banking.Adapter.Interfaces;
	using Rendazo.MeinGeld.Services;
	using Rendazo.MeinGeld.Services.Base.Helper;
	using Rendazo.Kontoticker.Interfaces;
	using Rendazo.MeinGeld.LetsTrade.Contracts;
	using Rendazo.Utils.Classes.StreamWriterReader;

	/// <summary>
	/// Kontakt aus dem Kontoticker, der in LetsTrade gespeichert ist
	/// </summary>
	public class KontoTickerKontakt : IKontoTickerKontakt
	#region IBankContact

		, IBankContact

		#endregion
	{
		#region Konstanten

		/// <summary>
		/// Die Identifizierung für den altbekannten PIN
		/// </summary>
		public const string DisplayPinString = "*****";

		#region StreamWriterReader TagConstants

		/// <summary>
		/// StreamWriterReader TagConstants
		/// </summary>
		private static class TagConstants
		{
			/// <summary>Die Version</summary>
			public const string Version = "Version";

			/// <summary>Der Name der Gruppe in der intern serialisierten Datei</summary>
			public const string GroupName = "Kontakt";

			/// <summary>Die Id des Kontakts beim Kontoticker</summary>
			public const string KontaktId = "KontaktId";

			/// <summary>Die weiteren Daten des Kontakts beim Kontoticker</summary>
			public const string KontaktData = "KontaktData";

			/// <summary>Der PIN beim Kontoticker</summary>
			public const string Pin = "Pin";

			/// <summary>PIN validiert</summary>
			public const string PinValid = "PinValid";

			/// <summary>PIN disabled</summary>
			public const string PinDisabled = "PinDisabled";
		}

		#endregion

		#endregion

		#region private Felder

		/// <summary>
		/// Holds the text typed into the password box. It only becomes Pin on lost focus.
		/// </summary>
		private string _editablePin;
		private bool _editablePinChanged;
		private IBankingAdapterBase _bankingAdapter;

		#endregion

		#region public Methods

		/// <summary>
		/// Clone it
		/// </summary>
		/// <returns>Ein Klon der aktuellen Instanz</returns>
		public KontoTickerKontakt MemberwiseClone()
		{
			// Shallow copy. The clone shares the cached banking adapter, DialogParameters and
			// AdditionalCacheData with the source.
			KontoTickerKontakt clone = (KontoTickerKontakt)base.MemberwiseClone();

			clone.IsClone = true;

			return clone;
		}

		#endregion

		#region public Properties

		/// <summary>
		/// Speicher/liest die Id des Kontakts beim Kontoticker
		/// </summary>
		public string KontaktId { get; set; }

		/// <summary>
		/// Speicher/liest von PIN beim Kontoticker
		/// </summary>
		public string Pin { get; set; }

		/// <summary>
		/// Speicher/liest die weiteren Daten des Kontakts beim Kontoticker
		/// </summary>
		public string KontaktData { get; set; }

		/// <summary>
		/// Speicher/liest ob der Pin gespeichert wird
		/// </summary>
		public bool StorePin { get; set; }

		/// <summary>
		/// Speicher/liest ob der Pin gespeichert wird
		/// </summary>
		public bool EditableStorePin
		{
			get
			{
				return StorePin;
			}

			set
			{
				// StorePin is set before UpdatePinData, so the update sees the new value.
				StorePin = value;
				KontoTickerData.Instance.UpdatePinData(this);
			}
		}

		/// <summary>
		/// Speicher/liest ob der PIN valide ist
		/// </summary>
		public bool PinValid { get; set; }

		/// <summary>
		/// Speicher/liest ob der PIN disabled ist
		/// </summary>
		public bool PinDisabled { get; set; }

		/// <summary>
		/// Geklonter Kontoticker?
		/// </summary>
		public bool IsClone { get; private set; }

		private bool EditablePinChanged
		{
			get
			{
				return _editablePinChanged;
			}

			set
			{
				// The event fires only on a real change, so repeated edits raise it once until the
				// flag is reset.
				if (value != _editablePinChanged)
				{
					_editablePinChanged = value;
					RegisteredInstances.Resolve<IPinHelper>().RaisePinChangingEvent(value);
				}
			}
		}

		public string EditablePin
		{
			get
			{
				// The stored PIN is never exposed. Any stored value shows as the fixed mask, and
				// no stored value shows as empty.
				if (!string.IsNullOrEmpty(Pin))
				{
					return DisplayPinString;
				}
				else
				{
					return string.Empty;
				}
			}

			set
			{
				// Pin itself stays unchanged until OnPasswordBox_LostFocus.
				_editablePin = value;
				EditablePinChanged = true;
			}
		}

		#endregion

		#region IBankContact

		public IBankingAdapterBase BankingAdapter
		{
			get
			{
				// The adapter is looked up once per instance and cached. It is not looked up again
				// when ContactId changes.
				if (_bankingAdapter is null)
				{
					_bankingAdapter = GlobalBankingAdapter.Instance.GetAdapter(this);
				}

				return _bankingAdapter;
			}
		}

		/// <summary>
		/// Unique ID of this contact (used to identify this contact with the banking system)
		/// </summary><value>
		/// contact ID
		/// </value>
		public string ContactId
		{
			get
			{
				return KontaktId;
			}

			set
			{
				KontaktId = value;
			}
		}

		/// <summary>
		/// "Binary large object" - stores payload data for this contact
		/// </summary><value>
		/// The BLOB.
		/// </value>
		public string ContactBLOB
		{
			get
			{
				return KontaktData;
			}

			set
			{
				KontaktData = value;
			}
		}

		/// <summary>
		/// Optional parameters that may be supplied with a <see cref="P:Rendazo.Banking.Adapter.Interfaces.IBankContact.DialogParameters"/> object.
		/// </summary><value>
		/// Dialog parameters.
		/// </value>
		public object DialogParameters { get; set; }

		/// <summary>
		/// Optional bit of cache data that may be supplied by the banking adapter
		/// </summary><value>
		/// The additional data.
		/// </value>
		public object AdditionalCacheData { get; set; }

		#endregion

		#region ISerializableData-Member

		/// <summary>
		/// Id des Typs für Serialisierung
		/// </summary>
		public string GroupTypeId => typeof(IKontoTickerKontakt).Name;

		/// <summary>
		/// Deserialize the Object
		/// </summary>
		/// <param name="reader">StreamReader to read from</param>
		/// <param name="parentVersionToCheck">Version of the parent group</param>
		public void Deserialize(BStreamReader reader, int parentVersionToCheck)
		{
			var typeVersion = reader.ReadInt16(TagConstants.Version);
			KontaktId = reader.ReadString(TagConstants.KontaktId);
			// The value is always read to keep the stream in step, but only version 3 and later
			// keep it. Older data is dropped.
			string kontaktData = reader.ReadString(TagConstants.KontaktData);
			if (typeVersion >= 3)
			{
				KontaktData = kontaktData;
			}

			Pin = reader.ReadString(TagConstants.Pin);
			// StorePin is not part of the stream. It is derived from whether a PIN was saved,
			// which matches Serialize writing an empty PIN when StorePin is false.
			StorePin = !string.IsNullOrWhiteSpace(Pin);
			PinValid = reader.ReadBoolean(TagConstants.PinValid);
			// Version 1 streams have no PinDisabled, so the property keeps its current value.
			if (typeVersion > 1)
			{
				PinDisabled = reader.ReadBoolean(TagConstants.PinDisabled);
			}
		}

		/// <summary>
		/// Serialize the Object
		/// </summary>
		/// <param name="writer">StreamWriter to write into</param>
		public void Serialize(BStreamWriter writer)
		{
			writer.WriteGroupStart(TagConstants.GroupName);
			writer.Write(StreamVersion, TagConstants.Version);
			writer.Write(KontaktId, TagConstants.KontaktId);
			writer.Write(KontaktData, TagConstants.KontaktData);
			// With StorePin off, the PIN stays in memory but is written as empty.
			writer.Write(StorePin ? Pin : string.Empty, TagConstants.Pin);
			writer.Write(PinValid, TagConstants.PinValid);
			writer.Write(PinDisabled, TagConstants.PinDisabled);
			writer.WriteGroupEnd();
		}

		public void OnPasswordBox_LostFocus(object sender, RoutedEventArgs args, object o3)
		{
			if (EditablePinChanged)
			{
				// A newly entered PIN is always marked not valid. An empty or whitespace entry
				// disables the PIN.
				Pin = new Encryption().EncryptPin(_editablePin);
				PinValid = false;
				PinDisabled = string.IsNullOrWhiteSpace(_editablePin);
				KontoTickerData.Instance.UpdatePinData(this);
			}

			// The flag is reset even when nothing changed. The event is raised with false only if
			// the flag was set.
			EditablePinChanged = false;
		}

		#endregion

		/// <summary>
		/// StreamWriterReader
		/// </summary>
		private const short StreamVersion = 3;
	}
}
