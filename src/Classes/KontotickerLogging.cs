using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Rendazo.Kontoticker.Classes.Data;
using Rendazo.MeinGeld.Services;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;

namespace Rendazo.Kontoticker.Classes
{
    /// <summary>
    /// Klasse für den KontoTicker-Entwicklerlog
    /// Es wird das Logging von Rendazo.Utils.Classes.DefaultLogging verwendet
    /// Das Logging ist standardmäßig ausgeschaltet, kann aber in MG mit der AppConfig-Datei eingeschaltet werden
    /// </summary>
    public static class KontotickerLogging
    {
        /// <summary>
        /// Statischer Konstruktor, setzt den Switch für das Logging
        /// </summary>
        static KontotickerLogging()
        {
            // This runs once on first use of the class, so the config file is read once unless
            // SetLogging is called again.
            SetLogging(IsLoggingAvailable());
            Log("Logging initialized...");
        }

        /// <summary>
        /// Prüft ob Logging eingeschaltet ist
        /// </summary>
        private static bool LoggingActive { get; set; }

        /// <summary>
        /// Schreibt Nachricht in den Logger
        /// </summary>
        /// <param name="message">Nachricht</param>
        public static void Log(string message)
        {
            Log(RendazoLoggingCategory.Default, message);
        }
        /// <summary>
        /// Schreibt Exception in den Logger
        /// </summary>
        /// <param name="ex">Exception</param>
        public static void Log(Exception ex)
        {
            // Exceptions bypass the LoggingActive switch.
            DefaultLogging.Log(ex);
        }

        /// <summary>
        /// Setzt den Switch für das Logging
        /// </summary>
        /// <param name="on">true = Logging eingeschaltet</param>
        public static void SetLogging(bool on)
        {
            LoggingActive = on;
            // Switched off, the level is LogError rather than nothing, so errors still reach
            // DefaultLogging.
            DefaultLogging.LogLevel = on ? RendazoLogLevel.LogAlways : RendazoLogLevel.LogError;
        }

        /// <summary>
        /// Schreibt die Meldung je nach Setting in die Logdatei.
        /// </summary>
        /// <param name="category">Kategorie mit der die Meldung gelogged werden soll</param>
        /// <param name="message">Nachricht</param>
        public static void Log(RendazoLoggingCategory category, string message)
        {
            // KTWindowMessage entries are always written, even with logging switched off.
            if (LoggingActive || (category == RendazoLoggingCategory.KTWindowMessage))
            {
                DefaultLogging.Log(category, message);
            }
        }

        /// <summary>
        /// Prüft ob Logging in der MG-EXE eingestellt ist
        /// </summary>
        public static bool IsLoggingAvailable()
        {
            var cp = new ConfigParser();
            // This also sets LoggingActive but not DefaultLogging.LogLevel. Only SetLogging keeps
            // both in step.
            LoggingActive = cp.IsLoggingOn();
            return LoggingActive;
        }
        /// <summary>
        /// Gibt das Setting für die Empfängerregelsteuerung zurück
        /// </summary>
        /// <returns>true = Anzeige, false = Ausblendung</returns>
        public static bool GetEmpfaengerregelAktivieren()
        {
            var cp = new ConfigParser();
            return cp.GetEmpfaengerregelAktivierenSetting();
        }


        private class ConfigParser
        {
            public bool IsLoggingOn()
            {
                // KtSpecLog switches logging on regardless of AppConfig.xml.
                if (MeinGeldKonstanten.KtSpecLog)
                {
                    return true;
                }
                return GetBoolSetting("Default", "LoggingLog", false);
            }

            public bool GetEmpfaengerregelAktivierenSetting()
            {
                return GetBoolSetting("Default", "EmpfaengerregelAktivieren", true);
            }

            private bool GetBoolSetting(string module, string key, bool defaultValue)
            {
                try
                {
                    var datapath = SpecialFolders.GetLocalApplicationDataDirectory(false);
                    var configfile = Path.Combine(datapath, "AppConfig.xml");
                    // A missing file returns the default without logging anything.
                    if (File.Exists(configfile) == false)
                    {
                        return defaultValue;
                    }

                    var x = XDocument.Load(configfile);
                    // A missing Module or Key attribute counts as empty. For example, <ConfigItem
                    // Module="Default" Key="LoggingLog">True</ConfigItem> yields true, because
                    // bool.TryParse ignores case.
                    var loggingConfig = x.Descendants("ConfigItem").FirstOrDefault(c => ((string)c.Attribute("Module") ?? "") == module && ((string)c.Attribute("Key") ?? "") == key);
                    // Text that is not true or false falls back to the default.
                    if (loggingConfig != null && bool.TryParse(loggingConfig.Value, out var res))
                    {
                        return res;
                    }
                    return defaultValue;
                }
                catch (Exception ex)
                {
                    // Any load or parse error is logged and answered with the default, so callers
                    // never see the exception.
                    Log(ex);
                    return defaultValue;
                }
            }
        }
    }
}
