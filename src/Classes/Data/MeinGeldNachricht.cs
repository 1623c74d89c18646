/*
 * Message object carrying an Id, a Nachricht number and a factory-backed collection of the six
 * interface types registered in the constructor. Serialize writes the stream version, Id and
 * Nachricht before the collection, and Deserialize reads them back in that order.
 */
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class MeinGeldNachricht : IMeinGeldNachricht
    {
        /// <summary>
        /// Shared by all instances: each new object takes the next number, starting at 1 for the
        /// first one created. An Id read in Deserialize overwrites the instance's Id but leaves
        /// this counter unchanged.
        /// </summary>
        private static int _lastId;

        public MeinGeldNachricht()
        {
            _lastId++;
            Id = _lastId;
            Data = new SerializableDataWithFactory(GetType().Name);
            Data.RegisterClass<IKontoTickerKonten, KontoTickerKonten>();
            Data.RegisterClass<IKontoTickerKontakte, KontoTickerKontakte>();
            Data.RegisterClass<IKontoTickerKennwort, KontoTickerKennwort>();
            Data.RegisterClass<IKontoTickerKonto, KontoTickerKonto>();
            Data.RegisterClass<IKontoTickerKontakt, KontoTickerKontakt>();
            Data.RegisterClass<IKontoTickerBuchung, KontoTickerBuchung>();
        }

        public int Id { get; set; }
        public int Nachricht { get; set; }

        public SerializableDataWithFactory Data { get; private set; }

        #region ISerializableData

        private static class TagConstants
        {
            public const string StreamVersion = "StreamVersion";
            public const string Id = "Id";
            public const string Nachricht = "Nachricht";
        }

        private const short ActualStreamVersion = 1;
        public string GroupTypeId
        {
            get { return typeof(IMeinGeldNachricht).Name; }
        }

        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            // The stored stream version is passed on to the collection below, so its entries are
            // read with that version.
            var streamVersion = reader.ReadInt16(TagConstants.StreamVersion);
            Id = reader.ReadInt32(TagConstants.Id);
            Nachricht = reader.ReadInt32(TagConstants.Nachricht);
            // Cleared before loading, so only the entries read from the stream remain.
            Data.Clear();

            Data.Deserialize(reader, streamVersion);
        }

        public void Serialize(BStreamWriter writer)
        {
            writer.Write(ActualStreamVersion, TagConstants.StreamVersion);
            writer.Write(Id, TagConstants.Id);
            writer.Write(Nachricht, TagConstants.Nachricht);
            Data.Serialize(writer);
        }
        #endregion

    }
}
