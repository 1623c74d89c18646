/*
 * Wraps one Scheduler in a lazily created singleton. It keeps a static SimpleContainer that maps a
 * command contract type to the registered command instance. AddCommand<T> registers the instance
 * under T and adds it to the scheduler. ChangeTimeout<T> later finds it by T alone, so it needs a
 * prior AddCommand with the same T. The IsBusy property and ChangeTimeout raise IsBusyChanged so
 * listeners can follow the scheduler's busy state.
 */
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;
using System;

namespace Rendazo.Kontoticker.Classes
{
    public class SchedulerService : IDisposable
    {
        private static SchedulerService _instance;
        private readonly Scheduler _scheduler;
        
        /// <summary>
        /// The instance is created on first access and kept from then on.
        /// </summary>
        public static SchedulerService Instance => _instance ?? (_instance = new  SchedulerService());

        private bool _disposed;

        private bool _isBusy;
        /// <summary>
        /// A public delegate field rather than an event: subscribers should add with += because
        /// assigning with = replaces all other handlers.
        /// </summary>
        public EventHandler<BusyEventArgs> IsBusyChanged;

        private SchedulerService()
        {
            _scheduler = new Scheduler();
        }

        ~SchedulerService()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposing the inner scheduler happens only on an explicit Dispose. The finalizer path
        /// only sets the flag, and repeated calls return early.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _scheduler.Dispose();
                KontotickerLogging.Log("Scheduler disposed.");
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void AddCommand<T>(ITriggerCommand triggerCommand, int intervallInSeconds, int intervallInSecondsBetweenParameters, object[] parameter) where T : ITriggerCommand
        {
            // The container holds one instance per contract type, so T identifies the command for
            // Unregister and ChangeTimeout.
            Register<T>(triggerCommand);

            _scheduler.AddCommand(triggerCommand, intervallInSeconds, intervallInSecondsBetweenParameters, parameter);
        }

        public void RemoveCommand<T>(ITriggerCommand triggerCommand) where T : ITriggerCommand
        {
            Unregister<T>();

            _scheduler.RemoveCommand(triggerCommand);
        }

        private ITriggerCommand GetCommand<T>() where T : ITriggerCommand
        {
            return SimpleContainer.Resolve<T>();
        }

        public void SetAutoStopAfterTrigger(ITriggerCommand command, bool on)
        {
            _scheduler.SetAutoStopAfterTrigger(command, on);
        }

        public void FireCommand(ITriggerCommand command, object parameter)
        {
            // The command fires only if the scheduler reports it as active; otherwise the call is
            // silently ignored.
            if (_scheduler.GetCommand(command).Active)
            {
                KontotickerLogging.Log("Scheduler feuert parametrisiertes Kommando...");
                _scheduler.FireParameterCommand(command, parameter);
            }
        }

        public void FireCommand(ITriggerCommand command)
        {
            if (_scheduler.GetCommand(command).Active)
            {
                KontotickerLogging.Log("Scheduler feuert Kommando...");
                _scheduler.FireCommandImmediate(command);
            }
        }

        public ICommandData GetCommand(ITriggerCommand cmd)
        {
            return _scheduler.GetCommand(cmd);
        }

        public void Start()
        {
            _scheduler.Start();
            KontotickerLogging.Log("Scheduler gestartet...");
        }

        public void Start(ITriggerCommand command)
        {
            _scheduler.Start(command);
            KontotickerLogging.Log("Scheduler gestartet mit Command...");
        }

        public void Stop()
        {
            _scheduler.Stop();
            KontotickerLogging.Log("Scheduler gestoppt...");
        }

        public void ChangeTimeout<T>(int intervalInSeconds) where T : ITriggerCommand
        {
            var command = GetCommand<T>();
            // The command is looked up by its contract type and given the new interval with 0 as
            // the third argument.
            _scheduler.ChangeCommandTimeout(command, intervalInSeconds, 0);

            // The busy state is raised again without changing, so listeners can refresh after the
            // timeout change.
            RaiseIsBusyChanged(IsBusy);
            
        }

        public bool IsBusy 
        { 
            get
            {
                return _isBusy;
            }

            // Each set raises IsBusyChanged and logs, even when the value does not change.
            set
            {
                _isBusy = value; 
                RaiseIsBusyChanged(_isBusy);

                KontotickerLogging.Log(_isBusy ? "Scheduler arbeitet..." : "Scheduler fertig");
            }
        }

        public void RaiseIsBusyChanged(bool isBusy)
        {
            IsBusyChanged?.Invoke(this, new BusyEventArgs(isBusy));
        }

        #region eher SimpleContainer

        /// <summary>
        /// Static, so registrations are shared across every SchedulerService instance and remain
        /// after Dispose.
        /// </summary>
        private static SimpleContainer _simpleContainer;

        private static SimpleContainer SimpleContainer =>
            _simpleContainer ?? (_simpleContainer = new SimpleContainer());

        private void Register<TContract>(object instance)
        {
            SimpleContainer.Register<TContract>(instance);
        }

        private void Unregister<TContract>()
        {
            SimpleContainer.Unregister<TContract>();
        }

        public TContract Resolve<TContract>() where  TContract : ITriggerCommand
        {
            return SimpleContainer.Resolve<TContract>();
        }

        /// <summary>
        /// Clear empties the container. With setToNull the reference is dropped too, and the next
        /// access builds a new container.
        /// </summary>
        public static void ResetSimpleContainer(bool setToNull = false)
        {
            if (_simpleContainer != null)
            {
                _simpleContainer.Clear();

                if (setToNull)
                {
                    _simpleContainer = null;
                }
            }
        }
        #endregion eher SimpleContainer
    }

    public class BusyEventArgs : EventArgs
    {
        public bool IsBusy { get; set; }
        public DateTime ChangeTime { get; set; }

        public BusyEventArgs(bool isBusy)
        {
            IsBusy = isBusy;
            // ChangeTime is the local time when the arguments were created, not when the state
            // actually changed.
            ChangeTime = DateTime.Now;

        }
    }
}
