/*
 * Holds the account ticker's in-memory data (accounts, contacts, messages, a TechDb string and a
 * password) as a single lazily created instance behind a recursive ReaderWriterLockSlim. Readers
 * get deep-ish clones, and writers go through update methods that look up the live object by
 * Ident, KontaktId or Hash and copy selected fields onto it. Every mutation raises DataChanged
 * after its own lock is released, either at once or through a NotificationBuffer that merges
 * bursts into one event. The same containers are streamed through Serialize/Deserialize, and
 * SynchronizeAccounts merges accounts, contacts and the password handed in from MeinGeld.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base;
using Rendazo.UI.Controls;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
  /// <summary>
  /// Implements the data interface, stream serialization and disposal; only the static Instance
  /// property creates it, because the constructor is private.
  /// </summary>
  public class KontoTickerData : IKontoTickerData, IStreamWriterReaderSerializable, IDisposable
  {
    #region Constants
    /// <summary>
    /// Tag names written next to the stream values, so Serialize and Deserialize must use the same
    /// strings.
    /// </summary>
    private static class TagConstants
    {
      public const string Version = "Version";
      public const string ProductVersion = "ProductVersion";
    }
    
    /// <summary>
    /// Format version written by Serialize; Deserialize rejects anything higher and switches read
    /// paths on lower values (below 3, 3, and 4).
    /// </summary>
    private const short StreamVersion = 4;
    #endregion

    #region Properties & Attribuites
    private readonly VersionInfoHelper _currentProgramVersion;
    private readonly VersionInfoHelper _dataWrittenByVersion;
    /// <summary>
    /// Created with SupportsRecursion because many public methods call each other while already
    /// holding the lock (for example GetKontenClone calls GetKontakteClone, and UpdateKontakt calls
    /// AddKontakt).
    /// </summary>
    private readonly ReaderWriterLockSlim _locker;
    private static KontoTickerData _instance;
    /// <summary>
    /// Guards creation and dropping of the singleton; it is separate from _locker, which guards the
    /// data itself.
    /// </summary>
    private static readonly object Padlock = new object();
    /// <summary>
    /// Collects change notifications when ImmediateCallDataChanged is false and delivers them
    /// merged to HandleDataChangedNotification.
    /// </summary>
    private NotificationBuffer<KontoTickerDataChangedEventArgs> _dataChangedNotification;
    /// <summary>
    /// Container of the five data objects; the private accessor properties below fetch each one by
    /// type.
    /// </summary>
    private SerializableDataWithFactory _data;

    #endregion

    #region ctor
    private KontoTickerData()
    {
      _currentProgramVersion = new VersionInfoHelper();
      _dataWrittenByVersion = new VersionInfoHelper { ProgramVersion = "0.0.0.0" };
      _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
      // The buffer is built before InitSerializableData, so a notification could be queued as soon
      // as the data exists.
      _dataChangedNotification = new NotificationBuffer<KontoTickerDataChangedEventArgs>(HandleDataChangedNotification) { NotificationDelay = 50 };
      InitSerializableData();
    }

    /// <summary>
    /// Merges all buffered notifications into one event whose Types list holds each change type
    /// once, in first-seen order. For example, buffered [Konto, Buchung] and [Buchung, Message]
    /// give [Konto, Buchung, Message].
    /// </summary>
    private void HandleDataChangedNotification(object sender, IEnumerable<KontoTickerDataChangedEventArgs> data)
    {
      // Without subscribers the buffered notifications are dropped without logging.
      if (DataChanged == null)
      {
        return;
      }

      var args = new KontoTickerDataChangedEventArgs(new List<KontoTickerDataChangedType>());
      foreach (var kontoTickerDataChangedEventArgs in data)
      {
        foreach (var t in kontoTickerDataChangedEventArgs.Types)
        {
          if (!args.Types.Contains(t))
          {
            args.Types.Add(t);
          }
        }
      }

      // Aggregate starts from the empty string, so the logged text begins with the separator, e.g.
      // ", Konto, Buchung".
      var types = args.Types.Aggregate("", (current, type) => current + ", " + type);
      KontotickerLogging.Log("Trigger DataChanged " + types);
      DataChanged(this, args);
    }

    /// <summary>
    /// Routes a change either synchronously to DataChanged or into the delay buffer (delay value
    /// 50), depending on ImmediateCallDataChanged at the time of the call.
    /// </summary>
    private void TriggerDataChanged(params KontoTickerDataChangedType[] types)
    {
      if (ImmediateCallDataChanged)
      {
        DataChanged?.Invoke(this, new KontoTickerDataChangedEventArgs(new List<KontoTickerDataChangedType>(types)));
      }
      else
      {
        _dataChangedNotification.AddNotification(new KontoTickerDataChangedEventArgs(types.ToList()));
      }
    }

    #endregion

    #region Lock / Unlock
    private void ReadLock()
    {
      _locker.EnterReadLock();
    }

    private void UpgradableReadLock()
    {
      _locker.EnterUpgradeableReadLock();
    }

    private void WriteLock()
    {
      _locker.EnterWriteLock();
    }

    private void ReadUnlock()
    {
      _locker.ExitReadLock();
    }

    private void UpgradableReadUnlock()
    {
      _locker.ExitUpgradeableReadLock();
    }

    private void WriteUnlock()
    {
      _locker.ExitWriteLock();
    }

    #endregion

    #region Instance / DropInstance
    /// <summary>
    /// Creates the single instance on first access under Padlock; later calls return the same
    /// object until DropInstance resets it.
    /// </summary>
    public static IKontoTickerData Instance
    {
      get
      {
        lock (Padlock)
        {
          return _instance ?? (_instance = new KontoTickerData());
        }
      }
    }

    /// <summary>
    /// Empties and releases the data, disposes the lock and notification buffer, and nulls the
    /// field so the next Instance access builds a fresh object. It does nothing when no instance
    /// exists.
    /// </summary>
    public static void DropInstance()
    {
      lock (Padlock)
      {
        if (_instance == null) return;
        _instance._data?.Clear();
        _instance._data = null;
        _instance.Dispose();
        _instance = null;
      }
    }

    #endregion

    #region SerializableHandling

    /// <summary>
    /// Registers interface-to-class pairs so that _data can construct the right concrete types when
    /// reading a stream. It then adds one empty instance of each container, which the accessor
    /// properties below rely on.
    /// </summary>
    private void InitSerializableData()
    {
      // Konstruiere die SerializableDataWithFactory
      _data = new SerializableDataWithFactory("KontotickerData");
      _data.RegisterClass<IKontoTickerKonten, KontoTickerKonten>();
      _data.RegisterClass<IKontoTickerTechDb, KontoTickerTechDb>();
      _data.RegisterClass<IKontoTickerKontakte, KontoTickerKontakte>();
      _data.RegisterClass<IMessageCollection, MessageCollection>();
      _data.RegisterClass<IKontoTickerKennwort, KontoTickerKennwort>();
      _data.RegisterClass<IKontoTickerKonto, KontoTickerKonto>();
      _data.RegisterClass<IKontoTickerKontakt, KontoTickerKontakt>();

      _data.Add(new KontoTickerKonten());
      _data.Add(new KontoTickerTechDb());
      _data.Add(new KontoTickerKontakte());
      _data.Add(new MessageCollection());
      _data.Add(new KontoTickerKennwort());
    }

    /// <summary>
    /// Each accessor returns the first object of its exact type in _data; with the setup above
    /// there is one of each.
    /// </summary>
    private KontoTickerKonten Konten => _data.FirstDataOfType<KontoTickerKonten>();
    private KontoTickerTechDb TechDbObj => _data.FirstDataOfType<KontoTickerTechDb>();
    private KontoTickerKontakte Kontakte => _data.FirstDataOfType<KontoTickerKontakte>();
    private MessageCollection Messages => _data.FirstDataOfType<MessageCollection>();
    private KontoTickerKennwort Kennwort => _data.FirstDataOfType<KontoTickerKennwort>();
    #endregion

    #region business methods

    /// <summary>
    /// A positive result makes Deserialize reject the stream as written by a newer program version.
    /// </summary>
    private int CompareDataVersionToProgramVersion()
    {
      return _dataWrittenByVersion.CompareProgramVersionTo(_currentProgramVersion.ProgramVersion);
    }

    #endregion

    #region IKontoTickerData Members

    /// <summary>
    /// When true, every change raises DataChanged synchronously on the calling thread; when false,
    /// changes are buffered and merged.
    /// </summary>
    public bool ImmediateCallDataChanged { get; set; }

    /// <summary>
    /// Delivers buffered notifications now instead of waiting for the buffer delay.
    /// </summary>
    public void FireDataChangedNow()
    {
      _dataChangedNotification.FireNotification();
    }

    /// <summary>
    /// Runs the contact migration under the write lock. On success it clears TechDb (the setter
    /// re-enters the lock, which the recursive policy allows) and signals both changes.
    /// </summary>
    public void OnStartup()
    {
      // Hinweis: Es muss eine WriteAccess-Sperre aufgebaut werden
      WriteLock();
      try
      {
        if (Kontakte.MigrateContacts())
        {
          TechDb = string.Empty;
          TriggerDataChanged(KontoTickerDataChangedType.Kontakt, KontoTickerDataChangedType.TechDb);
        }
      }
      finally
      {
        WriteUnlock();
      }
    }

    public IList<IKontoTickerKonto> GetKontenClone()
    {
      return GetKontenClone(false);
    }

    /// <summary>
    /// Clones every KontoTickerKonto, passing mitBuchungen through to the clone. Each clone is then
    /// linked via FixupKontakt to one shared list of contact clones, so the result holds no
    /// references to live contacts.
    /// </summary>
    public IList<IKontoTickerKonto> GetKontenClone(bool mitBuchungen)
    {
      ReadLock();
      try
      {
        var kontakte = GetKontakteClone();
        var result = new List<IKontoTickerKonto>();
        foreach (var konto in Konten.OfType<KontoTickerKonto>())
        {
          var clone = konto.MemberwiseClone(mitBuchungen);
          clone.FixupKontakt(kontakte);
          result.Add(clone);
        }

        return result;
      }
      finally
      {
        ReadUnlock();
      }
    }

    public IKontoTickerKonto GetKontoClone(string ident)
    {
      return GetKontoClone(ident, false);
    }

    /// <summary>
    /// Returns null when no account has the given Ident; otherwise a single clone linked to freshly
    /// cloned contacts.
    /// </summary>
    public IKontoTickerKonto GetKontoClone(string ident, bool mitBuchungen)
    {
      ReadLock();
      try
      {
        IList<IKontoTickerKontakt> kontakte = GetKontakteClone();
        var konto = Konten.FirstOrDefault(k => k.Ident == ident) as KontoTickerKonto;
        if (konto == null)
        {
          return null;
        }
        KontoTickerKonto result = konto.MemberwiseClone(mitBuchungen);
        result.FixupKontakt(kontakte);
        return result;
      }
      finally
      {
        ReadUnlock();
      }
    }

    /// <summary>
    /// Clones only entries that are KontoTickerKontakt; an absent Kontakte container yields an
    /// empty list.
    /// </summary>
    public IList<IKontoTickerKontakt> GetKontakteClone()
    {
      ReadLock();
      try
      {
        var result = new List<IKontoTickerKontakt>();
        if (Kontakte != null)
        {
          result.AddRange(Kontakte.OfType<KontoTickerKontakt>().Select(kontakt => kontakt.MemberwiseClone()));
        }

        return result;
      }
      finally
      {
        ReadUnlock();
      }
    }

    public IList<IKontoTickerBuchung> GetBuchungenClone()
    {
      return GetBuchungenClone("");
    }

    /// <summary>
    /// A null or empty ident clones the bookings of all accounts; an unknown ident yields an empty
    /// list rather than an exception.
    /// </summary>
    public IList<IKontoTickerBuchung> GetBuchungenClone(string ident)
    {
      ReadLock();
      try
      {
        var result = new List<IKontoTickerBuchung>();
        if (string.IsNullOrEmpty(ident))
        {
          result.AddRange(Konten.SelectMany(k => k.Buchungen).OfType<KontoTickerBuchung>()
            .Select(buchung => buchung.MemberwiseClone()));
        }
        else
        {
          var konto = Konten.FirstOrDefault(k => k.Ident == ident);
          if (konto != null)
            result.AddRange(konto.Buchungen.OfType<KontoTickerBuchung>().Select(buchung => buchung.MemberwiseClone()));
        }

        return result;
      }
      finally
      {
        ReadUnlock();
      }
    }

    /// <summary>
    /// Each message clone has its Account replaced by the matching account clone by Ident, or by
    /// null when no account with that Ident exists.
    /// </summary>
    public IList<IMessage> GetMessagesClone()
    {
      ReadLock();
      try
      {
        var result = new List<IMessage>();
        var kontenClone = GetKontenClone();
        foreach (var message in Messages.OfType<Message>())
        {
          var clone = message.MemberwiseClone();
          if (message.Account != null)
            clone.Account = kontenClone.FirstOrDefault(k => k.Ident == message.Account.Ident);
          result.Add(clone);
        }

        return result;
      }
      finally
      {
        ReadUnlock();
      }
    }

    /// <summary>
    /// A null konto selects only messages without an account. Otherwise it selects messages whose
    /// account Ident equals konto.Ident, then rebinds them to account clones as above.
    /// </summary>
    public IList<IMessage> GetMessagesClone(IKontoTickerKonto konto)
    {
      ReadLock();
      try
      {
        var result = new List<IMessage>();
        var kontenClone = GetKontenClone();
        foreach (var message in Messages.OfType<Message>())
        {
          if ((konto == null && message.Account == null) ||
              (konto != null && message.Account != null && konto.Ident == message.Account.Ident))
          {
            var clone = message.MemberwiseClone();
            if (message.Account != null)
              clone.Account = kontenClone.FirstOrDefault(k => k.Ident == message.Account.Ident);
            result.Add(clone);
          }
        }

        return result;
      }
      finally
      {
        ReadUnlock();
      }
    }

    public IKontoTickerKennwort GetKennwortClone()
    {
      ReadLock();
      try
      {
        // Returns a copy, so changes must come back through UpdateKennwort.
        return Kennwort.MemberwiseClone();
      }
      finally
      {
        ReadUnlock();
      }
    }

    /// <summary>
    /// The change event is raised in finally after the lock is released, so it fires even when the
    /// clear throws.
    /// </summary>
    public void ClearAllMessages()
    {
      WriteLock();
      try
      {
        Messages.ClearMessages();
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Message);
      }
    }

    public void ClearMessages(IKontoTickerKonto konto)
    {
      WriteLock();
      try
      {
        // Which messages are removed for the account is decided by MessageCollection.ClearMessage.
        Messages.ClearMessage(konto);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Message);
      }
    }

    public void RemoveMessage(IMessage message)
    {
      WriteLock();
      try
      {
        Messages.RemoveMessage(message);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Message);
      }
    }

    /// <summary>
    /// Returns a clone of the stored message with its Account rebound to an account clone. The
    /// result is null when the collection returns nothing or an object that is not a Message. The
    /// event fires in every case.
    /// </summary>
    public IMessage UpdateMessage(IMessage message)
    {
      Message returnMessage;
      WriteLock();
      try
      {
        returnMessage = Messages.UpdateMessage(message, Konten) as Message;
        if (returnMessage != null)
        {
          var konto = returnMessage.Account;
          returnMessage = returnMessage.MemberwiseClone();
          var kontenClone = GetKontenClone();
          if (konto != null)
            returnMessage.Account = kontenClone.FirstOrDefault(k => k.Ident == konto.Ident);
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Message);
      }
      return returnMessage;
    }

    /// <summary>
    /// Copies the query results of a cloned account onto the live account with the same Ident,
    /// merges bookings, and updates its contact. It throws if the account is missing.
    /// </summary>
    public void UpdateUmsatzabfrage(IKontoTickerKonto konto, List<IKontoTickerBuchung> buchungen)
    {
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException(
            "UpdateUmsatzabfrage: kein Konto mit Ident \"" + konto.Ident + "\" vorhanden");
        }
        destKonto.LUAbfrage = konto.LUAbfrage;
        destKonto.SaldoVom = konto.SaldoVom;
        destKonto.Endsaldo = konto.Endsaldo;
        destKonto.Blob = konto.Blob;
        destKonto.Grenztag = konto.Grenztag;
        destKonto.LetzteAktualisierungAm = konto.LetzteAktualisierungAm;
        // Only non-clone responses newer than the stored maximum are appended. For example, with a
        // stored MaxResponseId of 5 and incoming ids 4, 6 and 7, only 6 and 7 are added, and then
        // the maximum takes the incoming value.
        destKonto.LtResponseList.AddRange(
          konto.LtResponseList.Where(resp => !resp.IsClone && resp.ResponseId > destKonto.MaxResponseId));
        destKonto.MaxResponseId = konto.MaxResponseId;
        if (buchungen != null)
        {
          destKonto.UpdateBuchungen(buchungen);
        }

        // UpdateKontakt takes the write lock again recursively and raises its own contact change
        // event before this method's event.
        UpdateKontakt(konto.Kontakt);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Buchung, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Replaces the stored holdings list completely; with updateKontakt set, it merges contact data
    /// through UpdateKontaktData rather than overwriting the contact.
    /// </summary>
    public void UpdateBestandsabfrage(IKontoTickerKonto konto, bool updateKontakt)
    {
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException(
            "UpdateBestandsabfrage: kein Konto mit Ident \"" + konto.Ident + "\" vorhanden");
        }

        destKonto.LtBestandsabfrageList.Clear();
        destKonto.LtBestandsabfrageList.AddRange(konto.LtBestandsabfrageList);
        if (updateKontakt)
        {
          UpdateKontaktData(konto.Kontakt);
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Bestandsabfrage, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Matches by KontaktId; an unknown contact changes nothing, but the change event is still
    /// raised.
    /// </summary>
    public void RemoveKontakt(IKontoTickerKontakt kontakt)
    {
      WriteLock();
      try
      {
        var kt = Kontakte.FirstOrDefault(k => k.KontaktId == kontakt.KontaktId);
        if (kt != null)
        {
          Kontakte.Remove(kt);
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Overwrites the stored contact's data and all pin fields from the argument. A contact that
    /// does not exist yet is added through AddKontakt. The early return still runs finally, so the
    /// event fires in both cases.
    /// </summary>
    public void UpdateKontakt(IKontoTickerKontakt kontakt)
    {
      WriteLock();
      try
      {
        var kt = Kontakte.FirstOrDefault(k => k.KontaktId == kontakt.KontaktId);
        if (kt == null)
        {
          AddKontakt(kontakt);
          return;
        }

        kt.PinValid = kontakt.PinValid;
        kt.PinDisabled = kontakt.PinDisabled;
        kt.KontaktData = kontakt.KontaktData;
        kt.Pin = kontakt.Pin;
        kt.StorePin = kontakt.StorePin;
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Adds the contact only when its KontaktId is unknown; an existing contact is left unchanged.
    /// </summary>
    public void AddKontaktData(IKontoTickerKontakt kontakt)
    {
      WriteLock();
      try
      {
        var kt = Kontakte.FirstOrDefault(k => k.KontaktId == kontakt.KontaktId);
        if (kt == null)
        {
          AddKontakt(kontakt);
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Merges instead of overwriting. KontaktData is taken only when it is not blank, and a pin is
    /// taken only when the stored pin is empty, which also resets StorePin, PinValid and
    /// PinDisabled to false.
    /// </summary>
    public void UpdateKontaktData(IKontoTickerKontakt kontakt)
    {
      WriteLock();
      try
      {
        var kt = Kontakte.FirstOrDefault(k => k.KontaktId == kontakt.KontaktId);
        if (kt == null)
        {
          AddKontakt(kontakt);
          return;
        }

        if (!string.IsNullOrWhiteSpace(kontakt.KontaktData))
        {
          kt.KontaktData = kontakt.KontaktData;
        }

        if (!string.IsNullOrEmpty(kontakt.Pin) && string.IsNullOrEmpty(kt.Pin))
        {
          kt.Pin = kontakt.Pin;
          kt.StorePin = false;
          kt.PinValid = false;
          kt.PinDisabled = false;
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Overwrites only the pin-related fields and leaves KontaktData untouched.
    /// </summary>
    public void UpdatePinData(IKontoTickerKontakt kontakt)
    {
      WriteLock();
      try
      {
        var kt = Kontakte.FirstOrDefault(k => k.KontaktId == kontakt.KontaktId);
        if (kt == null)
        {
          AddKontakt(kontakt);
          return;
        }

        kt.PinValid = kontakt.PinValid;
        kt.PinDisabled = kontakt.PinDisabled;
        kt.Pin = kontakt.Pin;
        kt.StorePin = kontakt.StorePin;
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Accepts only clones; a null or non-clone argument returns silently without an event. It
    /// copies the suspension flag, the active flag and the contact id onto the live account.
    /// </summary>
    public void UpdateKontoAndKontaktId(IKontoTickerKonto konto)
    {
      if (konto?.IsClone != true) return;
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException("UpdateKonto: kein Konto mit Ident \"" + konto.Ident +
                                                       "\" vorhanden");
        }

        destKonto.IstAusgesetzt = konto.IstAusgesetzt;
        destKonto.IsActive = konto.IsActive;
        destKonto.KontaktID = konto.KontaktID;
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Same as UpdateKontoAndKontaktId but leaves KontaktID unchanged.
    /// </summary>
    public void UpdateKonto(IKontoTickerKonto konto)
    {
      if (konto?.IsClone != true) return;
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException("UpdateKonto: kein Konto mit Ident \"" + konto.Ident +
                                                       "\" vorhanden");
        }

        destKonto.IstAusgesetzt = konto.IstAusgesetzt;
        destKonto.IsActive = konto.IsActive;
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Changes nothing and only raises the account change notification, for callers that edited
    /// data elsewhere.
    /// </summary>
    public void UpdateKonten()
    {
      TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Kontoverwaltung);
    }

    public void UpdateBuchungen()
    {
      TriggerDataChanged(KontoTickerDataChangedType.Buchung);
    }

    /// <summary>
    /// Accepts only clones. Every booking of the account with the same Hash receives the read flag,
    /// so duplicates by hash stay consistent. A missing account or hash throws.
    /// </summary>
    public void UpdateBuchungGelesen(IKontoTickerBuchung buchung, bool triggerEvent)
    {
      if (buchung?.IsClone != true) return;
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == buchung.KontoIdent);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException("UpdateBuchungGelesen: kein Konto mit Ident \"" +
                                                       buchung.KontoIdent + "\" vorhanden");
        }

        var dest = destKonto.Buchungen.Where(b => b.Hash == buchung.Hash).ToList();
        if (!dest.Any())
        {
          throw new KontoTickerObjectNotFoundException("UpdateBuchungGelesen: keine Buchung mit Hash \"" +
                                                       buchung.Hash + "\" vorhanden");
        }

        foreach (var b in dest)
        {
          b.Gelesen = buchung.Gelesen;
        }
      }
      finally
      {
        WriteUnlock();
        if (triggerEvent)
        {
          TriggerDataChanged(KontoTickerDataChangedType.Buchung);
        }
      }
    }

    /// <summary>
    /// Unlike UpdateBuchungGelesen, this method does not require a clone.
    /// </summary>
    public void UpdateBuchungBereitsUebertragen(IKontoTickerBuchung buchung, bool triggerEvent)
    {
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == buchung.KontoIdent);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException("UpdateBuchungBereitsUebertragen: kein Konto mit Ident \"" +
                                                       buchung.KontoIdent + "\" vorhanden");
        }

        var dest = destKonto.Buchungen.Where(b => b.Hash == buchung.Hash).ToList();
        if (!dest.Any())
        {
          throw new KontoTickerObjectNotFoundException("UpdateBuchungBereitsUebertragen: keine Buchung mit Hash \"" +
                                                       buchung.Hash + "\" vorhanden");
        }

        // Among same-hash bookings it prefers an exact BuchungId match and otherwise takes one
        // whose id is still 0, then assigns the incoming id to it. For example, ids [0, 17] with
        // incoming 42 pick the 0 entry, which becomes 42. If neither exists, nothing changes and
        // nothing is thrown.
        var bu = dest.FirstOrDefault(b => b.BuchungId == buchung.BuchungId);
        if (bu == null)
        {
          bu = dest.FirstOrDefault(b => b.BuchungId == 0);
        }

        if (bu != null)
        {
          if (bu.BuchungId == 0)
          {
            bu.BuchungId = buchung.BuchungId;
          }
          bu.BereitsUebertragen = true;
          bu.Gelesen = true;
        }
      }
      finally
      {
        WriteUnlock();
        if (triggerEvent)
        {
          TriggerDataChanged(KontoTickerDataChangedType.Buchung);
        }
      }
    }

    public void UpdateBuchungenGelesen(bool gelesen)
    {
      WriteLock();
      try
      {
        Konten.UpdateBuchungenGelesen(gelesen);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Buchung);
      }
    }

    /// <summary>
    /// Groups the bookings by account so each account is looked up once. An unknown account throws
    /// mid-loop, leaving groups processed earlier already marked. Bookings whose hash matches
    /// nothing are skipped.
    /// </summary>
    public void UpdateBuchungenMailWasSend(List<IKontoTickerBuchung> mailsToSendFor)
    {
      WriteLock();
      try
      {
        var gruppen = mailsToSendFor.GroupBy(b => b.KontoIdent);
        foreach (var gruppe in gruppen)
        {
          var konto = Konten.FirstOrDefault(k => k.Ident == gruppe.Key);
          if (konto == null)
          {
            throw new KontoTickerObjectNotFoundException("UpdateBuchungenMailWasSend: kein Konto mit Ident \"" + gruppe.Key +
                                                         "\" vorhanden");
          }
          foreach (var buchung in gruppe)
          {
            var dest = konto.Buchungen.Where(b => b.Hash == buchung.Hash).ToList();
            foreach (var b in dest)
            {
              b.MailWasSend = true;
              b.SendMail = false;
            }
          }
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Buchung);
      }
    }

    public string TechDb
    {
      get
      {
        ReadLock();
        try
        {
          return TechDbObj.TechDb;
        }
        finally
        {
          ReadUnlock();
        }
      }

      // Compares under an upgradeable read lock and upgrades to write only when the value differs
      // by ordinal comparison. Setting an equal value therefore raises no event. Only one thread
      // can hold upgradeable mode, so the compare and the write cannot interleave with another
      // setter.
      set
      {
        var techDbVerändert = false;

        UpgradableReadLock();
        try
        {
          if (string.Compare(value, TechDbObj.TechDb, StringComparison.Ordinal) == 0) return;
          techDbVerändert = true;
          WriteLock();
          try
          {
            TechDbObj.TechDb = value;
          }
          finally
          {
            WriteUnlock();
          }
        }
        finally
        {
          UpgradableReadUnlock();
          if (techDbVerändert)
          {
            TriggerDataChanged(KontoTickerDataChangedType.TechDb);
          }
        }
      }
    }

    /// <summary>
    /// A null argument is ignored. The update happens when the usage flag, the taken-over flag or
    /// the password check by Verify differs from the stored values, using the same
    /// upgradeable-then-write pattern as the TechDb setter.
    /// </summary>
    public void UpdateKennwort(IKontoTickerKennwort kennwort)
    {
      if (kennwort == null)
      {
        return;
      }

      var kennwortVerändert = false;

      UpgradableReadLock();
      try
      {
        // Noch einmal pruefen, ob sich die Daten geaendert haben
        var oldKennwort = Kennwort;
        if (kennwort.KennwortNutzen != oldKennwort.KennwortNutzen
            || kennwort.VonMeinGeldUebernommen != Kennwort.VonMeinGeldUebernommen
            || !kennwort.Verify(oldKennwort.Kennwort)
        )
        {
          kennwortVerändert = true;
          WriteLock();
          try
          {
            oldKennwort.Kennwort = kennwort.Kennwort;
            oldKennwort.KennwortNutzen = kennwort.KennwortNutzen;
            oldKennwort.VonMeinGeldUebernommen = kennwort.VonMeinGeldUebernommen;
          }
          finally
          {
            WriteUnlock();
          }
        }
      }
      finally
      {
        UpgradableReadUnlock();
        if (kennwortVerändert)
        {
          TriggerDataChanged(KontoTickerDataChangedType.Kennwort, KontoTickerDataChangedType.Kontoverwaltung);
        }
      }
    }

    /// <summary>
    /// Removes every contact that no account references by KontaktID, then relinks the accounts to
    /// the remaining contacts.
    /// </summary>
    public void DeleteAndFixupKontakte()
    {
      WriteLock();
      try
      {
        var kontaktIds = Konten.Select(kontoTickerKonto => kontoTickerKonto.KontaktID).ToList();
        // ToList snapshots the matches, because RemoveKontakt modifies Kontakte while the loop
        // runs.
        foreach (var kontakt in Kontakte.Where(c => !kontaktIds.Contains(c.KontaktId)).ToList())
        {
          RemoveKontakt(kontakt);
        }

        Konten.FixupKontakte(Kontakte);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt);
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// For a known KontaktId, a pin is filled only when none is stored (resetting PinValid and
    /// StorePin), while KontaktData is always overwritten. Accounts are relinked to contacts
    /// afterwards in both cases.
    /// </summary>
    public void AddKontakt(IKontoTickerKontakt kontakt)
    {
      WriteLock();
      try
      {
        var kt = Kontakte.FirstOrDefault(k => k.KontaktId == kontakt.KontaktId);
        if (kt == null)
        {
          Kontakte.Add(kontakt);
        }
        else
        {
          if (string.IsNullOrEmpty(kt.Pin))
          {
            kt.Pin = kontakt.Pin;
            kt.PinValid = false;
            kt.StorePin = false;
          }

          kt.KontaktData = kontakt.KontaktData;
        }

        Konten.FixupKontakte(Kontakte);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Kontakt);
      }
    }

    /// <summary>
    /// Adds the given object itself, not a copy, then relinks all accounts to the contact list.
    /// </summary>
    public void AddKonto(IKontoTickerKonto konto)
    {
      WriteLock();
      try
      {
        Konten.Add(konto);
        Konten.FixupKontakte(Kontakte);
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto);
      }
    }

    /// <summary>
    /// A live, non-clone instance is removed directly; a clone or an unknown object is resolved to
    /// the stored account by Ident first. No match removes nothing.
    /// </summary>
    public void RemoveKonto(IKontoTickerKonto konto)
    {
      WriteLock();
      try
      {
        if (!konto.IsClone && Konten.Contains(konto))
        {
          Konten.Remove(konto);
        }
        else
        {
          var realKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
          if (realKonto != null)
          {
            Konten.Remove(realKonto);
          }
        }
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    /// <summary>
    /// Delegates archiving to each account up to stichTag; unlike the other mutators, it raises no
    /// change event.
    /// </summary>
    public void ArchiveOutDatedData(DateTime stichTag)
    {
      WriteLock();
      try
      {
        foreach (var konto in Konten)
        {
          konto.ArchiveOutDatedData(stichTag);
        }
      }
      finally
      {
        WriteUnlock();
      }
    }

    public event KontoTickerDataChangedEventHandler DataChanged;

    /// <summary>
    /// loescht alle Buchungen eines Kontos, nicht aber die Stammdaten
    /// </summary>
    /// <param name="konto"></param>
    public void ClearBuchungen(IKontoTickerKonto konto)
    {
      WriteLock();
      try
      {
        var destKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
        if (destKonto == null)
        {
          throw new KontoTickerObjectNotFoundException(
            "UpdateUmsatzabfrage: kein Konto mit Ident \"" + konto.Ident + "\" vorhanden");
        }

        destKonto.LtResponseList.Clear();
        destKonto.Buchungen.Clear();
      }
      finally
      {
        WriteUnlock();
        TriggerDataChanged(KontoTickerDataChangedType.Konto, KontoTickerDataChangedType.Buchung, KontoTickerDataChangedType.Kontoverwaltung);
      }
    }

    #endregion

    #region IStreamWriterReaderSerializable member
    /// <exception cref="InvalidLoginInfoException"></exception>
    /// <exception cref="InvalidKennwortException"></exception>
    public void Deserialize(BStreamReader reader, int parentVersionToCheck)
    {
      if (reader == null)
      {
        throw new ArgumentNullException(nameof(reader));
      }

      // Schreib-Sperre und Speicher loeschen
      WriteLock();
      try
      {
        var version = reader.ReadInt16(TagConstants.Version);
        // A stream newer than StreamVersion is refused before anything is read into the
        // containers.
        if (version > StreamVersion)
        {
          throw new InvalidVersionException();
        }
        // Only version 4 streams carry the writing program's version; data written by a newer
        // program is rejected.
        if (version > 3)
        {
          _dataWrittenByVersion.Deserialize(reader, version);
          if (CompareDataVersionToProgramVersion() > 0)
          {
            throw new InvalidVersionException();
          }
        }

        // Versions 1 and 2 store the containers one after another in this fixed order, read into
        // the existing objects without clearing them. The password block exists only from version
        // 2 on, so version 1 keeps the default password object.
        if (version < 3)
        {
          Konten.Deserialize(reader, version);
          TechDbObj.Deserialize(reader, version);
          Kontakte.Deserialize(reader, version);
          Konten.FixupKontakte(Kontakte);
          Messages.Deserialize(reader, version);
          Messages.FixupKonten(Konten);
          if (version > 1)
          {
            Kennwort.Deserialize(reader, version);
          }
        }
        else
        {
          // From version 3 on, the container is emptied and rebuilt from the stream using the
          // registered types; the accessors depend on the stream restoring one object of each
          // kind.
          _data.Clear();
          _data.Deserialize(reader, version);
          // Contacts and messages are stored by id only, so the references between accounts,
          // contacts and messages are restored after reading.
          Konten.FixupKontakte(Kontakte);
          Messages.FixupKonten(Konten);
        }
      }
      catch (InvalidVersionException ex)
      {
        KontotickerLogging.Log(ex);
        //Versionsnummernfehler abfangen, um Versionsfehlermeldung erzeugen zu können
        throw;
      }
      catch (Exception ex)
      {
        KontotickerLogging.Log(ex);
        throw;
      }
      finally
      {
        // Speicher-Sperre loesen
        WriteUnlock();
      }
    }
    /// <summary>
    /// Writes under the read lock the format version, the current program version inside a group,
    /// and then all containers. This is the layout the version 4 path of Deserialize expects.
    /// </summary>
    public void Serialize(BStreamWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException(nameof(writer));
      }

      ReadLock();
      try
      {
        writer.Write(StreamVersion, TagConstants.Version);
        writer.WriteGroupStart(TagConstants.ProductVersion);
        _currentProgramVersion.Serialize(writer);
        writer.WriteGroupEnd();
        _data.Serialize(writer);
      }
      finally
      {
        ReadUnlock();
      }
    }
    #endregion

    #region Dispose
    private bool _disposed;

    /// <summary>
    /// The _disposed flag makes repeated calls no-ops. Managed objects are released only when
    /// called from Dispose, never from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        _disposed = true;
        if (disposing)
        {
          // Dispose managed resources.
          _dataChangedNotification?.ClearNotifications();
          _dataChangedNotification?.Dispose();
          _dataChangedNotification = null;
          _locker.Dispose();
        }
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
    ~KontoTickerData()
    {
      // Do not re-create Dispose clean-up code here.
      // Calling Dispose(false) is optimal for readability and maintainability.
      Dispose(false);
    }

    /// <summary>
    /// Merges data from MeinGeld under the write lock. It first takes over the MeinGeld password
    /// when MeinGeld has accounts, the display has none, a password was passed and none is stored
    /// locally. Then it syncs each account's contact and the account itself.
    /// </summary>
    public void SynchronizeAccounts(IList<IKontoTickerKonto> ktKontenFromMg, IList<IKontoTickerKontakt> ktKontakteFromMg, IKontoTickerKennwort ktKennwortFromMg)
    {
      if (ktKontenFromMg == null) throw new ArgumentNullException(nameof(ktKontenFromMg));
      if (ktKontakteFromMg == null) throw new ArgumentNullException(nameof(ktKontakteFromMg));
      var sendePasswortVonMgAnDieAnzeige = false;
      // Hinweis: Es muss eine WriteAccess-Sperre aufgebaut werden
      WriteLock();
      try
      {
        // Goes through the singleton rather than this; the call nests inside the already held
        // write lock, which the recursive lock allows.
        var ktKonten = Instance.GetKontenClone();

        // Wenn Konten aus MeinGeld kommen, in der Anzeige aber noch keine vorhanden sind
        if (ktKontenFromMg.Any() && !ktKonten.Any() && ktKennwortFromMg != null)
        {
          // Das Kennwort holen
          var ktKennwort = GetKennwortClone();

          // Nur im Falle, dass in der Anzeige noch kein Kennwort gespeichert ist
          if (!ktKennwort.KennwortVorhanden)
          {
            // Kennwort von MeinGeld in die Anzeige uebertragen
            ktKennwort.Kennwort = ktKennwortFromMg.Kennwort;
            ktKennwort.VonMeinGeldUebernommen = true;
            // UpdateKennwort enters upgradeable read mode while this thread holds write mode,
            // which the recursive policy permits.
            UpdateKennwort(ktKennwort);
            sendePasswortVonMgAnDieAnzeige = true;
          }
        }

        // Konten aktualisieren
        foreach (var ktKontoFromMg in ktKontenFromMg)
        {
          // den Kontakt des Kontos finden, falls nicht vorhanden -> null
          var ktKontoKontaktFromMg = ktKontakteFromMg.FirstOrDefault(c => c.KontaktId == ktKontoFromMg.KontaktID);
          // den Kontakt auf jeden Fall synchronisieren
          SynchronizeKontaktFromMg(ktKontoKontaktFromMg);
          SynchronizeAccountFromMg(ktKontoFromMg);
        }
      }
      finally
      {
        // Schreib-Sperre loesen
        WriteUnlock();
        // Runs in finally, so the account event, the command to the other side (with the value
        // 5000u) and the balloon message are issued after the lock is released, even when the loop
        // threw.
        UpdateKonten();
        if (sendePasswortVonMgAnDieAnzeige)
        {
          KontotickerManager.Instance.SendMessageFromKontoticker(KontotickerConstants.CommandsForCommunication
            .KTSetPasswordFromMG, 5000u);
          var bmp = new BubbleMessageProvider(KontotickerConstants.Titel);
          bmp.SendMessage(
            "Das Kennwort der Datenbank wurde als Kennwort für die Anzeige übernommen!",
            BalloonIcon.Info);
        }
      }
    }

    /// <summary>
    /// A missing contact (null) is skipped; otherwise AddKontakt fills the pin only when empty and
    /// overwrites KontaktData.
    /// </summary>
    private void SynchronizeKontaktFromMg(IKontoTickerKontakt kontaktMg)
    {
      if (kontaktMg != null)
      {
        AddKontakt(kontaktMg);
      }
    }

    /// <summary>
    /// Takes no lock itself and relies on SynchronizeAccounts holding the write lock. An unknown
    /// account is added only when active; inactive unknown accounts are ignored.
    /// </summary>
    private void SynchronizeAccountFromMg(IKontoTickerKonto konto)
    {
      var ktKonto = Konten.FirstOrDefault(k => k.Ident == konto.Ident);
      if (ktKonto == null)
      {
        if (konto.IsActive)
        {
          AddKonto(konto);
        }
        return;
      }

      ktKonto.BLZ = konto.BLZ;
      ktKonto.Bankname = konto.Bankname;
      ktKonto.Kontonummer = konto.Kontonummer;
      ktKonto.Kontoname = konto.Kontoname;
      ktKonto.WaehrungSymbol = konto.WaehrungSymbol;
      ktKonto.Abgleichverfahren = konto.Abgleichverfahren;
      ktKonto.Zugang = konto.Zugang;
      // A contact id already assigned in the display is kept; the MeinGeld id is used only to fill
      // an empty one.
      if (string.IsNullOrEmpty(ktKonto.KontaktID))
        ktKonto.KontaktID = konto.KontaktID;
      ktKonto.HBCIUnterkonto = konto.HBCIUnterkonto;
      ktKonto.HBCIName = konto.HBCIName;
      ktKonto.Waehrungskuerzel = konto.Waehrungskuerzel;
      ktKonto.KontotypID = konto.KontotypID;
      ktKonto.Kontotyp = konto.Kontotyp;

      var letzteAktualisierungAmGeaendert = konto.LetzteAktualisierungAm > ktKonto.LetzteAktualisierungAm;
      if (letzteAktualisierungAmGeaendert)
      {
        ktKonto.LetzteAktualisierungAm = konto.LetzteAktualisierungAm;
      }

      // Query state is taken when MeinGeld is ahead on Grenztag or LUAbfrage, or when its update
      // date advanced while either value is equal. For example, equal Grenztag with a later
      // LetzteAktualisierungAm copies LUAbfrage, Blob and both balances.
      if (konto.Grenztag > ktKonto.Grenztag || konto.LUAbfrage > ktKonto.LUAbfrage ||
          // wenn die Daten nachtraeglich geaendert werden, muss die LUAbfrage geaendert werden
          (letzteAktualisierungAmGeaendert &&
           (konto.Grenztag == ktKonto.Grenztag || konto.LUAbfrage == ktKonto.LUAbfrage)))
      {
        ktKonto.LUAbfrage = konto.LUAbfrage;
        ktKonto.Grenztag = konto.Grenztag;
        ktKonto.Blob = konto.Blob;
        ktKonto.SaldoVom = konto.SaldoVom;
        ktKonto.Endsaldo = konto.Endsaldo;
      }

      // Suspension is only switched on from MeinGeld here and is never cleared by this
      // synchronization.
      if (konto.IstAusgesetzt)
      {
        ktKonto.IstAusgesetzt = konto.IstAusgesetzt;
      }
    }
  }
}
