/*
 * Tests how the Kontoticker works off message files from MeinGeld. Each test fills
 * KontoTickerData.Instance, hands a command and serialized items to Receive, and then inspects the
 * store through its clone getters. The cases are account sync with adoption of the database
 * password, removal of deactivated accounts with their orphan contacts and messages, a contact
 * that is replaced, transactions marked transferred and read, a contact enabled by a valid PIN,
 * and a GetTransactions command that reads a CSV from the file banking adapter folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendazo.Banking.Adapter;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Xunit;
using static Rendazo.Kontoticker.Classes.KontotickerConstants;
using static Rendazo.Kontoticker.Tests.StartTests;

namespace Rendazo.Kontoticker.Tests
{
    /// <summary>Message files written as MeinGeld writes them, worked off on CheckNewFile.</summary>
    public class FileCommandTests : TestBase
    {
        /// <summary>
        /// Writes the message file first and only then sends CheckNewFile, so the command finds the
        /// file it is meant to work off.
        /// </summary>
        private static void Receive(CommandsForFileCommunication command, params Rendazo.Utils.Classes.StreamWriterReader.ISerializableData[] items)
        {
            WriteMgFile(command, items);
            ReceiveFromMg(CommandsForCommunication.CheckNewFile);
        }

        /// <summary>
        /// KontaktData is the id, a semicolon and a fixed timestamp, the form
        /// ContactHelper.CompareContacts splits in SmallerFeaturesTests; for "K1" it begins "K1;".
        /// </summary>
        private static KontoTickerKontakt Kontakt(string id) => new KontoTickerKontakt { KontaktId = id, KontaktData = id + ";2026-01-01T00:00:00" };

        /// <summary>
        /// FirstOrDefault yields null for an unknown number, whereas the helper of the same name in
        /// SmallerFeaturesTests uses Single and throws.
        /// </summary>
        private static IKontoTickerKonto KtKonto(string kontonummer) => KontoTickerData.Instance.GetKontenClone(true).FirstOrDefault(k => k.Kontonummer == kontonummer);

        [Fact]
        public void ChangedAndActivatedAccountsAreSynchronizedWithThePasswordOfMeinGeld()
        {
            var kennwort = new KontoTickerKennwort();
            kennwort.SetPlain("mg-geheim");
            var inaktiv = Konto("456");
            inaktiv.IsActive = false;
            // The notice count is taken before the receive so that exactly one more takeover
            // notice can be asserted afterwards.
            var balloons = LogCount("Das Kennwort der Datenbank wurde als Kennwort für die Anzeige übernommen!");

            // In the first sync the inactive account 456 is expected to stay out, account 123 gets
            // the contact data of K1, and the MeinGeld password is adopted with
            // VonMeinGeldUebernommen set.
            Receive(CommandsForFileCommunication.AccountDataHasChanged, Konto("123"), inaktiv, Kontakt("K1"), kennwort);

            Assert.Equal(new[] { "123" }, KontoTickerData.Instance.GetKontenClone().Select(k => k.Kontonummer));
            Assert.Equal("K1;2026-01-01T00:00:00", KtKonto("123").Kontakt.KontaktData);
            var ktKennwort = KontoTickerData.Instance.GetKennwortClone();
            Assert.True(ktKennwort.VerifyPlain("mg-geheim"));
            Assert.True(ktKennwort.VonMeinGeldUebernommen);
            Assert.Equal(balloons + 1, LogCount("Das Kennwort der Datenbank wurde als Kennwort für die Anzeige übernommen!"));

            var umbenannt = Konto("123");
            umbenannt.Kontoname = "Haushalt";
            inaktiv.IsActive = true;
            var anderesKennwort = new KontoTickerKennwort();
            anderesKennwort.SetPlain("anders");
            // On AccountActivate the renamed 123 and the now active 456 are taken over, but the
            // different password sent along does not replace the one already adopted (168).
            Receive(CommandsForFileCommunication.AccountActivate, umbenannt, inaktiv, Kontakt("K1"), anderesKennwort);

            Assert.Equal("Haushalt", KtKonto("123").Kontoname);
            Assert.NotNull(KtKonto("456"));
            Assert.True(KontoTickerData.Instance.GetKennwortClone().VerifyPlain("mg-geheim"));
        }

        [Fact]
        public void DeactivatedAccountsAndTheirOrphanContactsAreRemoved()
        {
            KontoTickerData.Instance.AddKontakt(Kontakt("K1"));
            KontoTickerData.Instance.AddKontakt(Kontakt("K2"));
            KontoTickerData.Instance.AddKonto(Konto("123"));
            KontoTickerData.Instance.AddKonto(Konto("456", "K2"));
            // The message sits on account 456, so removing that account must also remove the
            // message.
            KontoTickerData.Instance.UpdateMessage(new Message(Konto("456", "K2"), "Fehler"));

            // The test expects account 456 and its contact K2 to go, together with the message on
            // 456. K1 stays because account 123 is still in the store.
            Receive(CommandsForFileCommunication.AccountDeactivated, Konto("456", "K2"), Kontakt("K2"), Kontakt("K1"));

            Assert.Equal(new[] { "123" }, KontoTickerData.Instance.GetKontenClone().Select(k => k.Kontonummer));
            Assert.Equal(new[] { "K1" }, KontoTickerData.Instance.GetKontakteClone().Select(k => k.KontaktId));
            Assert.Empty(KontoTickerData.Instance.GetMessagesClone());
        }

        [Fact]
        public void AChangedContactIsTakenOverAndTheOldOneGoes()
        {
            KontoTickerData.Instance.AddKontakt(Kontakt("K1"));
            KontoTickerData.Instance.AddKonto(Konto("123"));

            // The account arrives pointing to K2, and the test expects the store to keep only K2,
            // so the contact that was replaced is dropped.
            Receive(CommandsForFileCommunication.ContactChanged, Konto("123", "K2"), Kontakt("K2"));

            Assert.Equal("K2", KtKonto("123").KontaktID);
            Assert.Equal("K2;2026-01-01T00:00:00", KtKonto("123").Kontakt.KontaktData);
            Assert.Equal(new[] { "K2" }, KontoTickerData.Instance.GetKontakteClone().Select(k => k.KontaktId));
        }

        [Fact]
        public void ReceivedTransactionsAreMarkedTransferredAndRead()
        {
            var konto = Konto("123");
            konto.UpdateBuchungen(new List<IKontoTickerBuchung> { new KontoTickerBuchung { Hash = "h1", Betrag = 1 }, new KontoTickerBuchung { Hash = "h2", Betrag = 2 } });
            KontoTickerData.Instance.AddKonto(konto);

            // Index 1 of the clone list is h2, the second transaction added, so only the second
            // flag in each list below should turn true.
            Receive(CommandsForFileCommunication.TransactionsReceived, KontoTickerData.Instance.GetBuchungenClone()[1]);

            Assert.Equal(new[] { false, true }, KtKonto("123").Buchungen.Select(b => b.BereitsUebertragen));
            Assert.Equal(new[] { false, true }, KtKonto("123").Buchungen.Select(b => b.Gelesen));
        }

        [Fact]
        public void AValidPinFromMeinGeldEnablesTheContact()
        {
            // The contact starts disabled. The PinValid item carries a new PIN with StorePin set,
            // and afterwards the contact is expected to be valid, enabled and to hold that PIN.
            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", PinDisabled = true });

            Receive(CommandsForFileCommunication.PinValid, new KontoTickerKontakt { KontaktId = "K1", Pin = "neu", StorePin = true });

            var kontakt = KontoTickerData.Instance.GetKontakteClone().Single();
            Assert.True(kontakt.PinValid);
            Assert.False(kontakt.PinDisabled);
            Assert.Equal("neu", kontakt.Pin);
        }

        [Fact]
        public void GetTransactionsQueriesTheAccountsNow()
        {
            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", Pin = "pin" });
            KontoTickerData.Instance.AddKonto(Konto("789"));
            Directory.CreateDirectory(FileBankingAdapter.Folder);
            // The file name joins a bank code and account number 789 with an underscore. Its
            // single line has the amount 42.00, which is expected back as the account's only
            // transaction.
            File.WriteAllText(Path.Combine(FileBankingAdapter.Folder, "10010010_789.csv"), "2026-12-01;42.00;Arbeitgeber;Gehalt\n");

            RunRound(() => Receive(CommandsForFileCommunication.GetTransactions, Konto("789")));

            Assert.Equal(42m, KtKonto("789").Buchungen.Single().Betrag);
        }
    }
}
