/*
 * Checks that KontoTickerEinstellungen writes its settings to its file and reads them back in a
 * new instance, with the SMTP password not readable in the file. It also checks how Load reports a
 * missing file, content that is not XML and a file with a higher stored version. Both tests write
 * to and delete the file at FileName, so they share that path.
 */
using System;
using System.IO;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Xunit;

namespace Rendazo.Kontoticker.Tests
{
    public class EinstellungenTests : TestBase
    {
        [Fact]
        public void SettingsAreSavedAndLoadedWithTheSmtpPasswordEncrypted()
        {
            var einstellungen = new KontoTickerEinstellungen { Intervall = 30, EmailAdresse = "kunde@example.org", SmtpServer = "smtp.example.org", SmtpPort = 587, SmtpUsername = "kunde", SmtpPassword = "Sesam öffne dich", ZahlungseingangAb = 99.5m, EndsaldoAufnehmen = true, ArchivPeriodDays = 90 };
            var changed = 0;
            // The subscription comes after the object initializer, so only events raised by the
            // two saves are counted.
            einstellungen.IntervallChanged += (s, e) => changed++;

            einstellungen.Save();
            // The second save stores the same Intervall again, and the test expects
            // IntervallChanged only once across both saves.
            einstellungen.Save();

            Assert.Equal(1, changed);
            // Only the fragment "Sesam" is searched for, so any encoding that hides that word in
            // the file passes this check.
            Assert.DoesNotContain("Sesam", File.ReadAllText(einstellungen.FileName));
            // A fresh instance reads the same file, so every value asserted below comes from disk
            // and not from the object that saved it.
            var loaded = new KontoTickerEinstellungen();
            Assert.Equal(FileOpenResult.Success, loaded.Load());
            Assert.Equal(30, loaded.Intervall);
            Assert.Equal("kunde@example.org", loaded.EmailAdresse);
            Assert.Equal("smtp.example.org", loaded.SmtpServer);
            Assert.Equal(587, loaded.SmtpPort);
            Assert.Equal("kunde", loaded.SmtpUsername);
            Assert.Equal("Sesam öffne dich", loaded.SmtpPassword);
            Assert.Equal(99.5m, loaded.ZahlungseingangAb);
            Assert.True(loaded.EndsaldoAufnehmen);
            Assert.Equal(90, loaded.ArchivPeriodDays);
        }

        [Fact]
        public void MissingBrokenAndNewerFilesAreReported()
        {
            var einstellungen = new KontoTickerEinstellungen { Intervall = 30 };
            File.Delete(einstellungen.FileName);
            Assert.Equal(FileOpenResult.FileNotExists, einstellungen.Load());
            // After a failed load the test expects defaults back: the 30 set at the start has
            // become 15.
            Assert.Equal(15, einstellungen.Intervall);

            // Intervall is set to 30 again so the next check can see the reset to 15 happen for an
            // unreadable file as well.
            einstellungen.Intervall = 30;
            File.WriteAllText(einstellungen.FileName, "kein XML");
            Assert.Equal(FileOpenResult.InvalidFile, einstellungen.Load());
            Assert.Equal(15, einstellungen.Intervall);

            // This is well-formed XML whose only value is 2000, and the test expects it to be
            // reported as a file of a newer version, not as an invalid one.
            File.WriteAllText(einstellungen.FileName, "<BStream><Value>2000</Value></BStream>");
            Assert.Equal(FileOpenResult.InvalidFileVersion, einstellungen.Load());
            File.Delete(einstellungen.FileName);
        }
    }
}
