/*
 * Runs the windowless part of the ticker. The constructor loads the settings, registers services
 * and wires the composite commands to private handlers. Start then loads the password-protected
 * data file, archives old entries, saves on each data change and schedules the transaction query.
 * Every query request goes through StartUmsatzabfrage, which swaps the scheduled
 * UmsatzabfrageTriggerCommand held in _umsatzabfrage. _password is the file key shared by
 * LoadData, SaveData and ChangePassword. ProcessWindowMessages is polled from outside, and Close
 * saves only if Start succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Prism.Commands;
using Rendazo.Kontoticker.Classes.Commands;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Classes.FileCommands;
using Rendazo.Kontoticker.Classes.Services;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base;
using Rendazo.MeinGeld.Services.Base.Consts;
using Rendazo.MeinGeld.Services.Base.Helper;
using Rendazo.Services.KontotickerWrapper.Umsatzabfrage;
using Rendazo.UI.Controls;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;
using static Rendazo.Kontoticker.Classes.KontotickerConstants;

namespace Rendazo.Kontoticker.Classes
{
    /// <summary>
    /// Der Start des Kontotickers ohne Fenster: Einstellungen, Daten, Umsatzabfrage, Kommandos und Fensternachrichten.
    /// </summary>
    public class KontotickerStart
    {
        public const string DataFileName = "KontoTickerData";

        private readonly IPasswordProvider _passwordProvider;
        private readonly Action _leave;
        private readonly BubbleMessageProvider _bubbleMessageProvider = new BubbleMessageProvider(Titel);
        private KontotickerPersistentData _persistentData;
        private UmsatzabfrageTriggerCommand _umsatzabfrage;
        /// <summary>
        /// Starts as the fixed private password and is replaced after a password prompt in LoadData
        /// or a change in ChangePassword.
        /// </summary>
        private string _password = CommonConsts.PrivatePassword;

        public KontotickerStart(ISwitchThread switchThread, IPasswordProvider passwordProvider, Action leave)
        {
            _passwordProvider = passwordProvider;
            _leave = leave;
            KontotickerManager.IsKontoticker = true;
            KontotickerManager.Instance.ReactOnDirection = DirectionForCommunication.FromMgToKontoticker;
            KontotickerManager.Instance.KontotickerFeatureEnabled = true;
            Einstellungen = new KontoTickerEinstellungen();
            Einstellungen.Load();
            // A changed interval reschedules the running query without replacing it; Intervall 15
            // gives a timeout of 900.
            Einstellungen.IntervallChanged += (s, e) => SchedulerService.Instance.ChangeTimeout<UmsatzabfrageTriggerCommand>(Einstellungen.Intervall * 60);
            RegisteredInstances.Register(switchThread);
            RegisteredInstances.Register<IMailService>(new MailService(Einstellungen));
            RegisteredInstances.Register<IPinHelper>(new PinHelper());
            RegisteredInstances.Register(passwordProvider);

            KontoTickerCommands.StartUmsatzabfrageWithIntervallAndRemovePastCommand.RegisterCommand(new DelegateCommand<object>(o => StartUmsatzabfrage(ActiveIdents(), false)));
            KontoTickerCommands.RemoveUmsatzabfragAndStartUmsatzabfrageNowCommand.RegisterCommand(new DelegateCommand<IList<IKontoTickerKonto>>(konten => StartUmsatzabfrage(konten.Select(k => k.Ident), true)));
            KontoTickerCommands.ReloadConfigCommand.RegisterCommand(new DelegateCommand<object>(o => ReloadConfig()));
            KontenCommands.QueryAllAccountsCommand.RegisterCommand(new DelegateCommand<object>(o => StartUmsatzabfrage(ActiveIdents(), true)));
            KontenCommands.QuerySingleAccountCommand.RegisterCommand(new DelegateCommand<IKontoTickerKonto>(konto => StartUmsatzabfrage(new[] { konto.Ident }, true)));
            KontenCommands.ChangedPasswordCommand.RegisterCommand(new DelegateCommand<object>(o => ChangePassword()));
            CommandLineCommands.CloseCommand.RegisterCommand(new DelegateCommand<object>(Close));
        }

        public KontoTickerEinstellungen Einstellungen { get; }

        /// <summary>
        /// Lädt die Daten und setzt die Umsatzabfrage in Gang; false, wenn die Daten nicht geladen werden konnten.
        /// </summary>
        public bool Start(long windowHandle)
        {
            _persistentData = new KontotickerPersistentData(DataFileName, "kt_mutex_" + Titel, Einstellungen.MaxBackupCount, Einstellungen.MinutesBetweenBackups);
            // On failure the field goes back to null, so SaveData and Close leave the data file
            // alone.
            if (!LoadData())
            {
                _persistentData = null;
                return false;
            }
            var data = KontoTickerData.Instance;
            data.OnStartup();
            // The cutoff is today minus ArchivPeriodDays; with 30 it is the date 30 days back.
            data.ArchiveOutDatedData(DateTime.Today.AddDays(-Einstellungen.ArchivPeriodDays));
            // From here on, each DataChanged writes the whole data with the current _password and
            // refreshes the active-account count.
            data.DataChanged += (s, e) => SaveData();
            KontotickerManager.Instance.ActiveWindowHandle = windowHandle;
            KontotickerManager.Instance.ActiveAccounts = ActiveIdents().Count();
            // Schedules the interval query, not an immediate one; with UmsatzabfrageAussetzen set
            // it is added but not started.
            StartUmsatzabfrage(ActiveIdents(), false);
            CheckPin.CheckPins();
            KontotickerManager.Instance.SendMessageFromKontoticker(CommandsForCommunication.KTStarted, 5000u);
            return true;
        }

        private bool LoadData()
        {
            // The loop only repeats after a password entry, so the file is read again with the new
            // key until another result ends it.
            while (true)
            {
                var result = _persistentData.LoadData(KontoTickerData.Instance, _password);
                switch (result)
                {
                    case FileOpenResult.Ok:
                    // A missing file counts as success, and the program starts with whatever the
                    // data instance holds.
                    case FileOpenResult.NotFound:
                        return true;
                    case FileOpenResult.PasswordMissing:
                        // Cancelling returns false and ends the start. An empty entry becomes the
                        // fixed password through FilePassword before the next load attempt.
                        var password = _passwordProvider.QueryPassword(false);
                        if (password == null)
                        {
                            return false;
                        }
                        _password = FilePassword(password);
                        break;
                    case FileOpenResult.InvalidVersion:
                        _bubbleMessageProvider.SendMessage("Die Daten wurden mit einer neueren Programmversion gespeichert und können nicht gelesen werden.", BalloonIcon.Error);
                        return false;
                    case FileOpenResult.Locked:
                        _bubbleMessageProvider.SendMessage("Die Daten werden gerade von einem anderen Programm benutzt.", BalloonIcon.Error);
                        return false;
                    // Any other result is treated as damaged data. The data file is set aside
                    // under copyFileName and the backups are tried in turn.
                    default:
                        KontoTickerData.DropInstance();
                        _persistentData.DeleteDataFile(true, out var copyFileName);
                        if (_persistentData.TryLoadFromBackup(out var backupFileName, _password, KontoTickerData.Instance))
                        {
                            // The restored backup is copied over as the new data file.
                            _persistentData.CopyDataFile(backupFileName);
                            _bubbleMessageProvider.SendMessage("Die Daten waren beschädigt und wurden aus der Sicherung wiederhergestellt.", BalloonIcon.Warning);
                            return true;
                        }
                        // Drops the partly filled instance again, and still returns true, so the
                        // program runs with empty data.
                        KontoTickerData.DropInstance();
                        _bubbleMessageProvider.SendMessage("Die Daten waren beschädigt und wurden nach \"" + copyFileName + "\" verschoben.", BalloonIcon.Error);
                        return true;
                }
            }
        }

        /// <summary>
        /// Ohne Kennwort wird die Datei mit dem festen Kennwort verschlüsselt.
        /// </summary>
        private static string FilePassword(string password)
        {
            // Example: null or "" gives CommonConsts.PrivatePassword, while "abc" stays "abc".
            return string.IsNullOrEmpty(password) ? CommonConsts.PrivatePassword : password;
        }

        private void SaveData()
        {
            // The null check makes saving a no-op before Start has succeeded or after a failed
            // start.
            _persistentData?.SaveData(KontoTickerData.Instance, _password);
            KontotickerManager.Instance.ActiveAccounts = ActiveIdents().Count();
        }

        private static IEnumerable<string> ActiveIdents()
        {
            // The query is lazy, so each enumeration takes a new clone; Start counts it and then
            // enumerates it a second time.
            return KontoTickerData.Instance.GetKontenClone().Where(k => k.IsActive).Select(k => k.Ident);
        }

        /// <summary>
        /// Ersetzt die Umsatzabfrage: im Intervall, oder jetzt einmal für die übergebenen Konten.
        /// </summary>
        private void StartUmsatzabfrage(IEnumerable<string> idents, bool now)
        {
            // Removing the previous command keeps just one query from this class scheduled at a
            // time.
            if (_umsatzabfrage != null)
            {
                SchedulerService.Instance.RemoveCommand<UmsatzabfrageTriggerCommand>(_umsatzabfrage);
            }
            _umsatzabfrage = new UmsatzabfrageTriggerCommand(Einstellungen, _bubbleMessageProvider, new Umsatzabfrage()) { OnlyOneTime = now };
            // The timeout is 0 for an immediate query, otherwise Intervall * 60. The idents are
            // copied to an array here, so later account changes reach the scheduler only when the
            // query is scheduled again.
            SchedulerService.Instance.AddCommand<UmsatzabfrageTriggerCommand>(_umsatzabfrage, now ? 0 : Einstellungen.Intervall * 60, 0, idents.Cast<object>().ToArray());
            SchedulerService.Instance.SetAutoStopAfterTrigger(_umsatzabfrage, true);
            // An immediate query always starts, even while UmsatzabfrageAussetzen is set; an
            // interval query starts only when it is not set.
            if (now || !Einstellungen.UmsatzabfrageAussetzen)
            {
                SchedulerService.Instance.Start(_umsatzabfrage);
            }
        }

        private void ReloadConfig()
        {
            Einstellungen.Load();
            // Applies the reloaded interval to the scheduled query, matching what IntervallChanged
            // does.
            SchedulerService.Instance.ChangeTimeout<UmsatzabfrageTriggerCommand>(Einstellungen.Intervall * 60);
        }

        private void ChangePassword()
        {
            var kennwort = KontoTickerData.Instance.GetKennwortClone();
            var password = _passwordProvider.CreatePassword(kennwort);
            // Both null and the string "Canceld" from the provider mean the change was cancelled
            // and nothing is altered.
            if (password == null || password == "Canceld")
            {
                return;
            }
            kennwort.SetPlain(password);
            // An empty password turns password use off, and FilePassword then makes the file key
            // the fixed password.
            kennwort.KennwortNutzen = !string.IsNullOrEmpty(password);
            kennwort.VonMeinGeldUebernommen = false;
            // _password is set before UpdateKennwort, so any save from then on uses the new key.
            _password = FilePassword(password);
            KontoTickerData.Instance.UpdateKennwort(kennwort);
        }

        /// <summary>
        /// Arbeitet die Fensternachrichten von MeinGeld ab.
        /// </summary>
        public void ProcessWindowMessages()
        {
            var queue = KontotickerManager.Instance.WindowMessageQueue;
            // ToList takes a snapshot because RemoveFromQueue changes the queue during the loop.
            foreach (var message in queue.ToList())
            {
                // Each message is removed before it is handled, so it is handled only once; after
                // KtStop the rest stays queued.
                KontotickerManager.Instance.RemoveFromQueue(message);
                // WParam carries the command number.
                switch ((CommandsForCommunication)(int)message.WParam)
                {
                    case CommandsForCommunication.KtStop:
                        CommandLineCommands.CloseCommand.Execute(null);
                        return;
                    case CommandsForCommunication.KtSchedulerStop:
                        SchedulerService.Instance.Stop();
                        // Reports the stop back to the sender.
                        KontotickerManager.Instance.SendMessageFromKontoticker(CommandsForCommunication.KtSchedulerStopped, 5000u);
                        break;
                    case CommandsForCommunication.KtSchedulerResume:
                        SchedulerService.Instance.Start();
                        break;
                    case CommandsForCommunication.ReloadConfig:
                        KontoTickerCommands.ReloadConfigCommand.Execute(null);
                        break;
                    // This message is deliberately ignored, so it does not trigger the file
                    // processing below.
                    case CommandsForCommunication.KTCanMakeOperations:
                        break;
                    default:
                        // Every other command number processes pending command files until
                        // CheckIfMoreFilesExists reports none.
                        while (KontotickerPersistentData.CheckIfMoreFilesExists())
                        {
                            new CommandManager().GetWorkerForCommand()?.ProcessCommand();
                        }
                        break;
                }
            }
        }

        private void Close(object window)
        {
            // The cleanup runs only after a successful Start. It stops the scheduler, saves,
            // clears the shared count and handle, and reports the stop.
            if (_persistentData != null)
            {
                SchedulerService.Instance.Stop();
                SaveData();
                KontotickerManager.Instance.ActiveAccounts = 0;
                KontotickerManager.Instance.ActiveWindowHandle = 0;
                KontotickerManager.Instance.SendMessageFromKontoticker(CommandsForCommunication.KtStopped, 5000u);
            }
            // The leave action is called even when Start never succeeded; the App passes Shutdown
            // here.
            _leave();
        }
    }
}
