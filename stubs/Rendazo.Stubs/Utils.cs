// Stand-in for Rendazo.Utils: command line, processes, logging, buffers, backups, mutex, container,
// threads and window messages, written from what the Kontoticker calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Rendazo.MeinGeld.Services;
using Rendazo.Utils.Classes.StreamWriterReader;
using Rendazo.Utils.Interfaces;

namespace Rendazo.Utils.Interfaces
{
    public enum RendazoLoggingCategory
    {
        None,
        Default,
        Trace,
        Info,
        Error,
        KTWindowMessage
    }

    public enum RendazoLogLevel
    {
        Debug,
        Info,
        LogAlways,
        LogError
    }

    public interface IProcessInfo
    {
        string Name { get; }
        int Id { get; }
        string FilePath { get; }
        string ProgrammVersion { get; }

        void Init();
    }

    public interface ISwitchThread
    {
        void Execute(Action action);

        void ExecuteSync(Action action);
    }
}

namespace Rendazo.Utils.Classes
{
    /// <summary>Options as -x, --Long or /x; only known options count.</summary>
    public class CommandLineParser
    {
        private readonly string[] _args;
        private readonly HashSet<string> _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CommandLineParser()
            : this(Environment.GetCommandLineArgs().Skip(1).ToArray())
        {
        }

        public CommandLineParser(string[] args)
        {
            _args = args ?? new string[0];
        }

        protected void AddKnownOption(string shortName, string longName)
        {
            _known.Add(shortName);
            _known.Add(longName);
        }

        protected void Parse()
        {
            _set.Clear();
            foreach (var name in _args.Select(a => a.TrimStart('-', '/')).Where(_known.Contains))
            {
                _set.Add(name);
            }
        }

        public bool IsOptionSet(string name) => _set.Contains(name);
    }

