/*
 * Stores a response text together with Grenztag, the query time, ResponseId and BlobVorAbfrage,
 * and writes them as a tagged group with a stream version. Serialize always writes version 2 with
 * every field. Deserialize also accepts version 1 streams, which lack the last three fields.
 */
using System;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class KontoTickerLtResponse:IKontoTickerLtResponse
    {
 

        /// <summary>
        /// Public shallow copy that hides Object.MemberwiseClone; only the copy is marked with
        /// IsClone.
        /// </summary>
        public new KontoTickerLtResponse MemberwiseClone()
        {
            var returnValue = (KontoTickerLtResponse)base.MemberwiseClone();
            returnValue.IsClone = true;
            return returnValue;
        }

        public string Response { get; set; }
        public DateTime Grenztag { get; set; }

        public DateTime ZeitpunktDerAbfrage { get; set; }
        public int ResponseId { get; set; }
        public string BlobVorAbfrage { get; set; }

        public bool IsClone { get; private set; }
        #region ISerializableData

        /// <summary>
        /// This value is written into every stream; Deserialize branches on the version it reads
        /// back, not on this constant.
        /// </summary>
        private const short StreamVersion = 2;
        public string GroupTypeId
        {
            get { return typeof(IKontoTickerLtResponse).Name; }
        }

        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            var version= reader.ReadInt16(TagConstants.Version);
            Response = reader.ReadString(TagConstants.Response);
            Grenztag = reader.ReadDateTime(TagConstants.Grenztag);

            // Only streams of version 2 or higher contain these three fields. For a version 1
            // stream they keep their current values, which are the defaults on a new instance.
            if (version >= 2)
            {
                ZeitpunktDerAbfrage = reader.ReadDateTime(TagConstants.ZeitpunktDerAbfrage);
                ResponseId = reader.ReadInt32(TagConstants.ResponseId);
                BlobVorAbfrage = reader.ReadString(TagConstants.BlobVorAbfrage);
            }
        }

        /// <summary>
        /// Writes the fields in the order Deserialize reads them. Changing the order or the set of
        /// fields needs a new StreamVersion and a matching branch in Deserialize.
        /// </summary>
        public void Serialize(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            writer.Write(Response, TagConstants.Response);
            writer.Write(Grenztag, TagConstants.Grenztag);
            writer.Write(ZeitpunktDerAbfrage, TagConstants.ZeitpunktDerAbfrage);
            writer.Write(ResponseId, TagConstants.ResponseId);
            writer.Write(BlobVorAbfrage, TagConstants.BlobVorAbfrage);
            writer.WriteGroupEnd();
        }
        #endregion

        private static class TagConstants
        {
            public const string Version = "Version";

            public const string GroupName = "LtResponse";
            public const string Response = "Response";
            public const string Grenztag = "Grenztag";
            public const string ZeitpunktDerAbfrage = "ZeitpunktDerAbfrage";
            public const string ResponseId = "ResponseId";
            public const string BlobVorAbfrage = "BlobVorAbfrage";
        }
    }
}
