/*
 * Marks stored contacts' PINs as valid when a message reports them. For each contact in the
 * message, it looks up a cloned stored contact with the same KontaktId whose PIN is invalid or
 * disabled. It copies a non-empty PIN over, enables and validates the PIN, and stores the result
 * through UpdatePinData.
 */
using System.Linq;
using Rendazo.Kontoticker.Interfaces;

namespace Rendazo.Kontoticker.Classes.FileCommands
{
    public class FileCommandPinValid : IKontoTickerFileCommand
    {
        public IMeinGeldNachricht MeinGeldNachricht { get; set; }

        public FileCommandPinValid(IMeinGeldNachricht meinGeldNachricht)
        {
            MeinGeldNachricht = meinGeldNachricht;
        }

        public void ProcessCommand()
        {
            ValidatePin();
        }

        private void ValidatePin()
        {
            if (MeinGeldNachricht == null || MeinGeldNachricht.Data == null)
            {
                return;
            }

            var kontakte = MeinGeldNachricht.Data.DataOfType<IKontoTickerKontakt>();
            var clonedContacts = Data.KontoTickerData.Instance.GetKontakteClone();
            if (clonedContacts == null || kontakte == null)
            {
                return;
            }

            foreach (var mgContact in kontakte)
            {
                // Contacts that are already valid and enabled are skipped, so repeating the
                // message causes no further updates.
                var contact = clonedContacts.FirstOrDefault(c => (!c.PinValid || c.PinDisabled) &&
                                                                 c.KontaktId == mgContact.KontaktId);
                if (contact == null)
                {
                    continue;
                }

                // An empty PIN in the message keeps the stored PIN while still marking it valid.
                if (!string.IsNullOrEmpty(mgContact.Pin))
                {
                    contact.Pin = mgContact.Pin;
                }

                contact.PinDisabled = false;
                contact.PinValid = true;
                Data.KontoTickerData.Instance.UpdatePinData(contact);
            }
        }
    }
}
