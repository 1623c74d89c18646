/*
 * Shared names, identifiers and enumerations for the communication between the Kontoticker and
 * MeinGeld processes, plus tab indices and the window title.
 */
using Rendazo.MeinGeld.Services.LicenseAccess;

namespace Rendazo.Kontoticker.Classes
{
    /// <summary>
    /// KontoticketCommunication options available
    /// </summary>
    public class KontotickerConstants
    {
        public const string WindowMessages = "KontoTicker communicationmessages";
        public const string KontotickerProcessName = "Rendazo.KontoTicker.Shell";
        public const string MeinGeldProcessName = "Rendazo.MeinGeld.Shell";
        /// <summary>
        /// These correspond to the long options FromMg, Stop and FromReg registered in
        /// KontoTickerCommandLineParser.
        /// </summary>
        public const string FromMgCommandLineArg = "--FromMg";
        public const string StopKtCommandLineArg = "--Stop";
        public const string FromRegCommandLineArg = "--FromReg";
        public const string KontotickerProgramId = "3A7A9E9E-466B-4973-B0A1-B062617ABEC3";
        /// <summary>
        /// This is the Windows Run key, and programs listed there start at user logon.
        /// </summary>
        public const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string KontotickerName = "Kontoticker";
        public const string MeinGeldName = "MeinGeld";

        /// <summary>
        /// Evaluated on each access, so it reflects the current application name from
        /// LicenseService.ProduktConfig.
        /// </summary>
        public static string Titel => "Kontoticker für " + LicenseService.ProduktConfig.ApplikationsName;

        /// <summary>
        /// Sub-page indices
        /// </summary>
        public static int KontoTabIndex { get; } = 0;
        public static int BuchungenTabIndex { get; } = 1;
        public static int MeldungenTabIndex { get; } = 2;
        public static int EinstellungenTabIndex { get; } = 3;

        /// <summary>
        /// Direkter Aufruf des Constructors mit diesem Wert
        /// </summary>
        public static int CallOpenFromCommandLineParser { get; } = -1;

        /// <summary>
        /// nameof makes the value the string "PopupWindowName" itself.
        /// </summary>
        public static string PopupWindowName { get; } = nameof(PopupWindowName);

        /// <summary>
        /// Members take implicit values 0 to 19, with Nothing as 19, so inserting or reordering
        /// members changes the numbers.
        /// </summary>
        public enum CommandsForCommunication
        {
            AccountDataHasChanged,
            AccountDataRefreshed,
            AccountDeactivate,
            AccountDeactivated,
            GetTransactions,
            GetTransactionsDone,
            TransactionsReceived,
            KtSchedulerStop,
            KtSchedulerStopped,
            KtSchedulerResume,
            KtStop,
            KtStopped,
            ContactChanged,
            CheckNewFile,
            KTSetPasswordFromMG,
            KTStarted,
            KTCanMakeOperations,
            MgFileOpened,
            ReloadConfig,
            Nothing
        }

        /// <summary>
        /// Explicit values 100 to 109 never overlap the 0 to 19 of CommandsForCommunication. The
        /// seven names both enums share carry different numbers, so converting by numeric value
        /// does not map a name to the same name.
        /// </summary>
        public enum CommandsForFileCommunication
        {
            AccountDataHasChanged = 100,
            AccountDataRefreshed = 101,
            AccountDeactivate = 102,
            AccountDeactivated = 103,
            GetTransactions = 104,
            GetTransactionsDone = 105,
            TransactionsReceived = 106,
            ContactChanged = 107,
            AccountActivate = 108,
            PinValid = 109,

        }

        public enum DirectionForCommunication
        {
            FromMgToKontoticker,
            FromKontotickerToMg
        }
    }
}
