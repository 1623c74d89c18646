/*
 * Collects smaller checks: message counting and clearing per account, archiving of old data,
 * password hashing and the change dialog, start-with-Windows registration, PIN notices, PIN
 * editing on contacts, the logging switch in AppConfig.xml, generated stream code and contact
 * comparison. The tests work on KontoTickerData.Instance or static helpers. They assert on stored
 * state, on counts of logged notices taken before and after, or on generated text.
 */
using System;
using System.IO;
using System.Linq;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Commands;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services;
using Xunit;
using static Rendazo.Kontoticker.Tests.StartTests;

namespace Rendazo.Kontoticker.Tests
{
    public class SmallerFeaturesTests : TestBase
    {
        /// <summary>
        /// Single throws when no account or more than one has the number.
        /// </summary>
        private static IKontoTickerKonto KtKonto(string kontonummer) => KontoTickerData.Instance.GetKontenClone(true).Single(k => k.Kontonummer == kontonummer);

        [Fact]
        public void MessagesAreCountedClearedAndRemoved()
        {
            var data = KontoTickerData.Instance;
            data.AddKonto(Konto("123"));
            data.AddKonto(Konto("456"));
            data.UpdateMessage(new Message(Konto("123"), "A"));
            // The same text twice on account 123 merges into one message with Count 2, and
            // Meldungstext counts distinct messages, so it reads "1 Meldung".
            data.UpdateMessage(new Message(Konto("123"), "A"));
            Assert.Equal(2, data.GetMessagesClone().Single().Count);
            Assert.Equal("1 Meldung", KtKonto("123").Meldungstext);

            data.UpdateMessage(new Message(Konto("123"), "B"));
            // UpdateMessage returns the stored message, kept here to remove it at 572.
            var c = data.UpdateMessage(new Message(Konto("456"), "C"));
            Assert.Equal("2 Meldungen", KtKonto("123").Meldungstext);

            // Clearing account 123 removes A and B but leaves C on 456, and empties 123's text.
            data.ClearMessages(KtKonto("123"));
            Assert.Equal(new[] { "C" }, data.GetMessagesClone().Select(m => m.Text));
            Assert.Equal(string.Empty, KtKonto("123").Meldungstext);

            data.RemoveMessage(c);
            Assert.Empty(data.GetMessagesClone());
            Assert.Equal(string.Empty, KtKonto("456").Meldungstext);

            data.UpdateMessage(new Message(Konto("123"), "D"));
            data.UpdateMessage(new Message(Konto("456"), "E"));
            data.ClearAllMessages();
            Assert.Empty(data.GetMessagesClone());
        }

        [Fact]
        public void OutdatedDataIsArchivedUnlessItWasNotTransferred()
        {
            // The cutoff at 594 is 60 days ago, so "alt" at 70 days is older than it and "neu" at
            // 1 day is not.
            var alt = DateTime.Today.AddDays(-70);
            var neu = DateTime.Today.AddDays(-1);
            var konto = Konto("123");
            konto.LtResponseList.Add(new KontoTickerLtResponse { Grenztag = alt, ResponseId = 1 });
            konto.LtResponseList.Add(new KontoTickerLtResponse { Grenztag = neu, ResponseId = 2 });
            konto.Buchungen.Add(new KontoTickerBuchung { Hash = "alt", Grenztag = alt });
            konto.Buchungen.Add(new KontoTickerBuchung { Hash = "neu", Grenztag = neu });
            KontoTickerData.Instance.AddKonto(konto);

            KontoTickerData.Instance.ArchiveOutDatedData(DateTime.Today.AddDays(-60));
            // Both transactions are expected to stay, so "alt" is not archived while it is not yet
            // transferred.
            Assert.Equal(2, KtKonto("123").Buchungen.Count);

            // The flag is set on the object passed to AddKonto, and the test expects the next
            // archive run to see it. After that, "alt" and one of the two LtResponses are gone.
            konto.Buchungen[0].BereitsUebertragen = true;
            KontoTickerData.Instance.ArchiveOutDatedData(DateTime.Today.AddDays(-60));
            Assert.Equal(new[] { "neu" }, KtKonto("123").Buchungen.Select(b => b.Hash));
            Assert.Single(KtKonto("123").LtResponseList);
        }

