/*
 * Starts, stops and detects the separate KontoTicker process. Whether it runs is judged from the
 * partner communication info: the process id read through KontotickerManager is checked against
 * running processes. Starting and stopping both launch the KontoTicker executable with a
 * command-line argument on a worker task. Stopping then polls until the process is gone, and kills
 * it by name and id if it outlasts the wait.
 */
using System;
using System.Threading.Tasks;

namespace Rendazo.Kontoticker.Classes
{
    public static class KontoTickerController
    {
        #region startup

        /// <summary>
        /// Set once a start has been launched and cleared on a failed launch or on any stop; while
        /// set, a further start returns false until the process is detected as running.
        /// </summary>
        private static bool _startedFromMg;

        /// <summary>
        /// True only while the process is actually detected, so a flag left set after the process
        /// exits reports false.
        /// </summary>
        public static bool StartedFromMg => IsKontoTickerRunning && _startedFromMg;

        public static bool StartKontoTicker()
        {
            if (IsKontoTickerRunning)
            {
                return true;
            }
            if (_startedFromMg)
            {
                return false;
            }
            try
            {
                var task = Task.Run(() => KontoTickerUtils.StartProcess(KontotickerConstants.KontotickerProcessName, KontotickerConstants.FromMgCommandLineArg));
                _startedFromMg = true;
                // Waits at most 300 ms for the launch task; a slower launch returns false while
                // the flag stays set and the task keeps running.
                return task.Wait(300);
            }
            catch (Exception ex)
            {
                _startedFromMg = false;
                KontotickerLogging.Log(ex);
            }
            return false;
        }

        /// <summary>
        /// Polls every 100 ms on its own task until IsKontoTickerRunning equals running, and
        /// returns true only if that happens within waitSeconds; for example, 5 seconds allow about
        /// 50 checks.
        /// </summary>
        private static bool WaitForKontoticker(int waitSeconds, bool running)
        {
            Task task = null;
            var cancel = new System.Threading.CancellationTokenSource();
            try
            {
                var token = cancel.Token;
                task = new Task(() =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        if (IsKontoTickerRunning == running)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }, token);
                task.Start();
                bool ret = task.Wait(waitSeconds * 1000);
                // A timed-out wait leaves the loop spinning, so the token is cancelled to end it
                // before the task is disposed.
                if (task.Status == System.Threading.Tasks.TaskStatus.Running)
                {
                    cancel.Cancel();
                }
                return ret;
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
            }
            finally
            {
                try
                {
                    cancel.Dispose();
                    task?.Dispose();
                }
                catch (Exception ex)
                {
                    KontotickerLogging.Log(ex);
                }
            }
            return false;
        }

        public static bool StopKontoTicker(int waitSeconds)
        {
            try
            {
                _startedFromMg = false;
                if (IsKontoTickerRunning == false)
                {
                    return true;
                }
                try
                {
                    Task.Run(() => KontoTickerUtils.StartProcess(KontotickerConstants.KontotickerProcessName, KontotickerConstants.StopKtCommandLineArg));
                }
                catch (Exception ex)
                {
                    KontotickerLogging.Log(ex);
                }

                // If this first wait times out, the process is killed and a second wait of the
                // same length follows, so a stop can take up to twice waitSeconds.
                if (WaitForKontoticker(waitSeconds, false))
                {
                    return true;
                }
                //test ob Prozess wirklich noch läuft. Ja => Prozess abschießen
                var info = KontotickerManager.Instance.GetPartnerCommunicationInfo();
                if (info != null)
                {
                    Rendazo.Utils.Classes.Utils.KillProcessByNameAndId(info.ProcessInfo.Name, info.ProcessInfo.Id);
                }
                return WaitForKontoticker(waitSeconds, false);
            }
            finally
            {
                try
                {
                    // With null, a last exception that was counted more than once is written to
                    // the log with its count, and the stored exception is cleared.
                    KontotickerManager.Instance.DirectCommunications.LogException(null);// hier nochmal das Logging der letzen Exception anstoßen
                }
                catch
                {
                }
            }
        }

        public static bool IsKontoTickerRunning
        {
            get
            {
                var info = KontotickerManager.Instance.GetPartnerCommunicationInfo();
                if (info == null)
                {
                    return false; //Wenn es keine Information über einen Partner gibt (=anderer läuft nicht)
                }
                // Only the stored process id is checked here, not the process name.
                return Rendazo.Utils.Classes.Utils.CheckIfProcessIsRunningById(info.ProcessInfo.Id);
            }
        }
        #endregion
    }
}
