using System.Collections.Generic;
using System.Linq;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Xunit;

namespace Rendazo.Kontoticker.Tests
{
    public class KontoTickerDataTests : TestBase
    {
        [Fact]
        public void SavedDataLoadsBackIntoAFreshInstance()
        {
            var data = KontoTickerData.Instance;
            data.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", KontaktData = "K1;2026-01-01T00:00:00", Pin = "pin", StorePin = true });
            var konto = new KontoTickerKonto { BLZ = "10010010", Kontonummer = "123456", Kontoname = "Giro", KontaktID = "K1", Kontotyp = AccountType.GIRO, Waehrungskuerzel = "EUR" };
            konto.UpdateBuchungen(new List<IKontoTickerBuchung> { new KontoTickerBuchung { Betrag = 12.5m, Empfaenger = "Bäcker", Hash = "h1" } });
            data.AddKonto(konto);
            data.UpdateMessage(new Message(konto, "Bank antwortet nicht"));
            using (var file = new KontotickerPersistentData("RoundTrip", "test_mutex", 0, 0))
            {
                Assert.True(file.SaveData(data, "geheim"));
                KontoTickerData.DropInstance();
                Assert.Equal(FileOpenResult.Ok, file.LoadData(KontoTickerData.Instance, "geheim"));
            }

            var loaded = KontoTickerData.Instance.GetKontenClone(true).Single();
            Assert.Equal(konto.Ident, loaded.Ident);
            Assert.Equal("Giro", loaded.Kontoname);
            Assert.Equal("K1;2026-01-01T00:00:00", loaded.Kontakt.KontaktData);
            Assert.Equal("pin", loaded.Kontakt.Pin);
            var buchung = loaded.Buchungen.Single();
            Assert.Equal(12.5m, buchung.Betrag);
            Assert.Equal("Bäcker", buchung.Empfaenger);
            var message = KontoTickerData.Instance.GetMessagesClone().Single();
            Assert.Equal("Bank antwortet nicht", message.Text);
            Assert.Equal(konto.Ident, message.Account.Ident);
            Assert.Equal("1 Meldung", loaded.Meldungstext);
        }
    }
}