        [Fact]
        public void PasswordsAreHashedVerifiedAndChangedThroughTheDialog()
        {
            var kennwort = new KontoTickerKennwort();
            Assert.False(kennwort.KennwortVorhanden);
            // The stored Kennwort is expected to equal Hash("geheim") and not the plain text, and
            // VerifyPlain is case sensitive.
            kennwort.SetPlain("geheim");
            Assert.NotEqual("geheim", kennwort.Kennwort);
            Assert.Equal(KontoTickerKennwort.Hash("geheim"), kennwort.Kennwort);
            Assert.True(kennwort.VerifyPlain("geheim"));
            Assert.False(kennwort.VerifyPlain("Geheim"));
            Assert.True(kennwort.KennwortVorhanden);

            var start = Start;
            // Passwords.Answer is what the dialog answers. "neu" sets that password and
            // KennwortNutzen, and "Canceld" as spelled here leaves the password unchanged.
            Passwords.Answer = "neu";
            KontenCommands.ChangedPasswordCommand.Execute(null);
            Assert.True(KontoTickerData.Instance.GetKennwortClone().VerifyPlain("neu"));
            Assert.True(KontoTickerData.Instance.GetKennwortClone().KennwortNutzen);

            Passwords.Answer = "Canceld";
            KontenCommands.ChangedPasswordCommand.Execute(null);
            Assert.True(KontoTickerData.Instance.GetKennwortClone().VerifyPlain("neu"));
            // Reset so that other tests get no preset answer.
            Passwords.Answer = null;
        }

        [Fact]
        public void TheKontotickerIsSetToStartWithWindowsAndUnset()
        {
            // The registration is looked up by the given name, and it is expected to be found
            // after setting and gone after unsetting.
            KontoTickerUtils.SetKtWindowsStart("Kontoticker Test");
            Assert.True(KontoTickerUtils.KtStartsWithWindows("Kontoticker Test"));

            KontoTickerUtils.UnsetKtWindowsStart("Kontoticker Test");
            Assert.False(KontoTickerUtils.KtStartsWithWindows("Kontoticker Test"));
        }

        [Fact]
        public void MissingAndDisabledPinsAreAnnounced()
        {
            var fehlen = LogCount("Bitte tragen Sie fehlende PINs");
            var gesperrt = LogCount("Bitte entsperren Sie PINs auf");
            var beides = LogCount("Bitte entsperren Sie PINs und tragen fehlende PINs");
            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", Pin = "pin" });
            // A single contact with a PIN needs no notice. Adding disabled K2 logs the unlock
            // notice, adding K3 without a PIN logs the combined notice, and removing K2 leaves
            // only the missing-PIN notice.
            Assert.True(CheckPin.CheckPins());

            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K2", Pin = "pin", PinDisabled = true });
            Assert.False(CheckPin.CheckPins());
            Assert.Equal(gesperrt + 1, LogCount("Bitte entsperren Sie PINs auf"));

            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K3" });
            Assert.False(CheckPin.CheckPins());
            Assert.Equal(beides + 1, LogCount("Bitte entsperren Sie PINs und tragen fehlende PINs"));

            // The contact to remove is a new object with only the id, so removal is expected to
            // match by KontaktId.
            KontoTickerData.Instance.RemoveKontakt(new KontoTickerKontakt { KontaktId = "K2" });
            Assert.False(CheckPin.CheckPins());
            Assert.Equal(fehlen + 1, LogCount("Bitte tragen Sie fehlende PINs"));
        }

        [Fact]
        public void ThePinIsEditedOnTheContact()
        {
            var start = Start;
            // Only PinChanging events with true are counted; exactly one is expected after the PIN
            // edit.
            var changing = 0;
            ((PinHelper)Rendazo.MeinGeld.Services.Base.Helper.RegisteredInstances.Resolve<IPinHelper>()).PinChanging += (s, on) => changing += on ? 1 : 0;
            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", Pin = "pin" });
            KontoTickerData.Instance.AddKontakt(new KontoTickerKontakt { KontaktId = "K2" });
            var kontakte = KontoTickerData.Instance.GetKontakteClone().Cast<KontoTickerKontakt>().ToList();
            // A contact with a PIN shows DisplayPinString instead of the PIN, while one without
            // shows an empty string.
            Assert.Equal(KontoTickerKontakt.DisplayPinString, kontakte[0].EditablePin);
            Assert.Equal(string.Empty, kontakte[1].EditablePin);

            // The edits go to a clone, yet the test expects StorePin to reach the store (675).
            kontakte[1].EditablePin = "1234";
            kontakte[1].EditableStorePin = true;

            Assert.Equal(1, changing);
            Assert.True(KontoTickerData.Instance.GetKontakteClone()[1].StorePin);
        }

