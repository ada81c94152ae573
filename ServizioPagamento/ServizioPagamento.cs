/*
 * Windows service that reads payment messages from a private MSMQ queue, writes each to the
 * database, and answers on the sender's response queue when one is set. OnStart starts the
 * WebSocket broadcaster and begins an asynchronous receive. Each completion handles one message,
 * then begins the next receive in a finally block, so the loop goes on after any failure. The
 * reply body is "OK" or the error text.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Messaging;
using System.ServiceProcess;

namespace PagamentiMSMQ
{
    public class ServizioPagamento : ServiceBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private MessageQueue coda;

        private IContainer components = null;

        public ServizioPagamento()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Errors are logged and not rethrown, so the service still reports as started even if
        /// WebSocket setup or the first receive fails.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                string dirLocale = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                logger.Info("Servizio avviato ({0}).", dirLocale);
                
                /// Creazione del server websocket
                GestoreWebSocket.Avvia();

                /// La ricezione viene effettuata in forma asincrona.
                coda.BeginReceive();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        protected override void OnStop()
        {
            GestoreWebSocket.Arresta();
            logger.Info("Servizio arrestato.");
        }

        private void coda_ReceiveCompleted(object sender, ReceiveCompletedEventArgs e)
        {
            try
            {
                string errore = null;
                InfoPagamento pagamento = null;

                logger.Trace("Ricevuto messaggio (id{0})", e.Message.Id);

                /// Se l'estrazione del messaggio fallisce, è segno che ha un formato errato.
                try
                {
                    // Any exception from reading the body, the cast or InfoPagamento.Controllo
                    // keeps its message as the error to send back. The handler does not stop, and
                    // nothing is written to the database.
                    pagamento = (InfoPagamento)e.Message.Body;
                    InfoPagamento.Controllo(pagamento);
                }
                catch (Exception exc)
                {
                    errore = exc.Message;
                }

                if (errore == null)
                {
                    if (UtilityDB.Instance.ScriviPagamento(pagamento) == false)
                    {
                        errore = "Problemi durante la scrittura nel database.";
                        logger.Trace(errore);
                    }
                    else
                    {
                        // Rereads the recent records only to log the first one. The count check
                        // avoids indexing an empty array.
                        InfoPagamento[] secondoDB = UtilityDB.Instance.LeggiPagamentiRecenti();
                        if (secondoDB.Count() > 0)
                            logger.Trace("Record più recente: {0}", secondoDB[0]);
                    }
                }

                /// Se è impostata una coda per la risposta, la usiamo; altrimenti terminiamo.
                MessageQueue queueRisposta = e.Message.ResponseQueue;
                if (queueRisposta != null)
                {
                    try
                    {
                        Message msg = new Message();
                        // Setting the correlation id to the request's id lets the sender match
                        // this reply to its request.
                        msg.CorrelationId = e.Message.Id;
                        msg.Body = (errore != null) ? errore : "OK";
                        queueRisposta.Send(msg);
                    }
                    catch (MessageQueueException exc)
                    {
                        logger.Error("Errore durante l'invio della risposta: {0}", exc.Message);
                    }
                }
            }
            catch (Exception excp)
            {
                logger.Error(excp);
            }
            finally
            {
                /// La ricezione viene effettuata in forma asincrona, anche dopo un errore.
                coda.BeginReceive();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The formatter accepts only the InfoPagamento type from the UtilityDB assembly, so other
        /// bodies fail when read and lead to an error reply. The path must match the queue that
        /// ProjectInstaller creates.
        /// </summary>
        private void InitializeComponent()
        {
            this.coda = new System.Messaging.MessageQueue();

            coda.Formatter = new XmlMessageFormatter(new string[] { "PagamentiMSMQ.InfoPagamento, UtilityDB" });
            this.coda.MessageReadPropertyFilter.LookupId = true;
            this.coda.MessageReadPropertyFilter.Recoverable = true;
            coda.Path = @".\Private$\Pagamenti";

            this.coda.ReceiveCompleted += new System.Messaging.ReceiveCompletedEventHandler(this.coda_ReceiveCompleted);

            this.AutoLog = false;
            this.ServiceName = "Service1";
        }
    }
}
