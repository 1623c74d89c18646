/*
 * Tests how the Kontoticker starts, opens its data file, reads command-line options and handles
 * messages from MeinGeld. Two helpers imitate MeinGeld. WriteMgFile saves an encrypted message
 * file. ReceiveFromMg posts a window message the way the App's hook does and then works off the
 * queue, so a test can assert the effects right away. The tests use the shared Start from TestBase
 * and begin with empty data.
 */
using System;
using System.IO;
using System.Linq;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base.Consts;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;
using Xunit;
using static Rendazo.Kontoticker.Classes.KontotickerConstants;

namespace Rendazo.Kontoticker.Tests
{
    public class StartTests : TestBase
    {
        /// <summary>Writes a message file as MeinGeld writes it.</summary>
        internal static void WriteMgFile(CommandsForFileCommunication command, params ISerializableData[] items)
        {
            // The command enum is stored as its int value, and each item becomes a data entry of
            // this one message.
            var nachricht = new MeinGeldNachricht { Nachricht = (int)command };
            foreach (var item in items)
            {
                nachricht.Data.Add(item);
            }
            var mgData = new MeinGeldData();
            mgData.Data.Add(nachricht);
            // The file is saved under the mutex name built from Titel, and the CheckNewFile test
            // below picks it up from there.
            using (var file = new KontotickerPersistentData("kt_mutex_" + Titel))
            {
                // Asserting the save makes a failed write stop the test here rather than show up
                // later as missing data.
                Assert.True(file.SaveData(mgData, CommonConsts.PrivatePassword));
            }
        }

        /// <summary>Hands a window message from MeinGeld on as the window hook of the App does, and works off the queue.</summary>
        internal static void ReceiveFromMg(CommandsForCommunication command)
        {
            // Reading Start first makes sure the Kontoticker is started before the message
            // arrives.
            var start = Start;
            // The command travels in wParam and the direction in lParam; FromMgToKontoticker marks
            // the message as one for the Kontoticker.
            WindowMessageCommands.ReceiveMessageCommand.Execute(new WindowMessageParams(1u, KontotickerConstants.WindowMessages, new IntPtr((int)command), new IntPtr((int)DirectionForCommunication.FromMgToKontoticker)));
            // Works off the queue filled by the line above, so the tests can assert the command's
            // effects right after this call.
            start.ProcessWindowMessages();
        }

        public static KontoTickerKonto Konto(string kontonummer, string kontaktId = "K1")
        {
            // Each account built here has the same BLZ and currency, so tests vary only the number
            // and the contact.
            return new KontoTickerKonto { BLZ = "10010010", Kontonummer = kontonummer, Kontoname = "Konto " + kontonummer, KontaktID = kontaktId, Waehrungskuerzel = "EUR" };
        }

        /// <summary>
        /// The file carries an account and its contact with a stored PIN; after CheckNewFile both
        /// are in the data and no further message file remains.
        /// </summary>
        [Fact]
        public void CheckNewFileRunsTheFileCommandAndDeletesTheFile()
        {
            var start = Start;
            WriteMgFile(CommandsForFileCommunication.AccountDataHasChanged, Konto("123"), new KontoTickerKontakt { KontaktId = "K1", Pin = "pin", StorePin = true });

            ReceiveFromMg(CommandsForCommunication.CheckNewFile);

            Assert.Equal("123", KontoTickerData.Instance.GetKontenClone().Single().Kontonummer);
            Assert.Equal("pin", KontoTickerData.Instance.GetKontakteClone().Single().Pin);
            Assert.False(KontotickerPersistentData.CheckIfMoreFilesExists());
        }

        /// <summary>
        /// The communication file exists once the Kontoticker has started; KtStop calls the leave
        /// callback counted in Leaves and removes the file.
        /// </summary>
        [Fact]
        public void KtStopClosesTheKontoticker()
        {
            var start = Start;
            var leaves = Leaves;
            var communicationFile = KontoTickerFilesUtils.MakeFileName("__KT", "$$$");
            // Uses the same handle 4711 that TestBase passes to Start.
            KontotickerManager.Instance.ActiveWindowHandle = 4711;
            Assert.True(File.Exists(communicationFile));

            ReceiveFromMg(CommandsForCommunication.KtStop);

            Assert.Equal(leaves + 1, Leaves);
            Assert.False(File.Exists(communicationFile));
        }

