// Stand-in for Fleck (not served by NuGet): a small WebSocket server (RFC 6455) with only what
// GestoreWebSocket calls. Text frames, ping and close; a thread for each connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
        void Close();
    }

    public class WebSocketServer
    {
        private readonly Uri location;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            var listener = new TcpListener(IPAddress.Parse(location.Host), location.Port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var connessione = new Connessione(listener.AcceptTcpClient());
                    config(connessione);
                    new Thread(connessione.Esegui) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    class Connessione : IWebSocketConnection
    {
        private readonly TcpClient client;
        private readonly Stream stream;

        public Connessione(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = messaggio => { };

        /// <summary>
        /// Handshake, OnOpen, then the client's frames until its close or its going away.
        /// </summary>
        internal void Esegui()
        {
            try
            {
                var richiesta = new StringBuilder();
                while (!richiesta.ToString().EndsWith("\r\n\r\n"))
                    richiesta.Append((char)Leggi(1)[0]);
                var chiave = Regex.Match(richiesta.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                var accetta = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(chiave + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var risposta = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accetta + "\r\n\r\n");
                lock (stream)
                    stream.Write(risposta, 0, risposta.Length);
                OnOpen();

                while (true)
                {
                    var testa = Leggi(2);
                    long lunghezza = testa[1] & 0x7F;
                    if (lunghezza >= 126)
                    {
                        var byteLunghezza = Leggi(lunghezza == 126 ? 2 : 8);
                        lunghezza = 0;
                        foreach (var b in byteLunghezza)
                            lunghezza = (lunghezza << 8) | b;
                    }
                    var maschera = (testa[1] & 0x80) != 0 ? Leggi(4) : new byte[4];
                    var dati = Leggi((int)lunghezza);
                    for (int i = 0; i < dati.Length; i++)
                        dati[i] ^= maschera[i % 4];

                    // Only opcodes 1, 8 and 9 are acted on. A continuation frame is dropped, so a
                    // fragmented text message reaches OnMessage as its first fragment only, while
                    // Fleck joins the fragments before calling it. A binary frame is dropped as
                    // well.
                    switch (testa[0] & 0x0F)
                    {
                        case 1: OnMessage(Encoding.UTF8.GetString(dati)); break;
                        case 8: Close(); return;
                        case 9: Invia(10, dati); break;
                    }
                }
            }
            catch (Exception)
            {
                // Il client se n'è andato.
            }
            finally
            {
                client.Close();
                OnClose();
            }
        }

        private byte[] Leggi(int n)
        {
            var dati = new byte[n];
            for (int letti = 0, r; letti < n; letti += r)
                if ((r = stream.Read(dati, letti, n - letti)) == 0)
                    throw new EndOfStreamException();
            return dati;
        }

        /// <summary>
        /// Any thread may send; what is sent to a connection that is gone is dropped.
        /// </summary>
        private void Invia(int opcode, byte[] dati)
        {
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            if (dati.Length < 126)
                frame.Add((byte)dati.Length);
            else
            {
                frame.Add(dati.Length < 65536 ? (byte)126 : (byte)127);
                for (int i = dati.Length < 65536 ? 1 : 7; i >= 0; i--)
                    frame.Add((byte)((long)dati.Length >> (8 * i)));
            }
            frame.AddRange(dati);
            try
            {
                lock (stream)
                    stream.Write(frame.ToArray(), 0, frame.Count);
            }
            catch (Exception)
            {
            }
        }

        public void Send(string message) => Invia(1, Encoding.UTF8.GetBytes(message));

        /// <summary>
        /// Sends the close frame; the connection ends when the client answers it or goes away.
        /// </summary>
        public void Close()
        {
            Invia(8, new byte[0]);
            try
            {
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
            }
        }
    }
}
