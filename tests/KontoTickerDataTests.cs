/*
 * Tests persistence of KontoTickerData through KontotickerPersistentData. The cases are a
 * password-protected round trip, the FileOpenResult codes for a missing file, a wrong password,
 * damaged content and a newer program version, and rolling backups with restore, delete, copy and
 * XML export. AddKontoWithData builds the shared sample data. Written lets a test save arbitrary
 * stream content to provoke load errors. DropInstance is called before loads whose results are
 * checked afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendazo.Banking.Adapter.Interfaces;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes.Encryption;
using Rendazo.Utils.Classes.StreamWriterReader;
using Xunit;

namespace Rendazo.Kontoticker.Tests
{
    public class KontoTickerDataTests : TestBase
    {
        /// <summary>
        /// Builds contact K1 with a stored PIN, giro account 123456 linked to it with one
        /// transaction h1, and one message on that account. The account is returned so tests can
        /// compare its Ident.
        /// </summary>
        private static KontoTickerKonto AddKontoWithData()
        {
            var data = KontoTickerData.Instance;
            data.AddKontakt(new KontoTickerKontakt { KontaktId = "K1", KontaktData = "K1;2026-01-01T00:00:00", Pin = "pin", StorePin = true });
            var konto = new KontoTickerKonto { BLZ = "10010010", Kontonummer = "123456", Kontoname = "Giro", KontaktID = "K1", Kontotyp = AccountType.GIRO, Waehrungskuerzel = "EUR" };
            konto.UpdateBuchungen(new List<IKontoTickerBuchung> { new KontoTickerBuchung { Betrag = 12.5m, Empfaenger = "Bäcker", Hash = "h1" } });
            data.AddKonto(konto);
            data.UpdateMessage(new Message(konto, "Bank antwortet nicht"));
            return konto;
        }

        [Fact]
        public void SavedDataLoadsBackIntoAFreshInstance()
        {
            var konto = AddKontoWithData();
            KontoTickerData.Instance.UpdateMessage(new Message(null, "Allgemein"));
            // Both trailing arguments are 0 here; the rolling test passes 2 and 10 and ends up
            // with two backup files.
            using (var file = new KontotickerPersistentData("RoundTrip", "test_mutex", 0, 0))
            {
                Assert.True(file.SaveData(KontoTickerData.Instance, "geheim"));
                KontoTickerData.DropInstance();
                Assert.Equal(FileOpenResult.Ok, file.LoadData(KontoTickerData.Instance, "geheim"));
            }
            // The saved .z file, passed through SimpleEncryption.ExecuteArray, is expected to be a
            // ZIP archive. Its end of central directory signature then starts 22 bytes before the
            // end, when the archive has no comment.
            var zip = SimpleEncryption.ExecuteArray(File.ReadAllBytes(KontoTickerFilesUtils.MakeFileName("RoundTrip", "z")));
            Assert.Equal(new byte[] { 0x50, 0x4b, 5, 6 }, zip.Skip(zip.Length - 22).Take(4));

            var loaded = KontoTickerData.Instance.GetKontenClone(true).Single();
            Assert.Equal(konto.Ident, loaded.Ident);
            Assert.Equal("Giro", loaded.Kontoname);
            Assert.Equal("K1;2026-01-01T00:00:00", loaded.Kontakt.KontaktData);
            Assert.Equal("pin", loaded.Kontakt.Pin);
            var buchung = loaded.Buchungen.Single();
            Assert.Equal(12.5m, buchung.Betrag);
            Assert.Equal("Bäcker", buchung.Empfaenger);
            // One message is tied to the account and one has a null Account. After loading, the
            // account message must point to the loaded account by Ident, and Meldungstext counts
            // it as one.
            var message = KontoTickerData.Instance.GetMessagesClone().Single(m => m.Account != null);
            Assert.Equal("Bank antwortet nicht", message.Text);
            Assert.Equal("Allgemein", KontoTickerData.Instance.GetMessagesClone().Single(m => m.Account == null).Text);
            Assert.Equal(konto.Ident, message.Account.Ident);
            Assert.Equal("1 Meldung", loaded.Meldungstext);
        }

        /// <summary>
        /// A serializable object that writes whatever its action writes and reads nothing back, so
        /// SaveData can store content that KontoTickerData itself would never produce.
        /// </summary>
        private class Written : IStreamWriterReaderSerializable
        {
            private readonly Action<BStreamWriter> _write;

            public Written(Action<BStreamWriter> write)
            {
                _write = write;
            }

            public void Serialize(BStreamWriter writer) => _write(writer);

            public void Deserialize(BStreamReader reader, int parentVersionToCheck)
            {
            }
        }

        [Fact]
        public void WrongPasswordDamagedFileAndNewerVersionAreReported()
        {
            using (var file = new KontotickerPersistentData("Reported", "test_mutex", 0, 0))
            {
                Assert.Equal(FileOpenResult.NotFound, file.LoadData(KontoTickerData.Instance, "geheim"));

                file.SaveData(KontoTickerData.Instance, "geheim");
                // A wrong password is expected to give PasswordMissing; the test shows no separate
                // code for it.
                Assert.Equal(FileOpenResult.PasswordMissing, file.LoadData(KontoTickerData.Instance, "falsch"));

                // A string under the Version tag, where a number is expected, makes both
                // KontoTickerData and MeinGeldData report DataCorrupt.
                file.SaveData(new Written(w => w.Write("kaputt", "Version")), "geheim");
                Assert.Equal(FileOpenResult.DataCorrupt, file.LoadData(KontoTickerData.Instance, "geheim"));
                Assert.Equal(FileOpenResult.DataCorrupt, file.LoadData(new MeinGeldData(), "geheim"));

                // A short version 4 followed by version info with a program version above the
                // running one is expected to give InvalidVersion.
                file.SaveData(new Written(w =>
                {
                    w.Write((short)4, "Version");
                    new VersionInfoHelper { ProgramVersion = "999.0.0.0" }.Serialize(w);
                }), "geheim");
                Assert.Equal(FileOpenResult.InvalidVersion, file.LoadData(KontoTickerData.Instance, "geheim"));
            }
        }

        [Fact]
        public void RollingBackupsRestoreDeleteCopyAndXml()
        {
            var backups = Path.Combine(KontoTickerFilesUtils.DataPath, "Backup");
            var dataFile = KontoTickerFilesUtils.MakeFileName("Rolling", "z");
            // Three instances each save twice, storing "Stand 1", "Stand 2" and "Stand 3". With
            // the limit of 2 only Rolling~01 and Rolling~02 remain, and the data file holds "Stand
            // 3".
            for (var i = 1; i <= 3; i++)
            {
                using (var file = new KontotickerPersistentData("Rolling", "test_mutex", 2, 10))
                {
                    KontoTickerData.Instance.TechDb = "Stand " + i;
                    file.SaveData(KontoTickerData.Instance, "geheim");
                    file.SaveData(KontoTickerData.Instance, "geheim");
                }
            }
            Assert.Equal(new[] { "Rolling~01.z", "Rolling~02.z" }, Directory.GetFiles(backups, "Rolling*").Select(Path.GetFileName).OrderBy(n => n));

            using (var file = new KontotickerPersistentData("Rolling", "test_mutex", 2, 10))
            {
                // With true, the data file is kept as a copy ending in .z_defect and its path is
                // returned; with false (366) no copy is made and the path is null.
                file.DeleteDataFile(true, out var copy);
                Assert.False(File.Exists(dataFile));
                Assert.EndsWith(".z_defect", copy);
                Assert.True(File.Exists(copy));

                KontoTickerData.DropInstance();
                // The first backup tried is Rolling~01 and it holds "Stand 2", the state saved
                // before the current data file.
                Assert.True(file.TryLoadFromBackup(out var backup, "geheim", KontoTickerData.Instance));
                Assert.Equal(Path.Combine(backups, "Rolling~01.z"), backup);
                Assert.Equal("Stand 2", KontoTickerData.Instance.TechDb);

                // Copying the backup back recreates the data file, which the next call then
                // deletes without a copy.
                file.CopyDataFile(backup);
                Assert.True(File.Exists(dataFile));
                file.DeleteDataFile(false, out copy);
                Assert.Null(copy);
                Assert.False(File.Exists(dataFile));

                // The XML export goes to Rolling.xml and writes TechDb as a plain element.
                Assert.True(file.SaveDataAsXml(KontoTickerData.Instance));
                Assert.Contains("<TechDb>Stand 2</TechDb>", File.ReadAllText(KontoTickerFilesUtils.MakeFileName("Rolling", "xml")));
            }
        }
    }
}
