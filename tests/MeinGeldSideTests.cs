/*
 * Plays MeinGeld's side in the test process. It checks how MeinGeld sees a running Kontoticker,
 * starts and stops it, which commands are valid in which direction, and how message files are
 * found and removed. AsMeinGeld switches the static IsKontoticker flag and the reaction direction,
 * and its finally block puts the Kontoticker settings back for later tests. WriteKtFile writes the
 * Kontoticker's communication file with a chosen process name, id, path and window handle.
 * ActiveWindowHandle is always assigned while IsKontoticker is true and read with it false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;
using Xunit;
using static Rendazo.Kontoticker.Classes.KontotickerConstants;

namespace Rendazo.Kontoticker.Tests
{
    /// <summary>MeinGeld's side of the communication, in the same process as the Kontoticker's.</summary>
    public class MeinGeldSideTests : TestBase
    {
        /// <summary>
        /// Both WriteKtFile and the cleanup in the tests use this same path.
        /// </summary>
        private static string KtFile => KontoTickerFilesUtils.MakeFileName("__KT", "$$$");

        /// <summary>Writes the Kontoticker's communication file for another process and holds it open as the Kontoticker does.</summary>
        private static FileStream WriteKtFile(string name, int id, string filePath, long windowHandle)
        {
            using (var writer = new BStreamWriter(new FileStream(KtFile, FileMode.Create)))
            {
                writer.WriteGroupStart("CommunicationInfo");
                writer.Write(1, "Version");
                writer.Write(name, "Name");
                writer.Write(id, "Id");
                writer.Write(filePath, "FilePath");
                // The program version is copied from this process, so a written file differs from
                // the own process only in name, id, path and handle.
                writer.Write(KontotickerManager.Instance.OwnCommunicationInfo.ProcessInfo.ProgrammVersion, "ProgrammVersion");
                writer.Write(windowHandle, "WindowHandle");
                writer.Write(1, "ActiveAccounts");
                writer.Write(DateTime.Now, "LastChange");
                writer.WriteGroupEnd();
            }
            // The reopened stream allows others only to read, and the file stays held until the
            // caller disposes the returned stream.
            return new FileStream(KtFile, FileMode.Open, FileAccess.Write, FileShare.Read);
        }

        /// <summary>Runs the action as MeinGeld, while no Kontoticker has written its communication file.</summary>
        private static void AsMeinGeld(Action action)
        {
            var start = Start;
            // The handle is cleared before the role switch. The finally block re-enables
            // KontotickerFeatureEnabled whatever the action left it at.
            KontotickerManager.Instance.ActiveWindowHandle = 0;
            KontotickerManager.IsKontoticker = false;
            KontotickerManager.Instance.ReactOnDirection = DirectionForCommunication.FromKontotickerToMg;
            try
            {
                action();
            }
            finally
            {
                KontotickerManager.IsKontoticker = true;
                KontotickerManager.Instance.ReactOnDirection = DirectionForCommunication.FromMgToKontoticker;
                KontotickerManager.Instance.KontotickerFeatureEnabled = true;
            }
        }

        [Fact]
        public void MeinGeldSeesTheRunningKontotickerAndCanTalkToIt()
        {
            var manager = KontotickerManager.Instance;
            AsMeinGeld(() =>
            {
                // The handle is set while acting as the Kontoticker. With 4711 MeinGeld then sees
                // a running Kontoticker and may talk to it, until the feature flag is turned off.
                KontotickerManager.IsKontoticker = true;
                manager.ActiveWindowHandle = 4711;
                KontotickerManager.IsKontoticker = false;
                Assert.True(KontoTickerController.IsKontoTickerRunning);
                Assert.True(manager.CanCommunicateWithPartner);
                manager.KontotickerFeatureEnabled = false;
                Assert.False(manager.CanCommunicateWithPartner);
                manager.KontotickerFeatureEnabled = true;

                KontotickerManager.IsKontoticker = true;
                manager.ActiveWindowHandle = 0;
                KontotickerManager.IsKontoticker = false;
                Assert.False(KontoTickerController.IsKontoTickerRunning);
                Assert.False(manager.CanCommunicateWithPartner);

                // This file has this process's name and id but a different path, with handle 4711.
                // The test expects the Kontoticker to count as running, yet communication is still
                // not allowed.
                using (WriteKtFile(manager.OwnCommunicationInfo.ProcessInfo.Name, manager.OwnCommunicationInfo.ProcessInfo.Id, "/anderes/Programm.exe", 4711))
                {
                    Assert.True(KontoTickerController.IsKontoTickerRunning);
                    Assert.False(manager.CanCommunicateWithPartner);
                }
                File.Delete(KtFile);
            });
        }

        [Fact]
        public void MeinGeldStartsAndStopsTheKontoticker()
        {
            // The real executable is moved aside, so the first start is expected to fail (474). A
            // shell script put in its place appends each call's arguments to calls.txt.
            var exe = Path.Combine(Utils.Classes.Utils.GetExecutingDirectory(), KontotickerProcessName + ".exe");
            var calls = Path.Combine(KontoTickerFilesUtils.DataPath, "calls.txt");
            File.Move(exe, exe + ".real");
            // A sleeping process plays the running Kontoticker; its id goes into the communication
            // file at 481.
            var kontoticker = Process.Start("sleep", "60");
            try
            {
                AsMeinGeld(() =>
                {
                    Assert.False(KontoTickerController.StartKontoTicker());
                    File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> " + calls + "\n");
                    Process.Start("chmod", "+x " + exe).WaitForExit();
                    Assert.True(KontoTickerController.StartKontoTicker());
                    // The test waits until the script has written calls.txt. A further start right
                    // after is expected to fail.
                    WaitFor(() => File.Exists(calls));
                    Assert.False(KontoTickerController.StartKontoTicker());

                    using (WriteKtFile("sleep", kontoticker.Id, "/x", 1))
                    {
                        Assert.True(KontoTickerController.IsKontoTickerRunning);
                        // Stopping is expected to end the sleeping process. Together with the
                        // start, calls.txt then holds "--FromMg" and "--Stop".
                        Assert.True(KontoTickerController.StopKontoTicker(1));
                    }
                    Assert.True(kontoticker.HasExited);
                    File.Delete(KtFile);
                });
                Assert.Equal(new[] { "--FromMg", "--Stop" }, File.ReadAllLines(calls));
            }
            finally
            {
                // Restores the real executable and ends the sleeping process if the stop did not.
                File.Delete(exe);
                File.Move(exe + ".real", exe);
                if (!kontoticker.HasExited)
                {
                    kontoticker.Kill();
                }
            }
        }

        [Fact]
        public void CommandsAreValidOnlyInTheirDirection()
        {
            var manager = KontotickerManager.Instance;
            // As the Kontoticker, CheckNewFile is valid from MeinGeld, while KTStarted is valid in
            // neither direction.
            Assert.True(manager.CheckIfCommandIsValid(DirectionForCommunication.FromMgToKontoticker, CommandsForCommunication.CheckNewFile));
            Assert.False(manager.CheckIfCommandIsValid(DirectionForCommunication.FromMgToKontoticker, CommandsForCommunication.KTStarted));
            Assert.False(manager.CheckIfCommandIsValid(DirectionForCommunication.FromKontotickerToMg, CommandsForCommunication.KTStarted));
            AsMeinGeld(() =>
            {
                // In MeinGeld's role the validity flips: KTStarted from the Kontoticker is
                // accepted and CheckNewFile is not.
                Assert.True(manager.CheckIfCommandIsValid(DirectionForCommunication.FromKontotickerToMg, CommandsForCommunication.KTStarted));
                Assert.False(manager.CheckIfCommandIsValid(DirectionForCommunication.FromKontotickerToMg, CommandsForCommunication.CheckNewFile));

                // The queued window message carries the command in WParam and the direction in
                // LParam. ClearQueue empties the queue so later tests start with it empty.
                manager.AddMgFileOpenedToQueue();
                var message = manager.WindowMessageQueue.Single();
                manager.ClearQueue();
                Assert.Equal((int)CommandsForCommunication.MgFileOpened, (int)message.WParam);
                Assert.Equal((int)DirectionForCommunication.FromKontotickerToMg, (int)message.LParam);
            });
        }

        [Fact]
        public void MessageFilesAreSeenAndRemoved()
        {
            StartTests.WriteMgFile(CommandsForFileCommunication.GetTransactionsDone);
            StartTests.WriteMgFile(CommandsForFileCommunication.GetTransactionsDone);
            Assert.True(KontotickerPersistentData.CheckIfMoreFilesExists());

            // Removing all files with the encrypted extension and null is expected to clear both
            // GetTransactionsDone files.
            KontotickerPersistentData.RemoveAllCommunicationFiles(KontotickerPersistentData.ExtEncrypted, null);

            Assert.False(KontotickerPersistentData.CheckIfMoreFilesExists());
        }
    }
}
