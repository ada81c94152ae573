/*
 * Pushes a JSON snapshot of recent payments to WebSocket clients. The static constructor builds
 * and starts the server, so it listens from the first use of the class, while Avvia subscribes to
 * the database's new-revision event. Open and close callbacks keep a shared connection set under
 * one lock. Each new client gets the current snapshot at once, and each revision notification
 * resends it to every client. The record array is cached and read again only when the database
 * flags a change or the cache is empty.
 */
using Fleck;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;

namespace PagamentiMSMQ
{
    public static class GestoreWebSocket
    {
        /// <summary>
        /// Shape of each JSON message: a local timestamp formatted as day/month/year and time, plus
        /// the payment records.
        /// </summary>
        class RecordInvio
        {
            private string dataInvio;
            private InfoPagamentoEsteso[] info;

            public string DataInvio { get => dataInvio; set => dataInvio = value; }
            public InfoPagamentoEsteso[] Info { get => info; set => info = value; }
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static WebSocketServer ws = null;
        /// <summary>
        /// Live clients, guarded by mutex: added on open, removed on close, and iterated for every
        /// broadcast.
        /// </summary>
        private static HashSet<IWebSocketConnection> connessioni = new HashSet<IWebSocketConnection>();
        private static Object mutex = new Object();
        /// <summary>
        /// Makes Avvia run once, so later calls return without subscribing the handler a second
        /// time.
        /// </summary>
        private static bool avviato = false;
        private static InfoPagamentoEsteso[] cacheRecord = null;

        public static void Avvia()
        {
            lock (mutex)
            {
                if (avviato) return;

                avviato = true;
            }

            /// Avviamo l'event handling.
            UtilityDB.Instance.notificaNuovaRevisione += InviaRisposte;

            logger.Trace("WebSocketServer avviato.");
        }

        public static void Arresta()
        {
            lock (mutex)
            {
                foreach (IWebSocketConnection socket in connessioni)
                {
                    socket.Close();
                }
                connessioni.Clear();
            }

            logger.Trace("WebSocketServer arrestato.");
        }

        /// <summary>
        /// Runs once, before the first access to the class. Fleck calls the lambda for each new
        /// connection to wire that socket's callbacks.
        /// </summary>
        static GestoreWebSocket()
        {
            lock (mutex)
            {
                /// Singolo thread per tenere in sync le connessioni.
                ws = new WebSocketServer("ws://0.0.0.0:1800");
                ws.Start(socket =>
                {
                    socket.OnOpen = () => GestisciApertura(socket);
                    socket.OnClose = () => GestisciChiusura(socket);
                    socket.OnMessage = message => GestisciMessaggio(socket, message);
                });
            }

            logger.Trace("Nuovo WebsocketServer allocato.");
        }

        private static void GestisciMessaggio(IWebSocketConnection sck, string messaggio)
        {
        }

        private static void GestisciApertura(IWebSocketConnection sck)
        {
            lock (mutex)
            {
                connessioni.Add(sck);
                // Called while holding mutex; InviaRisposta takes the same lock again, which works
                // because a C# lock is reentrant on the same thread.
                InviaRisposta(sck);

                logger.Trace("Apertura di un nuovo collegamento a WebsocketServer.");
            }
        }

        private static void GestisciChiusura(IWebSocketConnection sck)
        {
            lock (mutex)
            {
                connessioni.Remove(sck);

                logger.Trace("Chiusura di un collegamento a WebsocketServer.");
            }
        }

        private static void InviaRisposta(IWebSocketConnection socket)
        {
            lock (mutex)
            {
                // Example: a notification has just cleared the cache and three clients are
                // connected. The first call reads the database and the other two reuse that array,
                // so one read serves three sends. The flag is reset before the read.
                if (UtilityDB.Instance.DbModificato || (cacheRecord == null))
                {
                    UtilityDB.Instance.DbModificato = false;
                    cacheRecord = UtilityDB.Instance.LeggiPagamentiRecenti();
                }

                RecordInvio invio = new RecordInvio();
                invio.DataInvio = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                invio.Info = cacheRecord;

                var json = JsonConvert.SerializeObject(invio);
                socket.Send(json);
            }
        }

        private static void InviaRisposte(object sender, EventArgs e)
        {
            lock (mutex)
            {
                /// Il DB è cambiato: la cache va riletta anche se ora nessuno è collegato.
                cacheRecord = null;
                foreach (IWebSocketConnection socket in connessioni) InviaRisposta(socket);
            }
        }
    }
}
