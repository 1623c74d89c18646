/*
 * Builds and looks up file paths under the Kontoticker subfolders of the application data and log
 * directories. Both folder paths are computed once, created on first access and cached in static
 * fields. File names are combined with DataPath, and the lookups list communication files there by
 * extension and case-insensitive name prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendazo.MeinGeld.Services;

namespace Rendazo.Kontoticker.Classes
{
    public class KontoTickerFilesUtils
    {
        private static string _dataPath;
        private static string _logPath;

        public static string DataPath
        {
            get
            {
                // If creating the folder fails, the error is only logged and the path is still
                // cached and returned, whereas LogPath lets the exception from CreateDirectory
                // propagate.
                if (string.IsNullOrWhiteSpace(_dataPath))
                {
                    _dataPath = Path.Combine(SpecialFolders.GetApplicationDataDirectory(false), "Kontoticker");
                    try
                    {
                        Directory.CreateDirectory(_dataPath);
                    }
                    catch (Exception ex)
                    {
                        KontotickerLogging.Log(ex);
                    }
                }
                return _dataPath;
            }
        }

        public static string LogPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_logPath))
                {
                    _logPath = Path.Combine(SpecialFolders.GetLogDirectory(), "Kontoticker");
                    Directory.CreateDirectory(_logPath);
                }
                return _logPath;
            }
        }

        #region public methods

        /// <summary>
        /// Example: MakeFileName("Konto", "_1", "dat") gives DataPath\Konto_1.dat, and a blank ext
        /// adds no dot.
        /// </summary>
        public static string MakeFileName(string name, string postfix, string ext)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                ext = "." + ext;
            }
            return Path.Combine(DataPath, string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}",
                name, postfix, ext));
        }

        public string GetFirstCommunicationFileName(string extension, string prefix)
        {
            var retValue = string.Empty;
            try
            {
                // Returns the full path that sorts first, or null when no file matches;
                // string.Empty remains only when enumeration threw and the error was logged.
                retValue = GetFileNamesWithExtAndPrefix(extension, prefix).OrderBy(c => c).FirstOrDefault();
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
            }
            return retValue;
        }

        public static IList<string> GetFileNamesWithExtAndPrefix(string extension, string prefix)
        {
            // Only the top level of DataPath is searched. The prefix is then compared against the
            // bare file name, while the full path is collected.
            IEnumerable<string> fileNames = Directory.EnumerateFiles(DataPath, "*." + extension, SearchOption.TopDirectoryOnly);

            var retValue = new List<string>();
            foreach (var fileName in fileNames)
            {
                var name = Path.GetFileName(fileName);
                if (!string.IsNullOrEmpty(name) && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    retValue.Add(fileName);
                }
            }
            return retValue;
        }

        public static string MakeFileName(string name, string ext)
        {
            return MakeFileName(name, "", ext);
        }
        #endregion
    }
}