        [Fact]
        public void LoggingIsSwitchedInAppConfig()
        {
            var appConfig = Path.Combine(SpecialFolders.GetLocalApplicationDataDirectory(false), "AppConfig.xml");
            // LoggingLog true in AppConfig.xml enables logging, false disables it, and a missing
            // file also counts as disabled.
            File.WriteAllText(appConfig, "<Config><ConfigItem Module=\"Default\" Key=\"LoggingLog\">true</ConfigItem></Config>");
            Assert.True(KontotickerLogging.IsLoggingAvailable());

            File.WriteAllText(appConfig, "<Config><ConfigItem Module=\"Default\" Key=\"LoggingLog\">false</ConfigItem></Config>");
            Assert.False(KontotickerLogging.IsLoggingAvailable());

            File.Delete(appConfig);
            Assert.False(KontotickerLogging.IsLoggingAvailable());
        }

        public enum Farbe
        {
            Rot
        }

        /// <summary>
        /// Nur has only a getter and is expected to be left out of the generated code.
        /// </summary>
        public class Beispiel
        {
            public string Name { get; set; }
            public int Anzahl { get; set; }
            public DateTime? Datum { get; set; }
            public Farbe Farbe { get; set; }
            public decimal Nur { get; }
        }

        [Fact]
        public void StreamCodeIsGeneratedForAType()
        {
            // Enums are read as Int32 and cast to the nested type name written with '+'. Writes
            // cast enums and ints to Int32.
            var code = GenerateStreamCode.Generate(typeof(Beispiel));

            Assert.Contains("public const string GroupName = \"Beispiel\";", code);
            Assert.Contains("Name = reader.ReadString(TagConstants.Name);", code);
            Assert.Contains("Datum = reader.ReadDateTime(TagConstants.Datum);", code);
            Assert.Contains("Farbe = (Rendazo.Kontoticker.Tests.SmallerFeaturesTests+Farbe)reader.ReadInt32(TagConstants.Farbe);", code);
            Assert.Contains("writer.Write((Int32)Anzahl, TagConstants.Anzahl);", code);
            Assert.Contains("writer.Write((Int32)Farbe, TagConstants.Farbe);", code);
            Assert.DoesNotContain("Nur", code);
        }

        [Fact]
        public void ContactsAreCompared()
        {
            // The timestamp after the semicolon decides the result. A later first argument gives
            // MgContactNewer, a later second gives KtContactNewer, different ids give NoMatch, and
            // "kaputt", which has no semicolon, gives Failed.
            Assert.Equal(CheckContactResult.AreEqual, ContactHelper.CompareContacts("K1;2026-01-01T10:00:00", "K1;2026-01-01T10:00:00"));
            Assert.Equal(CheckContactResult.MgContactNewer, ContactHelper.CompareContacts("K1;2026-02-01T10:00:00", "K1;2026-01-01T10:00:00"));
            Assert.Equal(CheckContactResult.KtContactNewer, ContactHelper.CompareContacts("K1;2026-01-01T10:00:00", "K1;2026-02-01T10:00:00"));
            Assert.Equal(CheckContactResult.NoMatch, ContactHelper.CompareContacts("K1;2026-01-01T10:00:00", "K2;2026-01-01T10:00:00"));
            Assert.Equal(CheckContactResult.Failed, ContactHelper.CompareContacts("kaputt", "K1;2026-01-01T10:00:00"));
            var kontakte = new KontoTickerKontakte();
            // "k1" finds the contact created as "K1", so lookup ignores case, and GetOrCreate
            // returns that same object.
            Assert.Same(kontakte.GetOrCreate("K1"), kontakte.GetKontakt("k1"));
        }
    }
}
