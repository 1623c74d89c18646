// Stand-in for Rendazo.Utils' stream serialisation: one XML format. Values are written in order as
// elements named by their tag, groups as enclosing elements; the reader reads the values in document order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Rendazo.Utils.Classes.StreamWriterReader
{
    public interface IStreamWriterReaderSerializable
    {
        void Serialize(BStreamWriter writer);

        void Deserialize(BStreamReader reader, int parentVersionToCheck);
    }

    public interface ISerializableData : IStreamWriterReaderSerializable
    {
        string GroupTypeId { get; }
    }

    public class BStreamWriter : IDisposable
    {
        private readonly XmlWriter _writer;
        private bool _ended;

        public BStreamWriter(Stream stream)
            : this(stream, true, true)
        {
        }

        public BStreamWriter(Stream stream, bool useXml, bool indent)
        {
            Stream = stream;
            _writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = indent, CloseOutput = false });
            _writer.WriteStartElement("BStream");
        }

        public Stream Stream { get; set; }

        public void WriteGroupStart(string name) => _writer.WriteStartElement(name);

        public void WriteGroupEnd() => _writer.WriteEndElement();

        public void Write(int value) => Write(value, "Value");

        public void Write(short value, string tag) => WriteValue(tag, value.ToString(CultureInfo.InvariantCulture));

        public void Write(int value, string tag) => WriteValue(tag, value.ToString(CultureInfo.InvariantCulture));

        public void Write(long value, string tag) => WriteValue(tag, value.ToString(CultureInfo.InvariantCulture));

        public void Write(decimal value, string tag) => WriteValue(tag, value.ToString(CultureInfo.InvariantCulture));

        public void Write(double value, string tag) => WriteValue(tag, value.ToString("R", CultureInfo.InvariantCulture));

        public void Write(bool value, string tag) => WriteValue(tag, value ? "true" : "false");

        public void Write(DateTime value, string tag) => WriteValue(tag, value.ToString("o", CultureInfo.InvariantCulture));

        public void Write(string value, string tag) => WriteValue(tag, value ?? string.Empty);

        private void WriteValue(string tag, string text) => _writer.WriteElementString(tag, text);

        public void WriteEndDocument()
        {
            if (!_ended)
            {
                _ended = true;
                _writer.WriteEndElement();
                _writer.Flush();
            }
        }

        public void Dispose()
        {
            WriteEndDocument();
            _writer.Dispose();
            Stream?.Dispose();
        }
    }

    public class BStreamReader : IDisposable
    {
        private readonly Stream _stream;
        private IEnumerator<XElement> _values;

        public BStreamReader(Stream stream)
        {
            _stream = stream;
        }

        private string Next()
        {
            if (_values == null)
            {
                _values = XDocument.Load(_stream).Root.Descendants().Where(e => !e.HasElements).GetEnumerator();
            }
            if (!_values.MoveNext())
            {
                throw new EndOfStreamException("No more values in the stream");
            }
            return _values.Current.Value;
        }

        public short ReadInt16(string tag = null) => short.Parse(Next(), CultureInfo.InvariantCulture);

        public int ReadInt32(string tag = null) => int.Parse(Next(), CultureInfo.InvariantCulture);

        public long ReadInt64(string tag = null) => long.Parse(Next(), CultureInfo.InvariantCulture);

        public decimal ReadDecimal(string tag = null) => decimal.Parse(Next(), CultureInfo.InvariantCulture);

        public double ReadDouble(string tag = null) => double.Parse(Next(), CultureInfo.InvariantCulture);

        public bool ReadBoolean(string tag = null) => bool.Parse(Next());

        public DateTime ReadDateTime(string tag = null) => DateTime.Parse(Next(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        public string ReadString(string tag = null) => Next();

        public void Dispose() => _stream.Dispose();
    }

    /// <summary>A list of serialisable items; each is written with its GroupTypeId and rebuilt through the class registered for it.</summary>
    public class SerializableDataWithFactory : IStreamWriterReaderSerializable
    {
        private readonly string _name;
        private readonly List<ISerializableData> _items = new List<ISerializableData>();
        private readonly Dictionary<string, Type> _classes = new Dictionary<string, Type>();

        public SerializableDataWithFactory(string name)
        {
            _name = name;
        }

        public void RegisterClass<TInterface, TClass>() where TClass : TInterface, ISerializableData
        {
            _classes[typeof(TInterface).Name] = typeof(TClass);
        }

        public void Add(ISerializableData item) => _items.Add(item);

        public void Clear() => _items.Clear();

        public T FirstDataOfType<T>() => _items.OfType<T>().FirstOrDefault();

        public IEnumerable<T> DataOfType<T>() => _items.OfType<T>();

        public void Serialize(BStreamWriter writer)
        {
            writer.WriteGroupStart(_name);
            writer.Write(_items.Count, "Count");
            foreach (var item in _items)
            {
                writer.Write(item.GroupTypeId, "GroupTypeId");
                item.Serialize(writer);
            }
            writer.WriteGroupEnd();
        }

        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            var count = reader.ReadInt32("Count");
            for (var i = 0; i < count; i++)
            {
                var item = (ISerializableData)Activator.CreateInstance(_classes[reader.ReadString("GroupTypeId")], true);
                item.Deserialize(reader, parentVersionToCheck);
                _items.Add(item);
            }
        }
    }

    /// <summary>The version of the running program, written into data files and compared on reading.</summary>
    public class VersionInfoHelper
    {
        public string ProgramVersion { get; set; } = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();

        public int CompareProgramVersionTo(string otherVersion) => Utils.CompareProgramVersions(ProgramVersion, otherVersion);

        public void Serialize(BStreamWriter writer) => writer.Write(ProgramVersion, "ProgramVersion");

        public void Deserialize(BStreamReader reader, int parentVersionToCheck) => ProgramVersion = reader.ReadString("ProgramVersion");
    }
}
