/*
 * Holds the ticker's user settings: notification rules, thresholds, e-mail and SMTP data, window
 * placement and backup options. It saves them to and loads them from a versioned, tagged stream.
 * Most setters raise PropertyChanged, and the class's own handler turns that into the IsDirty and
 * IsBenachrichtigungDirty flags, which Save and Load clear again. Save writes every field in a
 * fixed order and then raises IntervallChanged if the interval was set. Load reads the same order
 * back, skipping fields by file version and falling back to the default interval when the file is
 * missing or unreadable.
 */
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services;
using Rendazo.MeinGeld.Services.Base;

using Rendazo.Utils.Classes.BaseClasses;
using Rendazo.Utils.Classes.StreamWriterReader;
using System;
using System.Globalization;
using System.IO;


namespace Rendazo.Kontoticker.Classes.Data
{
	public class KontoTickerEinstellungen : NotifyPropertyChanged, IKontoTickerEinstellungen
	{
		#region Fields (13) 

		private string _emailAdresse;
		private bool _emailBenachrichtigungAktivieren;
		/// <summary>
		/// Stamped into every saved file as the ProductVersion group, so a later Load can reject
		/// files written by a newer program.
		/// </summary>
		private readonly VersionInfoHelper _currentProgramVersion;
		/// <summary>
		/// Filled only while reading a file whose version is above 1536, then compared with
		/// _currentProgramVersion.
		/// </summary>
		private readonly VersionInfoHelper _writtenByVersion;
		private bool _benachrichtigungFuerNeue;
		private bool _endsaldoAufnehmen;
		private bool _nurBenachrichtigenWennGrenzeUeberschritten;
		private decimal _zahlungseingangAb;
		private decimal _zahlungsausgangAb;
		private bool _beiFehlerBenachrichtigen;
		private bool _fuerJedeWiederholung;
		private bool _beimWegfallBenachrichtigen;
		/// <summary>
		/// Set to true by the PropertyChanged handler for every notifying property except Intervall
		/// and this flag itself.
		/// </summary>
		private bool _isBenachrichtigungDirty;
		/// <summary>
		/// SMTP Server host. Only used if non-empty / null.
		/// </summary>
		private string _smtpServer;
		/// <summary>
		/// SMTP Server port. Only used when custom SMTP server is configured.
		/// </summary>
		private int _smtpPort;
		/// <summary>
		/// SMTP Server username. Only used when custom SMTP server is configured.
		/// </summary>
		private string _smtpUsername;
		/// <summary>
		/// SMTP Server password. Only used when custom SMTP server is configured.
		/// </summary>
		private string _smtpPassword;
		/// <summary>
		/// Set by every Intervall assignment, even when the value is unchanged. It is cleared after
		/// a load and only when IntervallChanged actually has a subscriber.
		/// </summary>
		private bool _intervallChanged;
		/// <summary>
		/// Start value before Load; Load replaces it with the file value or with DefaultIntervall
		/// (15), not 60.
		/// </summary>
		private int _intervall = 60;
		/// <summary>
		/// Its property setter raises no PropertyChanged, so changing the start location does not
		/// mark the object dirty.
		/// </summary>
		private int _currentStartLocation = 1;

		// New variable to deprecated / no longer functioning email add-on
		// We may just let the value rest in memory without re-save.
		private DateTime _lastDeprecatedCheck = DateTime.MinValue;

		#endregion Fields 

		#region Constructors (1) 

		/// <summary>
		/// Das Objekt wird im NICHT modifiedten zustand erzeugt
		/// </summary>
		public KontoTickerEinstellungen()
		{
			// The handler sets IsDirty on every notifying setter. The three assignments below use
			// plain auto-properties that raise nothing, so the new object starts clean.
			PropertyChanged += OnKontoTickerEinstellungen_PropertyChanged;
			_currentProgramVersion = new VersionInfoHelper();
			_writtenByVersion = new VersionInfoHelper();
			MaxBackupCount = 10;
			MinutesBetweenBackups = 10;
			ArchivPeriodDays = DefaultArchivPeriodDays;
		}

		#endregion Constructors 

		#region Events (1) 

		/// <summary>
		/// Raised only from CheckIntervallChanged, which Save calls after writing the file.
		/// </summary>
		public event EventHandler<EventArgs> IntervallChanged;

		#endregion Events 

