/*
 * Command-line parser for the Kontoticker that registers its stop, terminate and start-source
 * options on construction and parses them at once. It turns the result into either a close or an
 * open command for the main window.
 */
using System.Windows;
using Rendazo.Utils.Classes;

namespace Rendazo.Kontoticker.Classes
{
    public class KontoTickerCommandLineParser : CommandLineParser
    {
        #region Constructors

        public KontoTickerCommandLineParser()
        {
            RegisterParameterAndOptions();
        }

        public KontoTickerCommandLineParser(string[] args)
            : base(args)
        {
            RegisterParameterAndOptions();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Each option is registered under a short and a long name before Parse runs, and the flag
        /// properties below test both forms.
        /// </summary>
        protected void RegisterParameterAndOptions()
        {
            AddKnownOption(StopOptionShort, StopOptionLong);
            AddKnownOption(StartFromMeinGeldOptionShort, StartFromMeinGeldOptionLong);
            AddKnownOption(StartFromRegistryOptionShort, StartFromRegistryOptionLong);
            AddKnownOption(StopForDeinstallShort, StopForDeinstallLong);
            Parse();
        }
        #endregion

        #region parameter handling

        /// <summary>
        /// The long names match the double-dash arguments in KontotickerConstants, such as --FromMg
        /// and --Stop.
        /// </summary>
        const string StopOptionLong = "Stop";
        const string StopOptionShort = "s";
        const string StartFromMeinGeldOptionLong = "FromMg";
        const string StartFromMeinGeldOptionShort = "m";
        const string StartFromRegistryOptionLong = "FromReg";
        const string StartFromRegistryOptionShort = "r";
        const string StopForDeinstallLong = "Terminate";
        const string StopForDeinstallShort = "t";

        public bool StartedFromMeinGeld
        {
            get { return IsOptionSet(StartFromMeinGeldOptionShort) || IsOptionSet(StartFromMeinGeldOptionLong); }
        }

        public bool StartedFromRegistry
        {
            get { return IsOptionSet(StartFromRegistryOptionShort) || IsOptionSet(StartFromRegistryOptionLong); }
        }

        /// <summary>
        /// Stop and Terminate both count as a stop request, and no property here tells them apart.
        /// </summary>
        public bool StopKontoTicker
        {
            get { return IsOptionSet(StopOptionShort) || IsOptionSet(StopOptionLong) || IsOptionSet(StopForDeinstallShort) || IsOptionSet(StopForDeinstallLong); }
        }

        /// <summary>
        /// A stop request wins over any start option: the close command gets the window and the
        /// method returns without opening.
        /// </summary>
        public void HandleCommandLineCommands(Window window)
        {
            if (StopKontoTicker)
            {
                Commands.CommandLineCommands.CloseCommand.Execute(window);
                return;
            }
            //Wenn KontoTICKER hier zum ersten mal gestartet wird, holt er sich Daten aus MeinGeld über das user interface,
            //ansonstem holt er diese über die InterProzess-Kommunikation.
            Commands.CommandLineCommands.OpenCommand.Execute(KontotickerConstants.CallOpenFromCommandLineParser);
        }

        #endregion
    }
}
