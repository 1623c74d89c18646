// Stand-ins for the services of the host program MeinGeld (Rendazo.MeinGeld.Services): folders, constants,
// registered instances, balloons and hints (each becomes a log line: there is no tray here), the old mail
// add-on (each mail becomes a file) and the licence service, which always refuses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.MeinGeld.Services.Base.Interfaces;
using Rendazo.UI.Controls;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;

namespace Rendazo.MeinGeld.Services
{
    /// <summary>MeinGeld's folders under the user's application data.</summary>
    public static class SpecialFolders
    {
        public static string Root { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public static string GetApplicationDataDirectory(bool create) => Directory.CreateDirectory(Path.Combine(Root, "Rendazo", "MeinGeld")).FullName;

        public static string GetLocalApplicationDataDirectory(bool create) => GetApplicationDataDirectory(create);

        public static string GetLogDirectory() => Directory.CreateDirectory(Path.Combine(GetApplicationDataDirectory(false), "Log")).FullName;
    }

    public static class MeinGeldKonstanten
    {
        public static bool KtSpecLog { get; set; }
    }

    /// <summary>The old mail add-on: writes each mail as a file into its folder.</summary>
    public static class MailAddOn
    {
        public static string Folder => Path.Combine(SpecialFolders.GetApplicationDataDirectory(false), "MailAddOn");

        public static void Send(string to, string subject, string body)
        {
            Directory.CreateDirectory(Folder);
            var name = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd-HHmmss-fff}_{1:N}.txt", DateTime.Now, Guid.NewGuid());
            File.WriteAllText(Path.Combine(Folder, name), "To: " + to + Environment.NewLine + "Subject: " + subject + Environment.NewLine + Environment.NewLine + body);
        }
    }
}

namespace Rendazo.MeinGeld.Services.Base.Interfaces
{
    public interface IBubbleMessageProvider
    {
        void SendMessage(string message, BalloonIcon icon, Action<object> onClick = null);
    }
}

namespace Rendazo.MeinGeld.Services.Base
{
    /// <summary>A balloon becomes a log line.</summary>
    public class BubbleMessageProvider : IBubbleMessageProvider
    {
        private readonly string _titel;

        public BubbleMessageProvider(string titel)
        {
            _titel = titel;
        }

        public void SendMessage(string message, BalloonIcon icon, Action<object> onClick = null)
        {
            DefaultLogging.Log(RendazoLoggingCategory.Info, string.Format(CultureInfo.InvariantCulture, "Sprechblase \"{0}\" ({1}): {2}", _titel, icon, message));
        }
    }
}

namespace Rendazo.MeinGeld.Services.Base.Helper
{
    public static class RegisteredInstances
    {
        private static readonly SimpleContainer Container = new SimpleContainer();

        public static void Register<T>(T instance) => Container.Register<T>(instance);

        public static T Resolve<T>() => Container.Resolve<T>();
    }
}

namespace Rendazo.MeinGeld.Services.Base.Consts
{
    public static class CommonConsts
    {
        public const string PrivatePassword = "Rendazo-MeinGeld-Kontoticker-Austausch";
    }
}

namespace Rendazo.MeinGeld.Services.Base.Enums
{
    public enum AbgleichVerfahren
    {
        Keins
    }
}

namespace Rendazo.MeinGeld.Services.Hinweise
{
    public enum HinweisDialogResult
    {
        Ok,
        Retry,
        Cancel
    }

    public static class HinweisKonstanten
    {
        public const int HKennwortAltFalsch = 1;
        public const int HKennwortNichtGeaendert = 2;
        public const int HKTAllgemeinerFehler = 3;
        public const int HKTSonstigerFehler = 4;
    }

    /// <summary>A hint becomes a log line; nobody answers it, so it is confirmed.</summary>
    public static class HinweisProvider
    {
        private static readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();

        public static void SetParameter(string name, string value) => Parameters[name] = value;

        public static HinweisDialogResult Show(int hinweisId, string text = null)
        {
            DefaultLogging.Log(RendazoLoggingCategory.Info, string.Format(CultureInfo.InvariantCulture, "Hinweis {0}: {1} {2}",
                hinweisId, text, string.Join(", ", Parameters)));
            return HinweisDialogResult.Ok;
        }
    }
}

namespace Rendazo.MeinGeld.Services.LicenseAccess
{
    public class ProduktConfig
    {
        public string ApplikationsName { get; } = "MeinGeld";
    }

    /// <summary>The licence server cannot be had: it always refuses.</summary>
    public static class LicenseService
    {
        public static ProduktConfig ProduktConfig { get; } = new ProduktConfig();

        public static bool IsLicensed(string programId) => false;
    }
}

namespace Rendazo.MeinGeld.Services.LetsTradeInterface
{
    public static class RequestLetstradeAccess
    {
        public static bool LoggingEnabled { get; set; }
    }

    public static class ModifyTerminHelper
    {
        public static IEnumerable<TransactionType> GeTransactionTypes() => (TransactionType[])Enum.GetValues(typeof(TransactionType));
    }
}