		/// <summary>
		/// Determines whether or not the footer notation for the 'old' email app will show in plain text.
		/// </summary>
		/// <returns>Should we include this deprecated footer in emailed text.</returns>
		public bool CheckIncludeDeprecatedMailFooter(DateTime today)
		{
			// With a custom SMTP server configured, the footer is never shown and no roll or state
			// change happens.
			if (UseSmtpServer)
			{
				return false;
			}

			// Once its true, it'll never flip back to false.
			// Show older apps this message
			if (IncludeDeprecatedMailFooter)
			{
				return IncludeDeprecatedMailFooter;
			}

			// Only follow with our activation logic once a day is complete.
			if (_lastDeprecatedCheck >= today)
			{
				return IncludeDeprecatedMailFooter;
			}

			// Calculate the date when this specific version came live
			var initialRelease = new DateTime(2021, 4, 1);
			// Whole days, truncated. For dates before the release the value is zero or negative,
			// so the chance below stays at the initial 5.
			var daysSinceInitialRelease = (today - initialRelease).Days;

			var initialChance = 5;
			// Number of days after release at which the chance reaches maxChance.
			var daysToMaxChance = 50;
			var maxChance = 100d;

			double chanceOfActivation = initialChance;

			if (daysSinceInitialRelease > 0)
			{
				// Rises linearly by (100 - 5) / 50 = 1.9 per day. For example, 10 days gives 5 +
				// 19 = 24, and 50 days gives 100. Beyond that the value exceeds 100, which makes
				// activation certain.
				chanceOfActivation = chanceOfActivation
					+ (daysSinceInitialRelease * ((maxChance - initialChance) / daysToMaxChance));
			}

			var rng = new Random(Environment.TickCount);
			// Next(1, 100) excludes its upper bound, so val lies in 1..99. At a chance of 5, five
			// of the 99 values activate; from a chance of 99 upward every roll activates.
			var val = rng.Next(1, 100);

			if (val <= chanceOfActivation)
			{
				// Flip the email option found in the Deserialize
				IncludeDeprecatedMailFooter = true;
			}
			// Recorded even when no activation happened, so the next roll only comes with a later
			// date.
			_lastDeprecatedCheck = today;
			return IncludeDeprecatedMailFooter;
		}

		#region Properties (41) 

		public int Intervall
		{
			get { return _intervall; }
			// Intervall notifications mark IsDirty but, per the handler, not
			// IsBenachrichtigungDirty.
			set
			{
				_intervall = value;
				_intervallChanged = true;
				OnPropertyChanged(null, "Intervall");
			}
		}

		public bool EmailBenachrichtigungAktivieren
		{
			get { return _emailBenachrichtigungAktivieren; }
			set
			{
				_emailBenachrichtigungAktivieren = value;
				OnPropertyChanged(null, "EmailBenachrichtigungAktivieren");
			}
		}

		public string EmailAdresse
		{
			get { return _emailAdresse; }
			set
			{
				_emailAdresse = value;
				OnPropertyChanged(null, "EmailAdresse");
			}
		}

		public string SmtpServer
		{
			get { return _smtpServer; }
			set
			{
				_smtpServer = value;
				OnPropertyChanged(null, "SmtpServer");
			}
		}

		public int SmtpPort
		{
			get { return _smtpPort; }
			set
			{
				_smtpPort = value;
				OnPropertyChanged(null, "SmtpPort");
			}
		}

		public string SmtpUsername
		{
			get { return _smtpUsername; }
			set
			{
				_smtpUsername = value;
				OnPropertyChanged(null, "SmtpUsername");
			}
		}

		public string SmtpPassword
		{
			get { return _smtpPassword; }
			set
			{
				_smtpPassword = value;
				OnPropertyChanged(null, "SmtpPassword");
			}
		}

		/// <summary>
		/// True for any non-empty SmtpServer; null or empty means no custom server.
		/// </summary>
		public bool UseSmtpServer
		{
			get
			{
				return !string.IsNullOrEmpty(SmtpServer);
			}
		}

		/// <summary>
		/// Private and raises no PropertyChanged, so switching it on does not mark the object
		/// dirty. It persists only through the next Save.
		/// </summary>
		private bool IncludeDeprecatedMailFooter { get; set; }

		public bool BenachrichtigungFuerNeue
		{
			get { return _benachrichtigungFuerNeue; }
			set
			{
				_benachrichtigungFuerNeue = value;
				OnPropertyChanged(null, "BenachrichtigungFuerNeue");
			}
		}

