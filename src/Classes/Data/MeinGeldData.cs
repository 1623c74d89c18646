/*
 * Top-level container whose factory-backed collection holds the six interface types registered in
 * InitData. The stream starts with a version number, then, from version 2 on, a product version
 * group, then the collection. Both directions log any exception and rethrow it unchanged.
 */
using System;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.Services.Base;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class MeinGeldData : IStreamWriterReaderSerializable
    {
        public MeinGeldData()
        {
            InitData();
        }

        private static class TagConstants
        {
            public const string Version = "Version";

            public const string ProductVersion = "ProductVersion";
        }

        /// <summary>
        /// Built once, in the static constructor, and written into every stream as the version of
        /// the running program.
        /// </summary>
        private static readonly VersionInfoHelper CurrentProgramVersion;
        static MeinGeldData()
        {
            CurrentProgramVersion = new VersionInfoHelper();
        }
        /// <summary>
        /// Maps each interface type the collection may hold to the class registered for it; the
        /// name passed in labels the collection.
        /// </summary>
        private void InitData()
        {
            Data = new SerializableDataWithFactory("MeinGeldData");
            Data.RegisterClass<IKontoTickerKonten, KontoTickerKonten>();
            Data.RegisterClass<IKontoTickerKontakte, KontoTickerKontakte>();
            Data.RegisterClass<IKontoTickerKennwort, KontoTickerKennwort>();
            Data.RegisterClass<IKontoTickerKonto, KontoTickerKonto>();
            Data.RegisterClass<IKontoTickerKontakt, KontoTickerKontakt>();
            Data.RegisterClass<IMeinGeldNachricht, MeinGeldNachricht>();
        }
        public SerializableDataWithFactory Data { get; private set; }

        #region IStreamWriterReaderSerializable

        private const short StreamVersion = 2;
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            try
            {

                var version = reader.ReadInt16(TagConstants.Version);
                // Version 1 streams have no product version group. For later versions the group is
                // read into a local helper, and its value is not used further.
                if (version > 1)
                {
                    var versionInfoHelper = new VersionInfoHelper();
                    versionInfoHelper.Deserialize(reader, version);
                }
                // Existing entries are cleared first, so loaded data replaces what was held
                // instead of adding to it.
                Data.Clear();
                Data.Deserialize(reader, version);
            }
            catch (Exception e)
            {
                KontotickerLogging.Log(e);
                // A bare throw rethrows the same exception with its original stack trace after
                // logging.
                throw;
            }
        }

        public void Serialize(BStreamWriter writer)
        {
            try
            {
                writer.Write(StreamVersion, TagConstants.Version);
                writer.WriteGroupStart(TagConstants.ProductVersion);
                CurrentProgramVersion.Serialize(writer);
                writer.WriteGroupEnd();
                Data.Serialize(writer);
            }
            catch (Exception e)
            {
                KontotickerLogging.Log(e);
                throw;
            }
        }
        #endregion
    }
}