        /// <summary>
        /// Two messages are filtered out: KtStop sent in the wrong direction, and KTStarted
        /// although it comes from MeinGeld; the queue stays empty.
        /// </summary>
        [Fact]
        public void MessagesThatAreNotForTheKontotickerAreNotQueued()
        {
            var start = Start;
            var leaves = Leaves;

            WindowMessageCommands.ReceiveMessageCommand.Execute(new WindowMessageParams(1u, KontotickerConstants.WindowMessages, new IntPtr((int)CommandsForCommunication.KtStop), new IntPtr((int)DirectionForCommunication.FromKontotickerToMg)));
            WindowMessageCommands.ReceiveMessageCommand.Execute(new WindowMessageParams(1u, KontotickerConstants.WindowMessages, new IntPtr((int)CommandsForCommunication.KTStarted), new IntPtr((int)DirectionForCommunication.FromMgToKontoticker)));

            Assert.Empty(KontotickerManager.Instance.WindowMessageQueue);
        }

        [Fact]
        public void TheDataFileIsOpenedWithThePasswordOrRestoredFromTheBackup()
        {
            var start = Start;
            var dataFile = KontoTickerFilesUtils.MakeFileName(KontotickerStart.DataFileName, KontotickerPersistentData.ExtEncrypted);
            // The first save writes "Stand 0" and the second "Stand 1"; as the assertions below
            // show, the backup then still holds "Stand 0".
            for (var i = 0; i < 2; i++)
            {
                using (var file = new KontotickerPersistentData(KontotickerStart.DataFileName, "kt_mutex_" + Titel, 10, 10))
                {
                    KontoTickerData.Instance.TechDb = "Stand " + i;
                    file.SaveData(KontoTickerData.Instance, "geheim");
                }
            }
            // Dropping the instance makes Start load the data from disk again.
            KontoTickerData.DropInstance();
            // The provider answers every password query with this value, so opening the encrypted
            // file succeeds.
            Passwords.Answer = "geheim";

            Assert.True(start.Start(4711));
            Assert.Equal("Stand 1", KontoTickerData.Instance.TechDb);

            // Text that cannot be decrypted makes Start fall back to the backup, log the restore
            // and write the data file anew.
            File.WriteAllText(dataFile, "kaputt");
            KontoTickerData.DropInstance();
            Assert.True(start.Start(4711));
            Assert.Equal("Stand 0", KontoTickerData.Instance.TechDb);
            Assert.Contains("Die Daten waren beschädigt und wurden aus der Sicherung wiederhergestellt.", Log);
            Assert.True(File.Exists(dataFile));
            // Resetting the answer keeps the password out of later tests, which share the static
            // provider.
            Passwords.Answer = null;
        }

        /// <summary>
        /// Each row names one option in its long or short form and the three flags it must set; an
        /// unknown option sets none.
        /// </summary>
        [Theory]
        [InlineData("--FromMg", true, false, false)]
        [InlineData("-m", true, false, false)]
        [InlineData("--FromReg", false, true, false)]
        [InlineData("/r", false, true, false)]
        [InlineData("--Stop", false, false, true)]
        [InlineData("-s", false, false, true)]
        [InlineData("--Terminate", false, false, true)]
        [InlineData("-t", false, false, true)]
        [InlineData("--Unknown", false, false, false)]
        public void CommandLineOptions(string option, bool fromMg, bool fromRegistry, bool stop)
        {
            var parser = new KontoTickerCommandLineParser(new[] { option });

            Assert.Equal(fromMg, parser.StartedFromMeinGeld);
            Assert.Equal(fromRegistry, parser.StartedFromRegistry);
            Assert.Equal(stop, parser.StopKontoTicker);
        }
    }
}