		public bool EndsaldoAufnehmen
		{
			get { return _endsaldoAufnehmen; }
			set
			{
				_endsaldoAufnehmen = value;
				OnPropertyChanged(null, "EndsaldoAufnehmen");
			}
		}

		public bool NurBenachrichtigenWennGrenzeUeberschritten
		{
			get { return _nurBenachrichtigenWennGrenzeUeberschritten; }
			set
			{
				_nurBenachrichtigenWennGrenzeUeberschritten = value;
				OnPropertyChanged(null, "NurBenachrichtigenWennGrenzeUeberschritten");
			}
		}

		public decimal ZahlungseingangAb
		{
			get { return _zahlungseingangAb; }
			set
			{
				_zahlungseingangAb = value;
				OnPropertyChanged(null, "ZahlungseingangAb");
			}
		}

		public decimal ZahlungsausgangAb
		{
			get { return _zahlungsausgangAb; }
			set
			{
				_zahlungsausgangAb = value;
				OnPropertyChanged(null, "ZahlungsausgangAb");
			}
		}

		public bool BeiFehlerBenachrichtigen
		{
			get { return _beiFehlerBenachrichtigen; }
			set
			{
				_beiFehlerBenachrichtigen = value;
				OnPropertyChanged(null, "BeiFehlerBenachrichtigen");
			}
		}

		public bool FuerJedeWiederholung
		{
			get { return _fuerJedeWiederholung; }
			set
			{
				_fuerJedeWiederholung = value;
				OnPropertyChanged(null, "FuerJedeWiederholung");
			}
		}

		public bool BeimWegfallBenachrichtigen
		{
			get { return _beimWegfallBenachrichtigen; }
			set
			{
				_beimWegfallBenachrichtigen = value;
				OnPropertyChanged(null, "BeimWegfallBenachrichtigen");
			}
		}

		/// <summary>
		/// Set by the PropertyChanged handler and reset by Save and Load. Properties without
		/// notification, such as window position or backup settings, never set it.
		/// </summary>
		public bool IsDirty { get; set; }

		public bool IsBenachrichtigungDirty
		{
			get { return _isBenachrichtigungDirty; }
			set
			{
				_isBenachrichtigungDirty = value;
				OnPropertyChanged(null, "IsBenachrichtigungDirty");
			}
		}

		public bool UmsatzabfrageAussetzen { get; set; }

		public int CurrentStartLocation
		{
			get { return _currentStartLocation; }
			set { _currentStartLocation = value; }
		}

		public double CurrentLeft { get; set; }

		public double CurrentTop { get; set; }

		public double CurrentWidth { get; set; }

		public double CurrentHeight { get; set; }

		/// <summary>
		/// Built anew on every access from KontoTickerFilesUtils; Load, Save, Serialize and
		/// Deserialize all use this value.
		/// </summary>
		public string FileName
		{
			get
			{
				return KontoTickerFilesUtils.MakeFileName("Einstellungen", "xml");
			}
		}

		public int MaxBackupCount { get; set; }

		public int MinutesBetweenBackups { get; set; }

		public int ArchivPeriodDays { get; set; }

		#endregion Properties 

		#region Methods (6) 

		/// <summary>
		/// Serialize runs first. If it throws, the IntervallChanged event and the reset of both
		/// dirty flags do not happen.
		/// </summary>
		public void Save()
		{
			Serialize(FileName);
			CheckIntervallChanged();
			IsDirty = false;
			IsBenachrichtigungDirty = false;
		}

		public void CheckIntervallChanged()
		{
			// With no subscriber the flag stays set, so a later call after someone subscribes
			// still raises the event.
			if (_intervallChanged)
			{
				if (IntervallChanged != null)
				{
					IntervallChanged(this, new EventArgs());
					_intervallChanged = false;
				}
			}
		}

		public FileOpenResult Load()
		{
			FileOpenResult result;
			// Checked up front because Deserialize opens with FileMode.Open, which would throw for
			// a missing file.
			if (File.Exists(FileName))
			{
				try
				{
					result = Deserialize(FileName);
				}
				catch (Exception)
				{
					// Any exception while reading becomes InvalidFile. Fields already read before
					// the failure keep their new values; only Intervall is reset.
					result = FileOpenResult.InvalidFile;
					SetDefaultValues();
				}
			}
			else
			{
				result = FileOpenResult.FileNotExists;
				SetDefaultValues();
			}
			// Reading the file goes through the notifying setters and sets both dirty flags, so
			// they are cleared here. This also happens after an InvalidFileVersion result, where
			// no defaults are applied.
			IsDirty = false;
			IsBenachrichtigungDirty = false;
			return result;
		}

