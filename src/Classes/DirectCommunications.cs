using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;
using Rendazo.Utils.Interfaces;

namespace Rendazo.Kontoticker.Classes
{
    /// <summary>
    /// Exchanges data between the two programs through two files. Each side writes its own file and
    /// reads the partner's. While the writer runs, it keeps its file open and holds a one-byte lock
    /// beyond the data.
    /// </summary>
    public class DirectCommunications : IDisposable
    {
        const string KontoTickerCommFileName = "__KT";
        const string MeinGeldCommFileName = "__MG";
        const int MaxNumberOfReadRetries = 3;
        const int MaxNumberOfWriteRetries = 3;
        // hinter dem Dateiende gesperrt, solange der Partner läuft: so sehen es auch andere Prozesse, Leser stört es nicht
        const long PartnerLockPosition = int.MaxValue;

        Exception _lastException;
        Int32 _lastExceptionCount;
        FileStream _writeFileStream;
        bool _disposed;

        public bool ReadPartnerCommunicationsFile(bool isKontoticker, IStreamWriterReaderSerializable data)
        {
            // The names are swapped relative to WriteCommunicationsFile: the ticker reads the file
            // written by the other side, and vice versa.
            string filePath = KontoTickerFilesUtils.MakeFileName(isKontoticker ? MeinGeldCommFileName : KontoTickerCommFileName, "$$$");
            //versuchen übergebliebene temporäre Dateien zu löschen
            try { using (var file = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { file.Lock(PartnerLockPosition, 1); } File.Delete(filePath); } catch { }

            // There are at most three attempts, back to back. Only an IOException leads to another
            // attempt, because continue jumps to the loop condition. Every other path ends after
            // the first attempt.
            int retries = MaxNumberOfReadRetries;
            bool processed = false;
            do
            {
                retries--;
                try
                {
                    // A missing file is the normal "nothing there" case, so it returns false
                    // without logging.
                    if (!File.Exists(filePath))
                    {
                        processed = false;
                        break;
                    }
                    // The null check sits inside the try, so the ArgumentNullException is logged
                    // by the general catch and the method returns false.
                    if (data == null)
                    {
                        throw new ArgumentNullException("data");
                    }
                    // ReadWrite sharing is required because the writer keeps the file open with
                    // write access.
                    using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        BStreamReader reader = new BStreamReader(file);
                        data.Deserialize(reader, 0);
                    }
                    processed = true;
                }
                catch (FileNotFoundException)
                {
                    // wenn die Datei noch nicht existiert
                    processed = false;
                }
                catch (IOException)//wenn die Datei noch nicht zugegriffen werden kann
                {
                    //z.B. wenn die Datei gerade neu geschrieben wird
                    continue;
                }
                catch (XmlException ex)
                {
                    LogException(ex);
                    processed = false;
                }
                catch (Exception ex)
                {
                    //Für das Lesen der anderen Xml-Files in KontoTickerData gibt es checks, hier nicht, daher Exception loggen.
                    LogException(ex);
                    processed = false;
                }
                break;
            }
            while (retries > 0);

            return processed;
        }

        internal void LogException(Exception ex)
        {
            // Identical messages are only counted. When a different exception or null arrives, the
            // previous one is logged again with its count, but only if it occurred more than once.
            if (_lastException != null && ex != null && _lastException.Message == ex.Message)
            {
                _lastExceptionCount++;
                return;
            }
            if (_lastException != null && _lastExceptionCount > 1)
            {
                KontotickerLogging.Log(_lastException);
                KontotickerLogging.Log(RendazoLoggingCategory.None, string.Format(CultureInfo.CurrentCulture, "vorstehende Exception trat {0} mal auf", _lastExceptionCount));
            }
            _lastException = ex;
            if (ex != null)
            {
                _lastExceptionCount = 1;
                KontotickerLogging.Log(ex);
            }
        }

        public void WriteCommunicationsFile(bool isKontoticker, IStreamWriterReaderSerializable data)
        {
            //Das es zu Problemen mit dem offenen temporärem streams im Absturzfall gab (data.FileCouldNotBeWrittenException tritt ein und reparieren hilft nicht weiter)
            //versuchen wir es wir im Schutzblech hier auf die einfache Weise.
            // wenn das nicht funktioniert (in Einzelfällen dann Reinstallation oder Umziehen nach ProgramData)
            string filePath = KontoTickerFilesUtils.MakeFileName(isKontoticker ? KontoTickerCommFileName : MeinGeldCommFileName, "$$$");
            // The stream held from the last write must be closed first. Otherwise its open handle
            // makes the FileShare.None open below fail.
            _writeFileStream?.Close();

            if (data != null)
            {
                InternalWriteFile(data, filePath);
            }
            else
            {
                // Without data the file is removed, so the partner's next read finds nothing and
                // returns false.
                File.Delete(filePath);
            }
        }

        void InternalWriteFile(IStreamWriterReaderSerializable data, string filePath)
        {
            int retries = MaxNumberOfWriteRetries;
            do
            {
                retries--;
                try
                {
                    using (var file = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        using (BStreamWriter writer = new BStreamWriter(file))
                        {
                            data.Serialize(writer);
                        }
                    }

                    // The file is reopened after writing and kept open with FileShare.Read, so the
                    // partner can read the data. The lock sits at int.MaxValue, beyond the data,
                    // so it does not block those reads.
                    _writeFileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    _writeFileStream.Lock(PartnerLockPosition, 1);
                    break;
                }
                catch (IOException)//wenn die Datei noch nicht zugegriffen werden kann
                {
                    //z.B. wenn die Datei vom Partner gelesen wird
                    continue;
                }
                catch (Exception ex)//das sollte nicht passieren
                {
                    // If all three attempts fail with IOException, nothing is written and nothing
                    // is logged.
                    KontotickerLogging.Log(ex);
                    break;
                }
            }
            while (retries > 0);
        }

        #region dispose

        ~DirectCommunications()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposing the held stream also releases the partner lock. The finalizer path leaves the
        /// stream alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    // free managed resources

                    _writeFileStream?.Dispose();
                    _writeFileStream = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
