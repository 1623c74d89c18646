/*
 * Runs the message traffic between the Mg side and the Kontoticker side, which find each other
 * through communication files. Each side publishes its own CommunicationInfo (window handle,
 * active accounts, process info) through DirectCommunications and reads the partner's. Sending
 * looks up the partner's window handle and sends a window message with the command in wParam and
 * the direction in lParam. Incoming messages reach ReceiveMessageExecute through the command
 * registered in the constructor. They are checked against ValidCommands and ReactOnDirection, then
 * queued in WindowMessageQueue for later processing. One lazily created instance holds all this
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;

using Rendazo.Kontoticker.Classes.Data;
using Rendazo.MeinGeld.Services;
using Rendazo.Utils.Classes;

using Microsoft.Practices.Prism.Commands;

using static Rendazo.Kontoticker.Classes.KontotickerConstants;

namespace Rendazo.Kontoticker.Classes
{
    public class KontotickerManager
    {
        /// <summary>
        /// Ergebnis auf MsgManager.PostMessageRes, was angibt, dass die Nachricht erfolgreich abgearbeitet wurde.
        /// </summary>
        public const int MsgResultOk = 2131302418;

        /// <summary>
        /// Created on the first read of Instance; the constructor is private, so every caller
        /// shares this one object.
        /// </summary>
        private static KontotickerManager _instance;

        /// <summary>
        /// Maps each direction to the commands CheckIfCommandIsValid accepts for it; it is filled
        /// once in the constructor from CreateValidCommandsDict.
        /// </summary>
        internal Dictionary<DirectionForCommunication, IList<CommandsForCommunication>> ValidCommands;
        /// <summary>
        /// Liste der Nachrichten die abgearbeitet werden sollen
        /// </summary>
        private List<WindowMessageParams> _windowMessageQueue;

        /// <summary>
        /// Singleton-Instanz dieser Klasse
        /// </summary>
        public static KontotickerManager Instance => _instance ?? (_instance = new KontotickerManager());

        /// <summary>
        /// Constructor
        /// </summary>
        KontotickerManager()
        {
            DirectCommunications = new DirectCommunications();
            ReceiveMessageCommand = new DelegateCommand<WindowMessageParams>(ReceiveMessageExecute, ReceiveMessageCanExecute);
            // After this registration, every window message routed to the composite command
            // reaches ReceiveMessageExecute for as long as the process runs.
            WindowMessageCommands.ReceiveMessageCommand.RegisterCommand(ReceiveMessageCommand);
            ValidCommands = CreateValidCommandsDict();
            // OwnCommunicationInfo must exist before ActiveWindowHandle or ActiveAccounts is read
            // or set, because both properties pass straight through to it.
            OwnCommunicationInfo = new CommunicationInfo();
            //initialisiert das Info mit den eigenen Werten
            OwnCommunicationInfo.Init();
            ManagedBlockedStatus = new ManagedBlockedStatus();
        }

        public void AddMgFileOpenedToQueue()
        {
            // Builds the message with the same layout ReceiveMessageExecute decodes, command in
            // the third argument and direction in the fourth, so queue consumers treat it like a
            // received message.
            var cMessage = new WindowMessageParams(1u, KontotickerConstants.WindowMessages,
        new IntPtr((int)CommandsForCommunication.MgFileOpened), new IntPtr((int)DirectionForCommunication.FromKontotickerToMg));
            // Goes to AddToQueue directly, so this message skips both the validity check and the
            // duplicate check.
            AddToQueue(cMessage);
        }

        /// <summary>
        /// Flag für Feature aktiv/inaktiv
        /// </summary>
        public bool KontotickerFeatureEnabled { get; set; }
        /// <summary>
        /// Um welche Richtung kümmert man sich gerade in der Nachrichtenauswertung
        /// </summary>
        public KontotickerConstants.DirectionForCommunication ReactOnDirection { get; set; }
        /// <summary>
        /// Wird erstmalig im Mg-Dialog auf true gesetzt, es bedeutet, dass KT aus MG gestartet wurde
        /// (und eben nicht aus dem Schedule)
        /// </summary>
        public bool StartedFromMg { get; set; }
        /// <summary>
        /// Gibt an, ob dies die Kontoticker-Seite ist
        /// </summary>
        public static bool IsKontoticker { get; set; }
        /// <summary>
        /// Handle des aktiven Fensters im Programm
        /// </summary>
        public long ActiveWindowHandle
        {
            get => OwnCommunicationInfo.WindowHandle;
            set
            {
                // The value is stored before the file is rewritten, so UpdateCommunicationsFile
                // sees the new handle; setting 0 deletes the file.
                OwnCommunicationInfo.WindowHandle = value;
                UpdateCommunicationsFile();
            }
        }
        /// <summary>
        /// Anzahl der Konten im aktiven Fenster
        /// </summary>
        public int ActiveAccounts
        {
            get => OwnCommunicationInfo.ActiveAccounts;
            set
            {
                // Every assignment rewrites the communications file, even when the value has not
                // changed.
                OwnCommunicationInfo.ActiveAccounts = value;
                UpdateCommunicationsFile();
            }
        }

        /// <summary>
        /// Daten von der eigenen Seite
        /// </summary>
        public CommunicationInfo OwnCommunicationInfo { get; private set; }
        /// <summary>
        /// Liefert die Communication-Info der gegenüberliegenden Seite
        /// </summary>
        public CommunicationInfo GetPartnerCommunicationInfo()
        {
            var partnerCommunicationInfo = new CommunicationInfo();
            // IsKontoticker tells DirectCommunications which side is calling, so it reads the
            // other side's file; a failed read yields null, which callers treat as no partner.
            if (DirectCommunications.ReadPartnerCommunicationsFile(IsKontoticker, partnerCommunicationInfo))
            {
                return partnerCommunicationInfo;
            }
            return null;
        }

        /// <summary>
        /// Prüft ob wir mit der Gegenseite reden können
        /// </summary>
        public bool CanCommunicateWithPartner
        {
            get
            {
                // The checks run from cheapest to most costly: the feature flag first, then
                // reading the partner file, then comparing the programs.
                if (KontotickerFeatureEnabled == false)
                {
                    return false;
                }
                var partnerInfo = GetPartnerCommunicationInfo();
                //es ist kein KT am laufen oder KT ist beschäftigt
                if (partnerInfo == null || partnerInfo.CanCommunicate == false)
                {
                    return false;
                }
                //beide haben das gleiche Programm auf der selben Version laufen?
                if (ProgrammePassenZusammen(partnerInfo) == false)
                {
                    return false;
                }

                return true;
            }
        }
        private bool ProgrammePassenZusammen(CommunicationInfo partnerInfo)
        {
            // The executable paths are compared case-insensitively with the current culture, so
            // two installations in different folders never count as a match.
            if (string.Compare(partnerInfo.ProcessInfo.FilePath, OwnCommunicationInfo.ProcessInfo.FilePath, System.StringComparison.CurrentCultureIgnoreCase) != 0)
            {
                return false;
            }

            // Only an exact version match, a comparison result of 0, passes; any newer or older
            // partner is rejected.
            if (Utils.Classes.Utils.CompareProgramVersions(OwnCommunicationInfo.ProcessInfo.ProgrammVersion, partnerInfo.ProcessInfo.ProgrammVersion) != 0)
            {
                return false;
            }

            return true;
        }

        internal DirectCommunications DirectCommunications { get; private set; }

        private void UpdateCommunicationsFile()
        {
            try
            {
                // A handle of 0 means this side has no open window, so null is written, which
                // removes the file and hides this side from the partner.
                if (ActiveWindowHandle == 0)
                {
                    //es ist kein Fenster mehr offen: Datei löschen
                    DirectCommunications.WriteCommunicationsFile(IsKontoticker, null);
                }
                else
                {
                    DirectCommunications.WriteCommunicationsFile(IsKontoticker, OwnCommunicationInfo);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the ActiveWindowHandle and ActiveAccounts
                // setters never throw because of file I/O.
                KontotickerLogging.Log(ex);
            }
        }

        /// <summary>
        /// Liefert und setzt den BlockedStatus, abgebildet wird dies im Meldungstext des Kontos im Statusbereich des GUI.
        /// </summary>
        public ManagedBlockedStatus ManagedBlockedStatus { get; private set; }

        /// <summary>
        /// Static, so the table does not depend on instance state. AccountDeactivate and
        /// ContactChanged are listed under both directions, so either side may send them.
        /// </summary>
        internal static Dictionary<DirectionForCommunication, IList<CommandsForCommunication>> CreateValidCommandsDict()
        {
            return new Dictionary<DirectionForCommunication, IList<CommandsForCommunication>>
            {
                {
                    DirectionForCommunication.FromMgToKontoticker, new List<CommandsForCommunication>
                    {
                        CommandsForCommunication.AccountDataHasChanged,
                        CommandsForCommunication.AccountDeactivate,
                        CommandsForCommunication.GetTransactions,
                        CommandsForCommunication.TransactionsReceived,
                        CommandsForCommunication.KtSchedulerStop,
                        CommandsForCommunication.KtSchedulerResume,
                        CommandsForCommunication.KtStop,
                        CommandsForCommunication.ContactChanged,
                        CommandsForCommunication.CheckNewFile,
                        CommandsForCommunication.KTCanMakeOperations,
                        CommandsForCommunication.ReloadConfig
                    }
                },
                {
                    DirectionForCommunication.FromKontotickerToMg, new List<CommandsForCommunication>
                    {
                        CommandsForCommunication.AccountDataRefreshed,
                        CommandsForCommunication.AccountDeactivated,
                        CommandsForCommunication.AccountDeactivate,
                        CommandsForCommunication.GetTransactionsDone,
                        CommandsForCommunication.KtSchedulerStopped,
                        CommandsForCommunication.KtStopped,
                        CommandsForCommunication.ContactChanged,
                        CommandsForCommunication.KTSetPasswordFromMG,
                        CommandsForCommunication.KTStarted,
                        CommandsForCommunication.MgFileOpened
                    }
                }
            };
        }

        public bool CheckIfCommandIsValid(DirectionForCommunication direction, CommandsForCommunication command)
        {
            var valid = false;
            // The direction must also equal ReactOnDirection, so each side accepts only messages
            // addressed to it. For example, with ReactOnDirection set to FromMgToKontoticker, a
            // KtStop from that direction passes, but a KTStarted from FromKontotickerToMg is
            // rejected even though the table lists it.
            if (direction == ReactOnDirection && ValidCommands.ContainsKey(direction) && ValidCommands[direction].Contains(command))
            {
                valid = true;
            }
            return valid;
        }

        public uint SendMessageFromKontoticker(CommandsForCommunication commando, uint timeout)
        {
            return SendMessage(commando, DirectionForCommunication.FromKontotickerToMg, timeout);
        }

        public uint SendMessageFromMg(CommandsForCommunication commando)
        {
            // Uses a timeout of 1000, passed unchanged to WindowMessages.SendMessage.
            return SendMessageFromMg(commando, 1000);
        }

        public uint SendMessageFromMg(CommandsForCommunication commando, uint timeout)
        {
            return SendMessage(commando, DirectionForCommunication.FromMgToKontoticker, timeout);
        }

        /// <summary>
        /// Returns 0 when the partner info cannot be read or its window handle is 0. Otherwise it
        /// returns the raw result of the window message, so callers can compare it with
        /// MsgResultOk.
        /// </summary>
        uint SendMessage(CommandsForCommunication command, DirectionForCommunication direction, uint timeout)
        {
            var partnerCommunicationInfo = GetPartnerCommunicationInfo();
            if (partnerCommunicationInfo is null)
            {
                return 0;
            }
            if (MeinGeldKonstanten.KtSpecLog)
            {
                KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, "SendMessage: command {0}, Direction {1}", command, direction));
            }
            // The handle comes from the partner's file, so a window closed without its file being
            // updated still leads to a send attempt.
            long windowHandle = partnerCommunicationInfo.WindowHandle;
            if (windowHandle != 0)
            {
                int toHandle;
                int resultCode;
                string resultText;
                UIntPtr result = Utils.Classes.WindowMessages.SendMessage(
                    windowHandle,
                    KontotickerConstants.WindowMessages,
                    new UIntPtr((uint)command),
                    new IntPtr((long)direction),
                    out toHandle,
                    out resultCode,
                    out resultText,
                    timeout);
                uint res = result.ToUInt32();
                if (MeinGeldKonstanten.KtSpecLog)
                {
                    KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, "-->SendMessage: Result {0}; send --> {1}, code --> {2}, message --> {3}", res, toHandle, resultCode, resultText));
                }
                return res;
            }
            return 0;
        }

        public ICommand ReceiveMessageCommand { get; set; }

        private bool ReceiveMessageCanExecute(WindowMessageParams o)
        {
            return true;
        }

        private void ReceiveMessageExecute(WindowMessageParams o)
        {
            // The decoding mirrors SendMessage: lParam carries the direction and wParam the
            // command.
            var direction = (DirectionForCommunication)(int)o.LParam;
            var command = (CommandsForCommunication)(int)o.WParam;
            var valid = CheckIfCommandIsValid(direction, command);
            if (MeinGeldKonstanten.KtSpecLog)
            {
                KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, "ReceiveMessageExecute: Command {0}, Direction {1}, Valid {2}", command, direction, valid));
            }
            if (valid == true)
            {
                // Only valid commands are queued, and a message the queue already contains is not
                // added again.
                AddToQueueWithoutDuplicate(o);
            }
            // The OK result is set whether or not the command was valid, so the sender cannot tell
            // accepted and rejected commands apart from the return code.
            o.Result = new IntPtr(MsgResultOk);
        }

        public List<WindowMessageParams> WindowMessageQueue
        {
            get
            {
                // Created on first access, so the queue is never null for callers or for the Add
                // and Remove methods below.
                return _windowMessageQueue ?? (_windowMessageQueue = new List<WindowMessageParams>());
            }
        }

        public void AddToQueue(WindowMessageParams message)
        {
            WindowMessageQueue.Add(message);
        }

        public void AddToQueueWithoutDuplicate(WindowMessageParams message)
        {
            // Contains uses the Equals of WindowMessageParams, so that type decides whether two
            // separately received messages count as duplicates.
            if (WindowMessageQueue.Contains(message) == false)
            {
                AddToQueue(message);
            }
        }

        public void ClearQueue()
        {
            WindowMessageQueue.Clear();
        }

        public void RemoveFromQueue(WindowMessageParams message)
        {
            // Removes only the first equal entry; if the message is not in the queue, nothing
            // happens.
            WindowMessageQueue.Remove(message);
        }

    }
}