		private void Serialize(string path)
		{
			// Make sure the directory exists such that a user will not be disappointed
			//  that the file save failed.

			var directoryPath = Path.GetDirectoryName(path);

			// Path.GetDirectoryName returns null for a root path, which is why the null check is
			// needed.
			if (directoryPath != null && !Directory.Exists(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}


			Stream fs = null;
			try
			{
				fs = new FileStream(path, FileMode.OpenOrCreate);
				// OpenOrCreate keeps existing bytes, so the stream is truncated to zero length.
				// Otherwise a shorter new file would leave the tail of an older one behind.
				fs.SetLength(0);
				using (var streamWriter = new BStreamWriter(fs, true, true))
				{
					// The writer now owns the stream. Nulling fs stops the finally block from
					// disposing it a second time. If the writer's constructor throws, fs is still
					// set and gets disposed there.
					fs = null;
					// The format version comes first; Deserialize reads it back with ReadInt16
					// before anything else.
					streamWriter.Write(CurrentVersion);
					streamWriter.WriteGroupStart(TagConstants.ProductVersion);
					_currentProgramVersion.Serialize(streamWriter);
					streamWriter.WriteGroupEnd();
					// The write order must match the read order in Deserialize exactly. A new
					// field goes at the end, together with a CurrentVersion bump and a matching
					// version gate in Deserialize.
					streamWriter.Write(Intervall, TagConstants.Intervall);
					streamWriter.Write(EmailBenachrichtigungAktivieren,
						TagConstants.EmailBenachrichtigungAktivieren);
					streamWriter.Write(EmailAdresse, TagConstants.EmailAdresse);
					streamWriter.Write(BenachrichtigungFuerNeue, TagConstants.BenachrichtigungFuerNeue);
					streamWriter.Write(EndsaldoAufnehmen, TagConstants.EndsaldoAufnehmen);
					streamWriter.Write(NurBenachrichtigenWennGrenzeUeberschritten,
						TagConstants.NurBenachrichtigenWennGrenzeUeberschritten);
					streamWriter.Write(ZahlungseingangAb, TagConstants.ZahlungseingangAb);
					streamWriter.Write(ZahlungsausgangAb, TagConstants.ZahlungsausgangAb);
					streamWriter.Write(BeiFehlerBenachrichtigen, TagConstants.BeiFehlerBenachrichtigen);
					streamWriter.Write(FuerJedeWiederholung, TagConstants.FuerJedeWiederholung);
					streamWriter.Write(BeimWegfallBenachrichtigen, TagConstants.BeimWegfallBenachrichtigen);
					streamWriter.Write(CurrentStartLocation, TagConstants.CurrentStartLocation);
					streamWriter.Write(CurrentLeft, TagConstants.CurrentLeft);
					streamWriter.Write(CurrentTop, TagConstants.CurrentTop);
					streamWriter.Write(MaxBackupCount, TagConstants.MaxBackupCount);
					streamWriter.Write(MinutesBetweenBackups, TagConstants.MinutesBetweenBackups);
					streamWriter.Write(CurrentWidth, TagConstants.CurrentWidth);
					streamWriter.Write(CurrentHeight, TagConstants.CurrentHeight);
					streamWriter.Write(ArchivPeriodDays, TagConstants.ArchivPeriodDays);
					
					streamWriter.Write(SmtpServer, TagConstants.SmtpServer);
					streamWriter.Write(SmtpPort, TagConstants.SmtpPort);
					streamWriter.Write(SmtpUsername, TagConstants.SmtpUsername);

					// The password is stored only in its encrypted form and is decrypted again
					// with the same null second argument when loading.
					var encrypted = new Encryption().EncryptData(_smtpPassword, null);

					streamWriter.Write(encrypted, TagConstants.SmtpPassword);

					// The last field, which Deserialize reads only for file versions above 1538.
					streamWriter.Write(IncludeDeprecatedMailFooter, TagConstants.IncludeDeprecatedMailFooter);
				}
			}
			finally
			{
				if (fs != null)
				{
					fs.Dispose();
				}
			}
		}

		private FileOpenResult Deserialize(string path)
		{
			Stream fs = null;
			try
			{
				fs = new FileStream(path, FileMode.Open);
				using (BStreamReader streamReader = new BStreamReader(fs))
				{
					fs = null;
					int version = streamReader.ReadInt16();
					// Rejects files from a newer format. The caller receives InvalidFileVersion
					// without defaults being applied.
					if (version > CurrentVersion)
					{
						KontotickerLogging.Log(
							string.Format(CultureInfo.InvariantCulture,
								"KontoTickerEinstellungen.Load: falsche Dateiversion - erwartet max {0}, gelesen {1}",
								CurrentVersion, version));

						return FileOpenResult.InvalidFileVersion;
					}
					// Only files above version 1536 contain the ProductVersion group, so older
					// files skip it.
					if (version > MinVerionSupportingCheckProgramVersion)
					{
						_writtenByVersion.Deserialize(streamReader, version);
						// A positive result means the file was written by a newer program version
						// than the running one.
						if (_writtenByVersion.CompareProgramVersionTo(_currentProgramVersion.ProgramVersion) > 0)
						{
							KontotickerLogging.Log(
								string.Format(CultureInfo.InvariantCulture,
									"KontoTickerEinstellungen.Load: falsche Programmversion - erwartet max {0}, gelesen {1}",
									_currentProgramVersion.ProgramVersion, _writtenByVersion.ProgramVersion));
							return FileOpenResult.InvalidFileVersion;
						}
					}
					Intervall = streamReader.ReadInt32(TagConstants.Intervall);
					// Legacy Items
					if (version < _minVersionSupportingKennwortNutzen)
					{
						streamReader.ReadBoolean(TagConstants.KennwortNutzen);
					}
					// End Legacy
					EmailBenachrichtigungAktivieren =
						streamReader.ReadBoolean(TagConstants.EmailBenachrichtigungAktivieren);
					EmailAdresse = streamReader.ReadString(TagConstants.EmailAdresse);
					BenachrichtigungFuerNeue = streamReader.ReadBoolean(TagConstants.BenachrichtigungFuerNeue);
					EndsaldoAufnehmen = streamReader.ReadBoolean(TagConstants.EndsaldoAufnehmen);
					NurBenachrichtigenWennGrenzeUeberschritten =
						streamReader.ReadBoolean(TagConstants.NurBenachrichtigenWennGrenzeUeberschritten);
					ZahlungseingangAb = streamReader.ReadDecimal(TagConstants.ZahlungseingangAb);
					ZahlungsausgangAb = streamReader.ReadDecimal(TagConstants.ZahlungsausgangAb);
					BeiFehlerBenachrichtigen = streamReader.ReadBoolean(TagConstants.BeiFehlerBenachrichtigen);
					FuerJedeWiederholung = streamReader.ReadBoolean(TagConstants.FuerJedeWiederholung);
					BeimWegfallBenachrichtigen = streamReader.ReadBoolean(TagConstants.BeimWegfallBenachrichtigen);
					// All version gates use a strict greater-than. For example, a file of version
					// 256 has no position fields, while 257 does.
					if (version > _minVersionSupportingPostion)
					{
						CurrentStartLocation = streamReader.ReadInt32(TagConstants.CurrentStartLocation);
						CurrentLeft = streamReader.ReadDouble(TagConstants.CurrentLeft);
						CurrentTop = streamReader.ReadDouble(TagConstants.CurrentTop);
					}
					if (version > _minVersionSupportingBackup)
					{
						MaxBackupCount = streamReader.ReadInt32(TagConstants.MaxBackupCount);
						MinutesBetweenBackups = streamReader.ReadInt32(TagConstants.MinutesBetweenBackups);
					}
					if (version > _minVersionSupportingWindowSize)
					{
						CurrentWidth = streamReader.ReadDouble(TagConstants.CurrentWidth);
						CurrentHeight = streamReader.ReadDouble(TagConstants.CurrentHeight);
					}
					else
					{
						// Older files carry no window size, so a fixed 700 by 400 is used.
						CurrentWidth = 700;
						CurrentHeight = 400;
					}
					// For versions up to 1280 ArchivPeriodDays keeps the constructor default of
					// 60.
					if (version > _minVersionSupportingXmlFiles)
					{
						// Read the Dauerauftrag Archiv Days
						ArchivPeriodDays = streamReader.ReadInt32(TagConstants.ArchivPeriodDays);
						// Force to Default value when set <= 0.
						if (ArchivPeriodDays < 1) ArchivPeriodDays = DefaultArchivPeriodDays;
					}
					// Because the test is strict, only files of version 1538 and later contain the
					// SMTP fields. The deprecation flag below exists only in version 1539.
					if (version > _minVersionSupportingSmtpServer)
					{
						SmtpServer = streamReader.ReadString(TagConstants.SmtpServer);
						SmtpPort = streamReader.ReadInt32(TagConstants.SmtpPort);
						SmtpUsername = streamReader.ReadString(TagConstants.SmtpUsername);

						var encrypted = streamReader.ReadString(TagConstants.SmtpPassword);

						SmtpPassword = new Encryption().DecryptData(encrypted, null);
					}
					if (version > _minVersionSupportingDeprecationMessage)
					{
						IncludeDeprecatedMailFooter = streamReader.ReadBoolean(TagConstants.IncludeDeprecatedMailFooter);
					}
				}

			}
			finally
			{
				// The Intervall setter raised this flag while reading. Clearing it, including on
				// the early returns, keeps a load from firing IntervallChanged on the next Save.
				_intervallChanged = false;
				if (fs != null)
				{
					fs.Dispose();
				}
			}
			return FileOpenResult.Success;
		}

		/// <summary>
		/// Resets only Intervall, to 15; every other field keeps its current value.
		/// </summary>
		private void SetDefaultValues()
		{
			Intervall = DefaultIntervall;
		}

		#endregion Methods 

		#region Helpers (1) 

		void OnKontoTickerEinstellungen_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			IsDirty = true;
			// Interval changes and the flag's own notification are excluded so they do not count
			// as changes to the notification settings.
			if (e.PropertyName != "Intervall" && e.PropertyName != "IsBenachrichtigungDirty")
				IsBenachrichtigungDirty = true;
		}

