/*
 * Plays the server side of SMTP over loopback so tests can check what a mail client sends. The
 * constructor starts listening and launches a background thread that serves connections one after
 * another. The thread answers each command with a fixed reply and stores each message body in
 * Mails. STARTTLS is refused but recorded in TlsAsked, and disposing stops the listener, which
 * ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Rendazo.Kontoticker.Tests
{
    /// <summary>A small SMTP server on 127.0.0.1 that keeps what it receives.</summary>
    public sealed class SmtpReceiver : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads back the one it chose.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpReceiver()
        {
            _listener.Start();
            // A background thread does not keep the test process alive if Dispose is never
            // reached.
            new Thread(Run) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public List<string> Mails { get; } = new List<string>();

        public bool TlsAsked { get; private set; }

        private void Run()
        {
            // Stopping the listener in Dispose makes the blocking AcceptTcpClient throw, and the
            // empty catch lets the thread end quietly then.
            try
            {
                while (true)
                {
                    // Clients are served one at a time; the next accept waits until this session
                    // has ended.
                    using (var client = _listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 localhost");
                        StringBuilder data = null;
                        string line;
                        while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                        {
                            // Between DATA and the lone "." every line belongs to the message
                            // body.
                            if (data != null && line != ".")
                            {
                                data.AppendLine(line);
                                continue;
                            }
                            if (data != null)
                            {
                                // The "." ends the body; the loop then falls through and confirms
                                // it with "250 OK".
                                Mails.Add(data.ToString());
                                data = null;
                            }
                            else if (line.StartsWith("STARTTLS"))
                            {
                                TlsAsked = true;
                                // The 454 reply refuses TLS, and tests read TlsAsked to see that a
                                // client asked for it.
                                writer.WriteLine("454 TLS not available");
                                continue;
                            }
                            else if (line.StartsWith("DATA"))
                            {
                                data = new StringBuilder();
                                writer.WriteLine("354 go on");
                                continue;
                            }
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
