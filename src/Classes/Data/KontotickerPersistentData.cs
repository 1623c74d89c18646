/*
 * Persists an object graph that implements the tagged-stream interface to a file, either as plain
 * XML or in an encrypted form. The encrypted form is built by serializing to binary, zipping with
 * a password, and passing the zip bytes through SimpleEncryption; loading reverses those steps.
 * Most operations on the data file wait up to 30 seconds for a named mutex so several processes
 * can share it, and they release it in finally. Errors are logged and kept in LastException rather
 * than thrown. Files named with the mgPipe_ prefix and a timestamp serve as exchange files that
 * LoadDataFromFirstAndDelete consumes.
 */
using System;
using System.Globalization;
using System.IO;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base.Consts;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.Encryption;
using Rendazo.Utils.Classes.StreamWriterReader;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class KontotickerPersistentData : IDisposable
    {
        /// <summary>
        /// Prefix of exchange file names; GetFileNameForCommunication builds names with it, and the
        /// static helpers search for files carrying it.
        /// </summary>
        private const string PREFIX = "mgPipe_";
        private readonly RollingFileBackup _rollingBackup;
        /// <summary>
        /// MinValue makes the first save after construction due for a backup, since the elapsed
        /// time then exceeds any interval.
        /// </summary>
        private DateTime _lastBackup = DateTime.MinValue;
        /// <summary>
        /// Separate timer for XML saves, so XML and encrypted saves back up on independent
        /// schedules.
        /// </summary>
        private DateTime _lastXmLBackup = DateTime.MinValue;
        private string _dataFileName;

        public const string ExtXml = "xml";
        /// <summary>
        /// Extension of the encrypted data file; loading only ever looks for this extension.
        /// </summary>
        public const string ExtEncrypted = "z";
        public const string ExtDefectEncrypted = "z_defect";

        private const string BackupDirName = "Backup";

        /// <summary>
        /// Milliseconds each operation waits for the mutex before giving up with false, Locked or a
        /// silent return.
        /// </summary>
        private const int MaxWaitForMutex = 30000; 
        private RendazoMutex _mutex;

        private bool _disposed;

        /// <summary>
        /// Chains to the mutex constructor, which sets a generated exchange name, then replaces it
        /// with the given data file name. Without both a positive count and a positive interval, no
        /// rolling backup is kept and saves skip backing up.
        /// </summary>
        public KontotickerPersistentData(string dataFileName, string mutexName, int backupCount,
            int minutesBetweenBackups)
            : this(mutexName)
        {
            _dataFileName = dataFileName;
            if (backupCount > 0 && minutesBetweenBackups > 0)
            {
                _rollingBackup = CreateRollingBackup(backupCount);
            }

            MinutesBetweenBackups = minutesBetweenBackups;
        }

        /// <summary>
        /// Backups go to a Backup location built by KontoTickerFilesUtils and are numbered with two
        /// digits; the name pattern is passed to RollingFileBackup as is.
        /// </summary>
        private RollingFileBackup CreateRollingBackup(int backupCount)
        {
            return new RollingFileBackup(KontoTickerFilesUtils.MakeFileName(BackupDirName, ""))
            {
                MaxNumberOfBackups = backupCount,
                BackupStrategy = BackupStrategy.Numbering,
                BackupNamePattern = "*F*~*I*.*E*",
                NrDigits = 2,
            };
        }

        /// <summary>
        /// The file name defaults to a new timestamped exchange name; the mutex is created unowned
        /// and is shared by name across processes.
        /// </summary>
        public KontotickerPersistentData(string mutexName)
        {
            _dataFileName = GetFileNameForCommunication();
            _mutex = new RendazoMutex(false, mutexName);
        }

        /// <summary>
        /// Builds the prefix followed by year, month, day, a hyphen, hour, minute, second and six
        /// digits of fractional seconds. Every part is zero-padded to a fixed width, so names
        /// compare in time order as plain strings.
        /// </summary>
        public string GetFileNameForCommunication()
        {
            var now = DateTime.Now;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}{2:00}{3:00}-{4:00}{5:00}{6:00}{7:ffffff}",
                PREFIX, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now);
        }

        public string GetFileName()
        {
            return _dataFileName;
        }

        public int MinutesBetweenBackups { get; set; }
        public Exception LastException { get; private set; }

        /// <summary>
        /// Tries each backup of the encrypted data file in the order the rolling backup lists them
        /// and stops at the first that decrypts, unzips and deserializes. When no rolling backup is
        /// configured, a temporary one with a count of 1 is created just to list the files. Returns
        /// false with an empty name if none opens or listing fails.
        /// </summary>
        public bool TryLoadFromBackup(out string backupFilename, string password, IStreamWriterReaderSerializable data)
        {
            backupFilename = string.Empty;

            try
            {
                var filename = KontoTickerFilesUtils.MakeFileName(_dataFileName, ExtEncrypted);
                var backup = _rollingBackup ?? CreateRollingBackup(1);
                var listOfBackupFiles = backup.GetSortedListOfBackupFiles(filename);
                foreach (var file in listOfBackupFiles)
                {
                    if (TryOpenBackup(file.Name, password, data))
                    {
                        backupFilename = file.Name;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
            }

            return false;
        }

        /// <summary>
        /// Holds the mutex only for this one file; any failure, including a wrong password or
        /// corrupt content, yields false so the caller moves on to the next backup.
        /// </summary>
        private bool TryOpenBackup(string filename, string password, IStreamWriterReaderSerializable data)
        {
            if (!_mutex.WaitOne(MaxWaitForMutex))
            {
                return false;
            }

            try
            {
                return (InternalLoadFile(data, password, filename, true) == FileOpenResult.Ok);
            }
            catch
            {
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

            return false;
        }

        /// <summary>
        /// With makeCopy the file is moved to a name carrying a timestamp suffix and the _defect
        /// extension, so its content is kept aside; otherwise it is simply deleted. Does nothing
        /// when the file is missing or the mutex is not obtained in time, and errors go to
        /// LastException.
        /// </summary>
        public void DeleteDataFile(bool makeCopy, out string copyFileName)
        {
            copyFileName = null;
            LastException = null;

            if (!_mutex.WaitOne(MaxWaitForMutex))
            {
                return;
            }

            try
            {
                var filename = KontoTickerFilesUtils.MakeFileName(_dataFileName, ExtEncrypted);
                if (File.Exists(filename))
                {
                    if (makeCopy)
                    {
                        copyFileName = KontoTickerFilesUtils.MakeFileName(_dataFileName,
                            String.Format(CultureInfo.InvariantCulture, "_{0:yyyyMMdd-HHmmss_ff}", DateTime.Now), ExtDefectEncrypted);
                        // File.Move throws if the target exists, so a same-named copy from within
                        // the same hundredth of a second is removed first.
                        if (File.Exists(copyFileName))
                        {
                            File.Delete(copyFileName);
                        }

                        File.Move(filename, copyFileName);
                    }

                    // After a move this finds no file; File.Delete does not throw for a missing
                    // file.
                    File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                KontotickerLogging.Log(ex);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Copies the given backup over to the encrypted data file name. File.Copy is called
        /// without overwrite, so an existing data file makes it throw and the error ends up in
        /// LastException.
        /// </summary>
        public void CopyDataFile(string backupFilename)
        {
            LastException = null;

            if (!_mutex.WaitOne(MaxWaitForMutex))
            {
                return;
            }

            try
            {
                if (File.Exists(backupFilename))
                {
                    var targetFileName = KontoTickerFilesUtils.MakeFileName(_dataFileName, ExtEncrypted);
                    File.Copy(backupFilename, targetFileName);
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                KontotickerLogging.Log(ex);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns false when the mutex times out or the encrypted save fails. LastException stays
        /// null on a timeout, which tells the two cases apart.
        /// </summary>
        public bool SaveData(IStreamWriterReaderSerializable data, string password)
        {
            LastException = null;

            if (!_mutex.WaitOne(MaxWaitForMutex))
            {
                return false;
            }

            try
            {
                return SaveEncrypted(data, password);
            }
            catch (Exception ex)
            {
                LastException = ex;
                KontotickerLogging.Log(ex);
                return false;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same pattern as SaveData, but writes the unencrypted XML form under the same base name
        /// with the xml extension.
        /// </summary>
        public bool SaveDataAsXml(IStreamWriterReaderSerializable data)
        {
            LastException = null;

            if (!_mutex.WaitOne(MaxWaitForMutex))
            {
                return false;
            }

            try
            {
                return SaveXml(data);
            }
            catch (Exception ex)
            {
                LastException = ex;
                KontotickerLogging.Log(ex);
                return false;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reports whether any encrypted exchange file with the prefix is found, using the same
        /// lookup as LoadDataFromFirstAndDelete.
        /// </summary>
        public static bool CheckIfMoreFilesExists()
        {
            var kontoTickerFilesUtils = new KontoTickerFilesUtils();
            var firstCommunicationFileName = kontoTickerFilesUtils.GetFirstCommunicationFileName(ExtEncrypted, PREFIX);
            return (!string.IsNullOrEmpty(firstCommunicationFileName));
        }

        public bool LoadDataFromFirstAndDelete(IStreamWriterReaderSerializable data)
        {
            return LoadDataFromFirstAndDelete(data, string.Empty);
        }

        /// <summary>
        /// Points this instance at the first exchange file found, loads it, then deletes it whether
        /// or not the load succeeded. An empty password falls back to CommonConsts.PrivatePassword.
        /// Afterwards _dataFileName keeps the consumed file's base name, so later loads or saves on
        /// this instance use that name.
        /// </summary>
        public bool LoadDataFromFirstAndDelete(IStreamWriterReaderSerializable data, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                password = CommonConsts.PrivatePassword;
            }
            bool returnValue = false;
            var kontoTickerFilesUtils = new KontoTickerFilesUtils();
            _dataFileName = kontoTickerFilesUtils.GetFirstCommunicationFileName(ExtEncrypted, PREFIX);
            if (string.IsNullOrEmpty(_dataFileName))
            {
                return false; // kein Datenaustausch, obwohl die Datei da sein sollte...
            }

            // Only the base name is kept because MakeFileName adds the extension again when the
            // file is loaded and deleted.
            _dataFileName = Path.GetFileNameWithoutExtension(_dataFileName);
            if (string.IsNullOrEmpty(_dataFileName))
            {
                return false; // kein Datenaustausch, obwohl die Datei da sein sollte...
            }
            if (LoadData(data, password) == FileOpenResult.Ok)
            {
                returnValue = true;
            }

            // The delete runs outside the mutex, after LoadData has released it.
            DeleteFile(GetCheckedFilename(ExtEncrypted));

            return returnValue;
        }

        /// <summary>
        /// Maps each outcome to a FileOpenResult: Locked on mutex timeout, NotFound without an
        /// encrypted file, InvalidVersion and DataCorrupt from the matching exceptions, and
        /// Exceptional with LastException for anything else. Otherwise it returns whatever
        /// InternalLoadFile produces, such as PasswordMissing.
        /// </summary>
        public FileOpenResult LoadData(IStreamWriterReaderSerializable data, string password)
        {
            LastException = null;

            if (!_mutex.WaitOne(MaxWaitForMutex))
            {
                return FileOpenResult.Locked;
            }

            try
            {
                string filename;
                bool isEncrypted;
                if (!CheckFileName(out filename, out isEncrypted))
                {
                    return FileOpenResult.NotFound;
                }

                try
                {
                    KontotickerLogging.Log(string.Format(CultureInfo.InvariantCulture, "LoadData Start: \"{0}\"", filename));

                    try
                    {
                        var openResult = InternalLoadFile(data, password, filename, isEncrypted);
                        KontotickerLogging.Log("LoadData Ende");
                        return openResult;
                    }
                    catch (InvalidVersionException)
                    {
                        return FileOpenResult.InvalidVersion;
                    }
                    catch (FileCorruptException)
                    {
                        return FileOpenResult.DataCorrupt;
                    }
                }
                catch (Exception ex)
                {
                    KontotickerLogging.Log(ex);
                    LastException = ex;
                    return FileOpenResult.Exceptional;
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Encrypted files go through Decrypt and DezipStream into memory before deserializing, and
        /// a non-Ok unzip result is returned without touching data. Unencrypted input would be read
        /// straight from the file stream.
        /// </summary>
        private FileOpenResult InternalLoadFile(IStreamWriterReaderSerializable data, string password, string filename, bool isEncrypted)
        {
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Stream readerStream = fileStream;
                if (isEncrypted)
                {
                    using (var decryptedStream = Decrypt(fileStream))
                    {
                        // Writing leaves the position at the end of the bytes, so it is rewound
                        // before unzipping.
                        decryptedStream.Position = 0;
                        MemoryStream unzippedStream;
                        var openResult = DezipStream(decryptedStream, password, out unzippedStream);
                        if (openResult != FileOpenResult.Ok)
                        {
                            return openResult;
                        }

                        // Copying leaves the position at the end; it is rewound so the reader
                        // starts at the first byte.
                        unzippedStream.Position = 0;
                        readerStream = unzippedStream;
                    }
                }

                LoadFromStream(data, readerStream);
            }

            return FileOpenResult.Ok;
        }

        /// <summary>
        /// Reads the whole stream into one array and applies SimpleEncryption.ExecuteArray, the
        /// same call EncryptBuffer uses for writing. A short read throws EndOfStreamException.
        /// </summary>
        private Stream Decrypt(Stream stream)
        {
            stream.Position = 0;
            var size = (int)stream.Length;
            var bytes = new byte[size];
            if (stream.Read(bytes, 0, size) != size)
            {
                throw new EndOfStreamException();
            }
            var decryptedBytes = SimpleEncryption.ExecuteArray(bytes);

            MemoryStream memStream = new MemoryStream();
            try
            {
                memStream.Write(decryptedBytes, 0, decryptedBytes.Length);
                var result = memStream;
                // Ownership passes to the caller: clearing the local keeps finally from disposing
                // the returned stream, while a failing Write still gets its stream disposed.
                memStream = null;
                return result;
            }
            finally
            {
                if (memStream != null)
                {
                    memStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Only the first zip entry is read. SharpZipLib messages are matched by exact text,
        /// ignoring case: the invalid-password message maps to PasswordMissing and a missing
        /// central directory to DataCorrupt. Other errors set LastException and give Exceptional,
        /// and an archive without entries also gives Exceptional, with LastException left null.
        /// </summary>
        private FileOpenResult DezipStream(Stream stream, string password, out MemoryStream unzippedStream)
        {
            LastException = null;
            unzippedStream = null;

            try
            {
                var inputStream = new ZipInputStream(stream);
                inputStream.Password = password;
                var entry = inputStream.GetNextEntry();
                if (entry != null)
                {
                    unzippedStream = new MemoryStream();
                    StreamUtils.Copy(inputStream, unzippedStream, new byte[4096]);
                    return FileOpenResult.Ok; // nur die erste Datei zählt...
                }
            }
            catch (ZipException ex)
            {
                KontotickerLogging.Log(ex);

                if (string.Compare(ex.Message, "Invalid password", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return FileOpenResult.PasswordMissing;
                }
                if (string.Compare(ex.Message, "Cannot find central directory", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return FileOpenResult.DataCorrupt;
                }

                LastException = ex;
                return FileOpenResult.Exceptional;
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
                LastException = ex;
                return FileOpenResult.Exceptional;
            }

            return FileOpenResult.Exceptional;
        }

        /// <summary>
        /// Wraps every deserialization error except InvalidVersionException in
        /// FileCorruptException, which LoadData turns into DataCorrupt. The stream is disposed here
        /// only when deserialization fails; on success the local is cleared so finally skips it.
        /// </summary>
        private void LoadFromStream(IStreamWriterReaderSerializable data, Stream stream)
        {
            try
            {
#pragma warning disable 618
                using (var reader = new BStreamReader(stream))
#pragma warning restore 618
                {
                    try
                    {
                        data.Deserialize(reader, 0);
                        stream = null;
                    }
                    catch (Exception ex) when (!(ex is InvalidVersionException))
                    {
                        throw new FileCorruptException(ex.Message);
                    }
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Any due rolling backup is taken before writing, so it captures the previous file. The
        /// data is serialized in binary form to memory and zipped as one entry named after the base
        /// file name, with level 3, the password and Zip64 off. The zip bytes are then transformed
        /// by SimpleEncryption and written over the old file.
        /// </summary>
        private bool SaveEncrypted(IStreamWriterReaderSerializable data, string password)
        {
            LastException = null;

            var filename = KontoTickerFilesUtils.MakeFileName(_dataFileName, ExtEncrypted);
            KontotickerLogging.Log(String.Format(CultureInfo.InvariantCulture, "Save Start: \"{0}\"", filename));
            CheckRollingBackup(filename, ref _lastBackup);

            try
            {
                MemoryStream zippedStream = null;
                using (var memStream = new MemoryStream())
                {
                    SaveToStream(data, false, memStream);
                    memStream.Position = 0;
                    zippedStream = new MemoryStream();
                    // ZipOutputStream closes its base stream when disposed, so this second
                    // reference keeps the buffer reachable; MemoryStream.ToArray still returns the
                    // content after the stream is closed.
                    var zippedBuffer = zippedStream;
                    using (var zipStream = new ZipOutputStream(zippedStream))
                    {
                        // Clearing this marks the stream as owned by the zip stream, so the check
                        // after the using block does not dispose it again.
                        zippedStream = null;
                        zipStream.SetLevel(3);
                        zipStream.Password = password;
                        zipStream.UseZip64 = UseZip64.Off;

                        var newEntry = new ZipEntry(_dataFileName);
                        newEntry.DateTime = DateTime.Now;
                        // The entry size is set ahead of writing, taken from the serialized
                        // length.
                        newEntry.Size = memStream.Length;
                        zipStream.PutNextEntry(newEntry);

                        StreamUtils.Copy(memStream, zipStream, new byte[4096]);
                        zipStream.CloseEntry();
                    }
                    var encryptedBytes = EncryptBuffer(zippedBuffer);
                    // The old file is removed and the new one is opened with OpenOrCreate and
                    // truncated to zero, so no bytes of a longer earlier file remain.
                    DeleteFile(filename);
                    using (Stream fileStream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                    {
                        fileStream.SetLength(0);
                        fileStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                    }
                }
                if (zippedStream != null)
                {
                    zippedStream.Dispose();
                }
                KontotickerLogging.Log("Save Ende");
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
                LastException = ex;
                return false;
            }

            return true;
        }

        private byte[] EncryptBuffer(MemoryStream zippedStream)
        {
            return SimpleEncryption.ExecuteArray(zippedStream.ToArray());
        }

        /// <summary>
        /// Writes the XML form directly to the file after an optional rolling backup on its own
        /// timer; truncating to zero keeps a shorter new document from leaving old bytes at the
        /// end.
        /// </summary>
        private bool SaveXml(IStreamWriterReaderSerializable data)
        {
            LastException = null;

            var filename = KontoTickerFilesUtils.MakeFileName(_dataFileName, ExtXml);
            KontotickerLogging.Log(String.Format(CultureInfo.InvariantCulture, "Save Start: \"{0}\"", filename));
            CheckRollingBackup(filename, ref _lastXmLBackup);

            try
            {
                using (Stream fileStream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                {
                    fileStream.SetLength(0);
                    SaveToStream(data, true, fileStream);
                }
                KontotickerLogging.Log("Save Ende");
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
                LastException = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both writer flags follow useXml. The writer's Stream is cleared before Dispose because
        /// callers keep using the stream afterwards: SaveEncrypted rewinds and zips the memory
        /// stream, and SaveXml closes its file stream itself.
        /// </summary>
        private void SaveToStream(IStreamWriterReaderSerializable data, bool useXml, Stream stream)
        {
#pragma warning disable 618
            var writer = new BStreamWriter(stream, useXml, useXml);
#pragma warning restore 618
            data.Serialize(writer);
            writer.WriteEndDocument();
            writer.Stream = null;
            writer.Dispose();
        }

        /// <summary>
        /// Backs up only when a rolling backup exists, the interval is positive and at least that
        /// many minutes have passed, for example 12 minutes after the last backup with an interval
        /// of 10. The timestamp is updated only when a file existed to back up, so a missing file
        /// leaves the next save still due.
        /// </summary>
        private void CheckRollingBackup(string filename, ref DateTime lastBackup)
        {
            if (_rollingBackup == null)
            {
                return;
            }
            var sinceLastBackup = DateTime.Now - lastBackup;
            if ((MinutesBetweenBackups > 0) && (sinceLastBackup.TotalMinutes >= MinutesBetweenBackups))
            {
                if (File.Exists(filename))
                {
                    var backupFilename = _rollingBackup.GetNextFilename(filename);
                    KontotickerLogging.Log(String.Format(CultureInfo.InvariantCulture, "RollingBackup \"{0}\"", backupFilename));
                    _rollingBackup.Backup(filename);
                    lastBackup = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Only the encrypted extension is looked for, so isEncrypted is true whenever a file is
        /// found, and the XML file is never loaded here.
        /// </summary>
        private bool CheckFileName(out string filename, out bool isEncrypted)
        {
            isEncrypted = false;
            filename = GetCheckedFilename(ExtEncrypted);
            if (!string.IsNullOrEmpty(filename))
            {
                isEncrypted = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the full name with the given extension if that file exists, otherwise an empty
        /// string.
        /// </summary>
        private string GetCheckedFilename(string ext)
        {
            var filename = KontoTickerFilesUtils.MakeFileName(_dataFileName, ext);
            if (File.Exists(filename))
            {
                return filename;
            }
            return string.Empty;
        }

        /// <summary>
        /// Ignores empty names and logs instead of throwing, so callers carry on after a failed
        /// delete.
        /// </summary>
        private static void DeleteFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            try
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                KontotickerLogging.Log(ex);
            }
        }

        /// <summary>
        /// Deletes every prefixed file with the given extension, except one that has a sibling with
        /// the second extension when that extension is not blank. For example, with z and xml, a .z
        /// file is kept if a same-named .xml file exists.
        /// </summary>
        public static void RemoveAllCommunicationFiles(string extension, string fileWithExtensionShouldNotExist)
        {
            var files = KontoTickerFilesUtils.GetFileNamesWithExtAndPrefix(extension, PREFIX);
            foreach (var file in files)
            {
                if(string.IsNullOrWhiteSpace(fileWithExtensionShouldNotExist) || !File.Exists(Path.ChangeExtension(file, fileWithExtensionShouldNotExist)))
                {
                    DeleteFile(file);
                }
            }
        }
        
        /// <summary>
        /// Runs once. The mutex is disposed only from Dispose, not from the finalizer, and is then
        /// set to null, so the mutex-based methods cannot be used after disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    _mutex.Dispose();
                    _mutex = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was not called, and skips the managed mutex.
        /// </summary>
        ~KontotickerPersistentData()
        {
            Dispose(false);
        }
    }
}
