/*
 * Turns one pending message from persistent storage into an executable file command.
 * GetWorkerForCommand calls LoadMeingeldNachricht, which reads the stored message and returns it
 * or null. It then maps the message's numeric Nachricht value onto the
 * CommandsForFileCommunication enum and builds the matching command object, handing the message to
 * its constructor. The caller gets back an IKontoTickerFileCommand to run with ProcessCommand, or
 * null when there was no message or no matching command.
 */
using System;
using System.Globalization;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.MeinGeld.Services;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class CommandManager 
    {
        /// <summary>
        /// Each call loads a new message, so two calls in a row work on different stored entries or
        /// return null. The returned command has not been run yet; the caller must invoke
        /// ProcessCommand on it.
        /// </summary>
        public IKontoTickerFileCommand GetWorkerForCommand()
        {
            IMeinGeldNachricht nachricht = LoadMeingeldNachricht();
            IKontoTickerFileCommand command = null;
            // Enum.IsDefined keeps the cast below from producing an undefined enum value. A
            // missing message or an unknown number returns null without logging.
            if (nachricht != null && Enum.IsDefined(typeof(KontotickerConstants.CommandsForFileCommunication), nachricht.Nachricht))
            {
                KontotickerConstants.CommandsForFileCommunication c = (KontotickerConstants.CommandsForFileCommunication)nachricht.Nachricht;
                // An enum value that is defined but has no case here leaves command null, and the
                // log entry below is still written.
                switch (c)
                {
                    case KontotickerConstants.CommandsForFileCommunication.AccountDataHasChanged:
                        command = new FileCommandAccountDataHasChanged(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.AccountDataRefreshed:
                        command = new FileCommandAccountDataRefreshed(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.AccountDeactivate:
                        command = new FileCommandAccountDeactivate(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.AccountDeactivated:
                        command = new FileCommandAccountDeactivated(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.ContactChanged:
                        command = new FileCommandContactChanged(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.GetTransactions:
                        command = new FileCommandGetTransactions(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.GetTransactionsDone:
                        command = new FileCommandGetTransactionsDone(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.TransactionsReceived:
                        command = new FileCommandTransactionsReceived(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.AccountActivate:
                        command = new FileCommandAccountDataHasChanged(nachricht);
                        break;
                    case KontotickerConstants.CommandsForFileCommunication.PinValid:
                        command = new FileCommandPinValid(nachricht);
                        break;
                }
                // The log line is written only when the special-logging flag is on, and shows both
                // the enum name and the raw number.
                if (MeinGeldKonstanten.KtSpecLog)
              {
                KontotickerLogging.Log(
                  string.Format(CultureInfo.InvariantCulture, "GetWorkerForCommand -> FileCommand {0} ({1})", c, nachricht.Nachricht));
              }
            }
            
            return command;
        }

        /// <summary>
        /// Returns the first MeinGeldNachricht found in the loaded data, or null when loading
        /// reports failure or yields no data.
        /// </summary>
        private IMeinGeldNachricht LoadMeingeldNachricht()
        {
            
            // The storage name is built from KontotickerConstants.Titel, so instances with a
            // different Titel read and delete a different store.
            KontotickerPersistentData kontotickerPersistentData = new KontotickerPersistentData ("kt_mutex_" + KontotickerConstants.Titel);
            try
            {
              MeinGeldData meinData = new MeinGeldData();
              var success = kontotickerPersistentData.LoadDataFromFirstAndDelete(meinData);
              // The store is disposed and the reference cleared as soon as loading ends, so the
              // finally block only disposes it when LoadDataFromFirstAndDelete or the MeinGeldData
              // constructor threw.
              kontotickerPersistentData.Dispose();
              kontotickerPersistentData = null;

              if (!success || meinData.Data == null)
                  return null;

              // Only the first element of type MeinGeldNachricht is used; any further ones in the
              // same data are ignored.
              return meinData.Data.FirstDataOfType<MeinGeldNachricht>();
            }
            finally
            {
                kontotickerPersistentData?.Dispose();
            }
        }
    }
}
