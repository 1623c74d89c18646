/*
 * Holds one stored query result, with the raw response text, the time of the query and a
 * transaction type, and writes it to or reads it from a tagged binary stream. The transaction type
 * is kept twice, as text and as enum, and each of the two setters updates the other field. A copy
 * made through MemberwiseClone is flagged by IsClone.
 */
using System;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.MeinGeld.LetsTrade.Constanten;
using Rendazo.Utils.Classes.StreamWriterReader;

namespace Rendazo.Kontoticker.Classes.Data
{
    public class KontoTickerLtBestandsabfrage:IKontoTickerLtBestandabfrage 
    {
        private string _typeAsString;
        private TransactionType _transactionType;

        /// <summary>
        /// Hides the protected Object.MemberwiseClone with a public one. The copy is shallow, and
        /// only the copy gets IsClone set to true.
        /// </summary>
        public new KontoTickerLtBestandsabfrage MemberwiseClone()
        {
            var returnValue = (KontoTickerLtBestandsabfrage)base.MemberwiseClone();
            returnValue.IsClone = true;
            return returnValue;
        }

        public string Response { get; set; }
        public DateTime ZeitpunktDerAbfrage { get; set; }

        public string TypeAsString
        {
            get { return _typeAsString; }
            set
            {
                _typeAsString = value;
                // Parsing ignores case. When the text matches no enum member, the text is still
                // stored but the enum keeps its previous value, so the two can disagree.
                if (Enum.TryParse(value, true, out TransactionType transactionType))
                {
                    _transactionType = transactionType;
                }
            }
        }

        public TransactionType TransactionType
        {
            get { return _transactionType; }
            set
            {
                _transactionType = value;
                _typeAsString = _transactionType.ToString();
            }
        }

        public bool IsClone { get; private set; }
        #region ISerializableData

        private const short StreamVersion = 1;
        public string GroupTypeId
        {
            get { return typeof(IKontoTickerLtBestandabfrage).Name; }
        }

        /// <summary>
        /// Reads the fields in the order Serialize writes them. The stored version is read but not
        /// checked, and setting TypeAsString also sets TransactionType when the text parses.
        /// </summary>
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            reader.ReadInt16(TagConstants.Version);
            Response = reader.ReadString(TagConstants.Response);
            ZeitpunktDerAbfrage = reader.ReadDateTime(TagConstants.ZeitpunktDerAbfrage);
            TypeAsString = reader.ReadString(TagConstants.TypeAsString);
        }

        public void Serialize(BStreamWriter writer)
        {
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            writer.Write(Response, TagConstants.Response);
            writer.Write(ZeitpunktDerAbfrage, TagConstants.ZeitpunktDerAbfrage);
            writer.Write(TypeAsString, TagConstants.TypeAsString);
            writer.WriteGroupEnd();
        }
        #endregion

        private static class TagConstants
        {
            public const string Version = "Version";

            public const string GroupName = "LtBestandsabfrage";
            public const string Response = "Response";
            public const string ZeitpunktDerAbfrage = "ZeitpunktDerAbfrage";
            public const string TypeAsString = "TypeAsString";
        }
    }
}
