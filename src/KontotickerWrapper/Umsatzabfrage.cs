/*
 * Passes transaction and order queries for an account to the banking adapter of that account's
 * contact and switches request logging. A second class only reads past a stored response string.
 */
using LT5Banking.Response;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services.LetsTradeInterface;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Services.KontotickerWrapper.Umsatzabfrage
{
    /// <summary>
    /// Übergibt das Konto dem Banking-Adapter seines Kontakts.
    /// </summary>
    public class Umsatzabfrage : IUmsatzabfrage
    {
        public IMovementResponse GetTransaction(IKontoTickerKonto konto)
        {
            // The account is passed along with its Blob and its contact's Pin.
            return konto.Kontakt.BankingAdapter.GetAccountMovements(konto, konto.Blob, konto.Kontakt.Pin);
        }

        public IOrderResponse GetBestandsabfrage(IKontoTickerKonto konto, TransactionType type, ref string coWag)
        {
            // coWag is neither read nor assigned, so the caller's value stays as it was.
            return konto.Kontakt.BankingAdapter.GetOrders(konto, type);
        }

        public void CheckLogging(bool loggingActive)
        {
            // Sets a static flag on RequestLetstradeAccess, so it is shared across the process
            // rather than set per account.
            RequestLetstradeAccess.LoggingEnabled = loggingActive;
        }
    }

    /// <summary>
    /// Antworten alter Datenstände (StreamVersion 3 bis 10): werden nur überlesen.
    /// </summary>
    public class NewAccountTransactionSetResponseWrapper
    {
        public void Deserialize(BStreamReader reader)
        {
            // The string that is read is thrown away; the call only moves the reader past it.
            reader.ReadString("Response");
        }
    }
}