		#endregion Helpers 

		/// <summary>
		/// Tag names passed alongside each value. KennwortNutzen is only read, for legacy files,
		/// and is never written.
		/// </summary>
		private static class TagConstants
		{
			public const string Intervall = "Intervall";
			public const string ProductVersion = "ProductVersion";
			public const string KennwortNutzen = "KennwortNutzen";
			public const string EmailBenachrichtigungAktivieren = "EmailBenachrichtigungAktivieren";
			public const string EmailAdresse = "EmailAdresse";
			public const string BenachrichtigungFuerNeue = "BenachrichtigungFuerNeue";
			public const string EndsaldoAufnehmen = "EndsaldoAufnehmen";
			public const string NurBenachrichtigenWennGrenzeUeberschritten = "NurBenachrichtigenWennGrenzeUeberschritten";
			public const string ZahlungseingangAb = "ZahlungseingangAb";
			public const string ZahlungsausgangAb = "ZahlungsausgangAb";
			public const string BeiFehlerBenachrichtigen = "BeiFehlerBenachrichtigen";
			public const string FuerJedeWiederholung = "FuerJedeWiederholung";
			public const string BeimWegfallBenachrichtigen = "BeimWegfallBenachrichtigen";
			public const string CurrentStartLocation = "CurrentStartLocation";
			public const string CurrentLeft = "CurrentLeft";
			public const string CurrentTop = "CurrentTop";
			public const string MaxBackupCount = "MaxBackupCount";
			public const string MinutesBetweenBackups = "MinutesBetweenBackups";
			public const string CurrentWidth = "CurrentWidth";
			public const string CurrentHeight = "CurrentHeight";
			public const string ArchivPeriodDays = "ArchivPeriodDays";
			public const string SmtpServer = "SmtpServer";
			public const string SmtpPort = "SmtpPort";
			public const string SmtpUsername = "SmtpUsername";
			public const string SmtpPassword = "SmtpPassword";
			public const string IncludeDeprecatedMailFooter = "IncludeDeprecatedMailFooter";
		}

		/// <summary>
		/// Written at the start of each saved file; Deserialize rejects any file above it.
		/// </summary>
		private const int CurrentVersion = 1539;  // last version 1538
		private const int DefaultArchivPeriodDays = 60;
		private const int DefaultIntervall = 15;
		/// <summary>
		/// This and the constants below are compared with strict greater-than, so a feature appears
		/// only in files of a version above its constant.
		/// </summary>
		private const int MinVerionSupportingCheckProgramVersion = 1536;
		private const int _minVersionSupportingKennwortNutzen = 1280;
		private const int _minVersionSupportingPostion = 256;
		private const int _minVersionSupportingBackup = 512;
		private const int _minVersionSupportingWindowSize = 768;
		private const int _minVersionSupportingXmlFiles = 1280;
		private const int _minVersionSupportingSmtpServer = 1537;
		private const int _minVersionSupportingDeprecationMessage = 1538;

	}
}