    public static class Utils
    {
        public static bool CheckIfProcessIsRunningById(int id)
        {
            try
            {
                return !Process.GetProcessById(id).HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void KillProcessByNameAndId(string name, int id)
        {
            try
            {
                var process = Process.GetProcessById(id);
                if (string.Equals(ProgramName(process), name, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                DefaultLogging.Log(ex);
            }
        }

        /// <summary>A program that Mono hosts shows as mono-sgen to other processes: its command line names it.</summary>
        private static string ProgramName(Process process)
        {
            var commandLine = $"/proc/{process.Id}/cmdline";
            if (!process.ProcessName.StartsWith("mono", StringComparison.OrdinalIgnoreCase) || !File.Exists(commandLine))
            {
                return process.ProcessName;
            }
            return Path.GetFileNameWithoutExtension(File.ReadAllText(commandLine).Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-")));
        }

        public static int CompareProgramVersions(string version, string otherVersion)
        {
            return new Version(version).CompareTo(new Version(otherVersion));
        }

        public static string GetExecutingDirectory() => AppDomain.CurrentDomain.BaseDirectory;
    }

    public class ProcessInfo : IProcessInfo
    {
        public string Name { get; private set; }
        public int Id { get; private set; }
        public string FilePath { get; private set; }
        public string ProgrammVersion { get; private set; }

        public void Init()
        {
            var process = Process.GetCurrentProcess();
            var program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            Name = process.ProcessName;
            Id = process.Id;
            FilePath = program.Location;
            ProgrammVersion = program.GetName().Version.ToString();
        }

        public void Serialize(BStreamWriter writer)
        {
            writer.Write(Name, "Name");
            writer.Write(Id, "Id");
            writer.Write(FilePath, "FilePath");
            writer.Write(ProgrammVersion, "ProgrammVersion");
        }

        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            Name = reader.ReadString("Name");
            Id = reader.ReadInt32("Id");
            FilePath = reader.ReadString("FilePath");
            ProgrammVersion = reader.ReadString("ProgrammVersion");
        }
    }

    /// <summary>Writes log lines to Rendazo.log in the log directory.</summary>
    public static class DefaultLogging
    {
        private static readonly object Lock = new object();

        public static RendazoLogLevel LogLevel { get; set; }

        public static string LogFile => Path.Combine(SpecialFolders.GetLogDirectory(), "Rendazo.log");

        public static void Log(Exception ex) => Log(RendazoLoggingCategory.Error, ex?.ToString());

        public static void Log(RendazoLoggingCategory category, string message)
        {
            lock (Lock)
            {
                File.AppendAllText(LogFile, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}",
                    DateTime.Now, category, message, Environment.NewLine));
            }
        }
    }

    /// <summary>Collects notifications and hands them on together NotificationDelay ms after the first.</summary>
    public class NotificationBuffer<T> : IDisposable
    {
        private readonly Action<object, IEnumerable<T>> _handler;
        private readonly List<T> _notifications = new List<T>();
        private readonly Timer _timer;

        public NotificationBuffer(Action<object, IEnumerable<T>> handler)
        {
            _handler = handler;
            _timer = new Timer(_ => FireNotification());
        }

        public int NotificationDelay { get; set; }

        public void AddNotification(T notification)
        {
            lock (_notifications)
            {
                _notifications.Add(notification);
                if (_notifications.Count == 1)
                {
                    _timer.Change(NotificationDelay, Timeout.Infinite);
                }
            }
        }

        public void FireNotification()
        {
            List<T> notifications;
            lock (_notifications)
            {
                notifications = new List<T>(_notifications);
                _notifications.Clear();
            }
            if (notifications.Any())
            {
                _handler(this, notifications);
            }
        }

        public void ClearNotifications()
        {
            lock (_notifications)
            {
                _notifications.Clear();
            }
        }

        public void Dispose() => _timer.Dispose();
    }

    public enum BackupStrategy
    {
        Numbering
    }

    public class BackupFile
    {
        public string Name { get; set; }
    }

    /// <summary>Numbered copies of a file in the backup folder, number 1 the newest.</summary>
    public class RollingFileBackup
    {
        private readonly string _directory;

        public RollingFileBackup(string directory)
        {
            _directory = directory;
        }

        public int MaxNumberOfBackups { get; set; }
        public BackupStrategy BackupStrategy { get; set; }
        public string BackupNamePattern { get; set; }
        public int NrDigits { get; set; }

        private string GetFilename(string filename, int index)
        {
            var name = BackupNamePattern.Replace("*F*", Path.GetFileNameWithoutExtension(filename))
                .Replace("*I*", index.ToString(new string('0', NrDigits), CultureInfo.InvariantCulture))
                .Replace("*E*", Path.GetExtension(filename).TrimStart('.'));
            return Path.Combine(_directory, name);
        }

        public string GetNextFilename(string filename) => GetFilename(filename, 1);

        public void Backup(string filename)
        {
            Directory.CreateDirectory(_directory);
            File.Delete(GetFilename(filename, MaxNumberOfBackups));
            for (var i = MaxNumberOfBackups - 1; i > 0; i--)
            {
                if (File.Exists(GetFilename(filename, i)))
                {
                    File.Move(GetFilename(filename, i), GetFilename(filename, i + 1));
                }
            }
            File.Copy(filename, GetFilename(filename, 1));
        }

        public IList<BackupFile> GetSortedListOfBackupFiles(string filename)
        {
            return Enumerable.Range(1, MaxNumberOfBackups).Select(i => GetFilename(filename, i)).Where(File.Exists)
                .Select(f => new BackupFile { Name = f }).ToList();
        }
    }

    public class RendazoMutex : IDisposable
    {
        private readonly Mutex _mutex;

        public RendazoMutex(bool initiallyOwned, string name)
        {
            _mutex = new Mutex(initiallyOwned, name);
        }

        public bool WaitOne(int milliseconds)
        {
            try
            {
                return _mutex.WaitOne(milliseconds);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        public void ReleaseMutex() => _mutex.ReleaseMutex();

        public void Dispose() => _mutex.Dispose();
    }

    public class SimpleContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void Register<TContract>(object instance)
        {
            lock (_instances)
            {
                _instances[typeof(TContract)] = instance;
            }
        }

        public void Unregister<TContract>()
        {
            lock (_instances)
            {
                _instances.Remove(typeof(TContract));
            }
        }

        public TContract Resolve<TContract>()
        {
            lock (_instances)
            {
                return _instances.TryGetValue(typeof(TContract), out var instance) ? (TContract)instance : default(TContract);
            }
        }

        public void Clear()
        {
            lock (_instances)
            {
                _instances.Clear();
            }
        }
    }

    /// <summary>Runs actions on the thread of a dispatcher.</summary>
    public class DispatcherSwitchThread : ISwitchThread
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSwitchThread(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void Execute(Action action) => _dispatcher.BeginInvoke(DispatcherPriority.Normal, action);

        /// <summary>Waits for the action; an exception in it comes back to the caller.</summary>
        public void ExecuteSync(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Exception error = null;
            var done = new ManualResetEventSlim();
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                done.Set();
            }));
            done.Wait();
            if (error != null)
            {
                throw error;
            }
        }
    }

    /// <summary>A window message as the window hook of the start hands it on.</summary>
    public class WindowMessageParams
    {
        public WindowMessageParams(uint message, string messageName, IntPtr wParam, IntPtr lParam)
        {
            Message = message;
            MessageName = messageName;
            WParam = wParam;
            LParam = lParam;
        }

        public uint Message { get; }
        public string MessageName { get; }
        public IntPtr WParam { get; }
        public IntPtr LParam { get; }
        public IntPtr Result { get; set; }

        public override bool Equals(object obj) => obj is WindowMessageParams other && other.MessageName == MessageName && other.WParam == WParam && other.LParam == LParam;

        public override int GetHashCode() => WParam.GetHashCode() ^ LParam.GetHashCode();
    }

    /// <summary>There are no window messages on this system: SendMessage delivers nothing and says so.</summary>
    public static class WindowMessages
    {
        public static UIntPtr SendMessage(long windowHandle, string messageName, UIntPtr wParam, IntPtr lParam,
            out int toHandle, out int resultCode, out string resultText, uint timeout)
        {
            toHandle = 0;
            resultCode = -1;
            resultText = "Fensternachrichten gibt es auf diesem System nicht: nichts zugestellt";
            return UIntPtr.Zero;
        }
    }
}

namespace Rendazo.Utils.Classes.BaseClasses
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(object sender, string propertyName)
        {
            PropertyChanged?.Invoke(sender ?? this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
