// Stand-in for Rendazo.Utils' scheduler: each command runs every interval once for each of its
// parameters, one after another with a pause between them, never over each other; with auto-stop it stops itself before each run.
using System;
using System.Collections.Generic;
using System.Threading;
using Rendazo.Utils.Interfaces;

namespace Rendazo.Utils.Interfaces
{
    public interface ITriggerCommand
    {
        void Execute(object sender, TriggerCommandEventArgs args);
    }

    public interface ICommandData
    {
        bool Active { get; }
    }

    public class TriggerCommandEventArgs : EventArgs
    {
        public TriggerCommandEventArgs(object parameter, bool isLastParameter, bool isSingleParameter)
        {
            Parameter = parameter;
            IsLastParameter = isLastParameter;
            IsSingleParameter = isSingleParameter;
        }

        public object Parameter { get; }
        public bool IsLastParameter { get; }
        public bool IsSingleParameter { get; }
    }
}

namespace Rendazo.Utils.Classes
{
    public class Scheduler : IDisposable
    {
        private readonly Dictionary<ITriggerCommand, CommandData> _commands = new Dictionary<ITriggerCommand, CommandData>();

        private class CommandData : ICommandData
        {
            public ITriggerCommand Command;
            public int Interval;
            public int IntervalBetweenParameters;
            public object[] Parameters;
            public int Next;
            public bool AutoStop;
            public Timer Timer;

            public bool Active { get; set; }
        }

        public void AddCommand(ITriggerCommand command, int intervalInSeconds, int intervalInSecondsBetweenParameters, object[] parameter)
        {
            var data = new CommandData { Command = command, Parameters = parameter ?? new object[0] };
            data.Timer = new Timer(_ => Trigger(data));
            lock (_commands)
            {
                RemoveCommand(command);
                _commands[command] = data;
                ChangeCommandTimeout(command, intervalInSeconds, intervalInSecondsBetweenParameters);
            }
        }

        public void RemoveCommand(ITriggerCommand command)
        {
            lock (_commands)
            {
                if (_commands.TryGetValue(command, out var data))
                {
                    data.Active = false;
                    data.Timer.Dispose();
                    _commands.Remove(command);
                }
            }
        }

        public ICommandData GetCommand(ITriggerCommand command)
        {
            lock (_commands)
            {
                return _commands.TryGetValue(command, out var data) ? data : null;
            }
        }

        public void SetAutoStopAfterTrigger(ITriggerCommand command, bool on) => ((CommandData)GetCommand(command)).AutoStop = on;

        public void ChangeCommandTimeout(ITriggerCommand command, int intervalInSeconds, int intervalInSecondsBetweenParameters)
        {
            var data = (CommandData)GetCommand(command);
            data.Interval = intervalInSeconds;
            data.IntervalBetweenParameters = intervalInSecondsBetweenParameters;
        }

        public void Start()
        {
            lock (_commands)
            {
                foreach (var command in _commands.Keys)
                {
                    Start(command);
                }
            }
        }

        public void Start(ITriggerCommand command)
        {
            lock (_commands)
            {
                var data = (CommandData)GetCommand(command);
                if (data == null)
                {
                    return;
                }
                data.Active = true;
                data.Timer.Change((data.Next == 0 ? data.Interval : data.IntervalBetweenParameters) * 1000L, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_commands)
            {
                foreach (var data in _commands.Values)
                {
                    data.Active = false;
                    data.Timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        /// <summary>Runs the command's next parameter now.</summary>
        public void FireCommandImmediate(ITriggerCommand command) => ((CommandData)GetCommand(command)).Timer.Change(0, Timeout.Infinite);

        public void FireParameterCommand(ITriggerCommand command, object parameter)
        {
            ThreadPool.QueueUserWorkItem(_ => command.Execute(this, new TriggerCommandEventArgs(parameter, true, true)));
        }

        private void Trigger(CommandData data)
        {
            object parameter;
            int index;
            lock (_commands)
            {
                if (!data.Active || data.Parameters.Length == 0)
                {
                    return;
                }
                index = data.Next;
                parameter = data.Parameters[index];
                data.Next = (index + 1) % data.Parameters.Length;
                if (data.AutoStop)
                {
                    data.Active = false;
                }
                else
                {
                    Start(data.Command);
                }
            }
            lock (data) // a command's next trigger waits until its last Execute has returned
            {
                data.Command.Execute(this, new TriggerCommandEventArgs(parameter, index == data.Parameters.Length - 1, data.Parameters.Length == 1));
            }
        }

        public void Dispose()
        {
            lock (_commands)
            {
                foreach (var data in _commands.Values)
                {
                    data.Timer.Dispose();
                }
                _commands.Clear();
            }
        }
    }
}
