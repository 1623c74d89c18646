/*
 * Holds a single TechDb string and writes it to and reads it from a tagged stream as a version
 * field followed by that string; the clone is a shallow copy.
 */
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class KontoTickerTechDb : IKontoTickerTechDb, ISerializableData, IStreamWriterReaderSerializable
    {
        private const short StreamVersion = 2;

        public KontoTickerTechDb MemberwiseClone()
        {
            return (KontoTickerTechDb)base.MemberwiseClone();
        }

        #region ISerializableData Member

        /// <summary>
        /// Virtual, so subclasses can report a different group identifier; here it is the
        /// interface's type name.
        /// </summary>
        public virtual string GroupTypeId => typeof (IKontoTickerTechDb).Name;

        #endregion

        #region IStreamWriterReaderSerializable Members

        public string TechDb { get; set; }

        private static class TagConstants
        {
            public const string Version = "Version";
            public const string GroupName = "TechDb";
            public const string TechDb = "TechDb";
        }

        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            // The stored version does not change what follows: the TechDb string is read at every
            // version.
            var version = reader.ReadInt16(TagConstants.Version);
            TechDb = reader.ReadString(TagConstants.TechDb);
        }

        public void Serialize(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            writer.Write(TechDb, TagConstants.TechDb);
            writer.WriteGroupEnd();
        }

        #endregion
    }
}
