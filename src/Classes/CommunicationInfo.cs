using System;
using Rendazo.Kontoticker.Interfaces;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Classes.StreamWriterReader;
using Rendazo.Utils.Interfaces;

namespace Rendazo.Kontoticker.Classes
{
    /// <summary>
    /// Diese Klasse dient der Abstimmung zwischen Kontoticker und MeinGeld hauptsächlich für die Schnittstelle IKontoTickerProvider.
    /// </summary>
    public class CommunicationInfo : IStreamWriterReaderSerializable
    {
        static class TagConstants
        {
            public const string GroupName = "CommunicationInfo";
            public const string Version = "Version";
            public const string WindowHandle = "WindowHandle";
            public const string ActiveAccounts = "ActiveAccounts";
            public const string LastChange = "LastChange";
        }

        const int StreamVersion = 1;

        public CommunicationInfo()
        {
            ProcessInfo = new ProcessInfo();
        }

        public void Init()
        {
            ProcessInfo.Init();
        }

        /// <summary>
        /// Gibt über Kurznamen,Pfad und Id des Prozesses Auskunft.
        /// </summary>
        public IProcessInfo ProcessInfo { get; private set; }

        /// <summary>
        /// Das Handle des Fensters, welches zur Kommunikation angesprochen werden soll.
        /// </summary>
        public long WindowHandle { get; set; }

        /// <summary>
        /// Anzahl aktiver Konten 
        /// </summary>
        public Int32 ActiveAccounts { get; set; }

        /// <summary>
        /// Zeitpunkt der letztem Änderung
        /// </summary>
        public DateTime LastChange { get; private set; }

        /// <summary>
        /// Gibt an ob eine Kommunikation über Windows Messages möglich ist.
        /// </summary>
        /// <returns>true - Ja, das ist möglich; false - Nein, aktuell gibt es keine Möglichkeit zur Kommunikation</returns>
        public bool CanCommunicate => (WindowHandle != 0);

        /// <summary>
        /// Daten serialisieren.
        /// 
        /// <seealso cref="IStreamWriterReaderSerializable.Serialize"/>
        /// </summary>
        /// <param name="writer">Zugriff auf den Stream über den serialisiert wird.</param>
        public void Serialize(BStreamWriter writer)
        {
            LastChange = DateTime.Now;
            writer.WriteGroupStart(TagConstants.GroupName);
            writer.Write(StreamVersion, TagConstants.Version);
            ((ProcessInfo)ProcessInfo).Serialize(writer);
            writer.Write(WindowHandle, TagConstants.WindowHandle);
            writer.Write(ActiveAccounts, TagConstants.ActiveAccounts);
            writer.Write(LastChange, TagConstants.LastChange);
            writer.WriteGroupEnd();
        }

        /// <summary>
        /// Daten deserialisieren
        /// </summary>
        /// <param name="reader">Zugriff auf den Stream über den deserialisiert wird.</param>
        /// <param name="parentVersionToCheck">Nicht benutzt.</param>
        public void Deserialize(BStreamReader reader, int parentVersionToCheck)
        {
            var readVersion = reader.ReadInt32(TagConstants.Version);

            ProcessInfo = new ProcessInfo();
            ((ProcessInfo)ProcessInfo).Deserialize(reader, readVersion);

            WindowHandle = reader.ReadInt64(TagConstants.WindowHandle);
            ActiveAccounts = reader.ReadInt32(TagConstants.ActiveAccounts);
            LastChange = reader.ReadDateTime(TagConstants.LastChange);
        }
    }
}
