/*
 * Shared setup for the tests in this assembly. The static constructor points MeinGeld's data
 * folder at a fresh temporary directory and starts a dispatcher thread for DispatcherSwitchThread.
 * The Kontoticker is started the first time Start is read and then reused. Helpers read the log,
 * wait for a query round to end or poll for a condition. Because this state is static, parallel
 * test runs are switched off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Rendazo.Kontoticker.Classes;
using Rendazo.Kontoticker.Classes.Data;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services;
using Rendazo.Utils.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendazo.Kontoticker.Tests
{
    /// <summary>
    /// All tests share one folder for MeinGeld's application data, one dispatcher thread and one start of the
    /// Kontoticker, and begin with empty Kontoticker data.
    /// </summary>
    public abstract class TestBase
    {
        /// <summary>
        /// Tests set Answer to choose the password the Kontoticker receives; it is null until set.
        /// </summary>
        protected static readonly TestPasswordProvider Passwords = new TestPasswordProvider();
        /// <summary>
        /// Incremented by the leave callback handed to KontotickerStart; tests compare it before
        /// and after to see that the Kontoticker closed.
        /// </summary>
        protected static int Leaves;
        private static KontotickerStart _start;

        static TestBase()
        {
            // A new GUID per run keeps files of earlier runs away from the tests.
            SpecialFolders.Root = Path.Combine(Path.GetTempPath(), "kontoticker-tests-" + Guid.NewGuid().ToString("N"));
            Dispatcher dispatcher = null;
            var ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                // Set only after CurrentDispatcher was captured, so the waiting thread then reads
                // a non-null dispatcher.
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            // Blocks until the dispatcher thread is up; Dispatcher.Run keeps that thread
            // processing until the process ends.
            ready.WaitOne();
            SwitchThread = new DispatcherSwitchThread(dispatcher);
        }

        protected TestBase()
        {
            // xUnit creates a new instance for each test, so every test starts with the data
            // singleton dropped.
            KontoTickerData.DropInstance();
        }

        protected static DispatcherSwitchThread SwitchThread { get; }

        /// <summary>The Kontoticker as the App starts it, with window handle 4711.</summary>
        protected static KontotickerStart Start
        {
            get
            {
                // Built and started once; later tests reuse the same instance, and only their data
                // is reset.
                if (_start == null)
                {
                    _start = new KontotickerStart(SwitchThread, Passwords, () => Leaves++);
                    Assert.True(_start.Start(4711));
                }
                return _start;
            }
        }

        /// <summary>
        /// A missing log file counts as an empty log; since the log grows across tests, tests
        /// compare LogCount before and after an action.
        /// </summary>
        protected static string Log => File.Exists(DefaultLogging.LogFile) ? File.ReadAllText(DefaultLogging.LogFile) : string.Empty;

        /// <summary>How many log lines hold the text, e.g. a balloon's.</summary>
        protected static int LogCount(string text) => Log.Split('\n').Count(l => l.Contains(text));

        /// <summary>Starts a round of the Umsatzabfrage and waits for its end.</summary>
        protected static void RunRound(Action start)
        {
            var done = new ManualResetEventSlim();
            // The change to not busy marks the end of the round.
            EventHandler<BusyEventArgs> busyChanged = (s, e) =>
            {
                if (!e.IsBusy)
                {
                    done.Set();
                }
            };
            // Subscribed before start() so a round that ends quickly is not missed.
            SchedulerService.Instance.IsBusyChanged += busyChanged;
            start();
            // Fails the test if the round has not ended within 20 seconds.
            Assert.True(done.Wait(20000));
            SchedulerService.Instance.IsBusyChanged -= busyChanged;
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Time is checked only while the condition is still false, polling every 50 ms.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        public class TestPasswordProvider : IPasswordProvider
        {
            public string Answer { get; set; }

            /// <summary>
            /// Both queries return the same Answer, whatever the argument.
            /// </summary>
            public string QueryPassword(bool vonMgUebernommen) => Answer;

            public string CreatePassword(IKontoTickerKennwort kennwort) => Answer;
        }
    }
}
