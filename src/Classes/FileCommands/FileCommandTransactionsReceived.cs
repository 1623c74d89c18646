/*
 * Handles a message carrying bookings: the bookings in it that also exist among the stored ones
 * are marked as transferred in the stored data. Exceptions are logged and swallowed, so none
 * leaves ProcessCommand.
 */
using System;
using System.Linq;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandTransactionsReceived : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandTransactionsReceived(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
            try
            {
                if (MeinGeldNachricht == null || MeinGeldNachricht.Data == null)
                {
                    return;
                }

                var data = KontoTickerData.Instance;

                var cloneBuchungen = data.GetBuchungenClone();
                var newBuchungen = MeinGeldNachricht.Data.DataOfType<IKontoTickerBuchung>().ToList();
                var utils = new KontoTickerUtils();
                // GetSameBookings picks the bookings present both in the stored clone and in the
                // message; only those reach SetBookingsTransfered.
                var inCloneAndNew = utils.GetSameBookings(cloneBuchungen, newBuchungen);
                utils.SetBookingsTransfered(inCloneAndNew, data);
            }
            catch (Exception e)
            {
                KontotickerLogging.Log(e);
            }
        }
    }
}
