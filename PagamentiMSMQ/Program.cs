using System;
using System.Messaging;

namespace PagamentiMSMQ
{
    /// <summary>
    /// Console client that sends a batch of payment messages to a private queue and then prints the
    /// acknowledgements and replies that come back on a second queue.
    /// </summary>
    class Program
    {
        #region Opzioni

        /// <summary>
        /// Options bound by the CommandLine parser; a host value of "." selects the local queue
        /// path instead of a remote direct format name.
        /// </summary>
        private class Opzioni
        {
            [CommandLine.Option('d', "dest", Required = false, DefaultValue = ".",
                HelpText = "Nome o indirizzo IP dell'host a cui inviare il messaggio.")]
            public string HostDest { get; set; }
            [CommandLine.Option('r', "risp", Required = false, DefaultValue = ".",
                HelpText = "Nome o indirizzo IP dell'host che riceve i riscontri e la risposta.")]
            public string HostRisp { get; set; }
            [CommandLine.Option('c', "codarisp", Required = false, DefaultValue = "Cancella",
                HelpText = "Nome della coda dei riscontri e delle risposte.")]
            public string CodaRisp { get; set; }
            /// <summary>
            /// Sets the send loop's count; zero or a negative value sends nothing, but the program
            /// still listens for replies.
            /// </summary>
            [CommandLine.Option('n', "num", Required = false, DefaultValue = 1, HelpText = "Numero di messaggi da inviare.")]
            public int NumMessaggi { get; set; }

            [CommandLine.HelpOption(HelpText = "Mostra questo messaggio.")]
            public string GetUsage()
            {
                // Builds the usage text and includes any parsing errors in it.
                return CommandLine.Text.HelpText.AutoBuild(this, (CommandLine.Text.HelpText current) => CommandLine.Text.HelpText.DefaultParsingErrorsHandler(this, current), false);
            }
        }

        #endregion Opzioni

        private const string PatternCodaLocale = "{0}\\Private$\\{1}";
        /// <summary>
        /// {0} is the host and {1} the queue name; host "srv" with queue "Pagamenti" gives
        /// "FormatName:DIRECT=TCP:srv\Private$\Pagamenti".
        /// </summary>
        private const string PatternCodaRemota = "FormatName:DIRECT=TCP:{0}\\Private$\\{1}";

        static void Main(string[] args)
        {
            Opzioni opz = new Opzioni();
            if (!CommandLine.Parser.Default.ParseArguments(args, opz))
            {
                opz.GetUsage();
                return;
            }

            if (opz.HostDest != null)
                Console.WriteLine(opz.HostDest);

            try
            {
                // The destination queue name is fixed; only its host comes from the options.
                MessageQueue codaDest = new MessageQueue(String.Format(opz.HostDest.Equals(".") ? PatternCodaLocale : PatternCodaRemota, opz.HostDest, "Pagamenti"));
                MessageQueue codaRisp = new MessageQueue(String.Format(".".Equals(opz.HostRisp) ? PatternCodaLocale : PatternCodaRemota, opz.HostRisp, opz.CodaRisp));
                // Reading every property is needed so that MessageType, CorrelationId and Body are
                // filled in on received messages.
                codaRisp.MessageReadPropertyFilter.SetAll();
                // Reply bodies are deserialized only as strings, so a reply of any other type
                // fails when Body is read.
                XmlMessageFormatter messageFormatter = (XmlMessageFormatter)codaRisp.Formatter;
                messageFormatter.TargetTypeNames = new string[] { "System.String,mscorlib" };

                Random rnd = new Random();
                for (int i = 0; i < opz.NumMessaggi; i++)
                {
                    System.Messaging.Message mess = new System.Messaging.Message();
                    InfoPagamento info = InfoPagamento.Test(rnd);
                    mess.Body = info;
                    // Replies and acknowledgements share one queue, so the receive loop tells them
                    // apart by MessageType.
                    mess.ResponseQueue = codaRisp;
                    mess.AdministrationQueue = codaRisp;
                    // Asks for an acknowledgement, positive or negative, when the message is
                    // received at the destination.
                    mess.AcknowledgeType = AcknowledgeTypes.FullReceive;
                    codaDest.Send(mess);
                    // Id is set by Send and comes back as the CorrelationId of each
                    // acknowledgement or reply.
                    Console.WriteLine(String.Format("Inviato messaggio - id {0}", mess.Id));
                }

                bool fine = false;
                // Any receive error, including a one-second timeout with nothing left to read,
                // ends the loop; messages of other types are skipped silently.
                while (!fine)
                {
                    try
                    {
                        System.Messaging.Message risposta = codaRisp.Receive(TimeSpan.FromSeconds(1));
                        if (risposta.MessageType == MessageType.Acknowledgment)
                        {
                            Console.WriteLine("ACK del messaggio {0}", risposta.CorrelationId);
                        }
                        else if (risposta.MessageType == MessageType.Normal)
                        {
                            Console.WriteLine("Risposta al messaggio {0}: {1}", risposta.CorrelationId, risposta.Body.ToString());
                        }
                    }
                    catch (MessageQueueException)
                    {
                        // timeout esaurito, non arriveranno più risposte
                        fine = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Queue creation or send failures end the program here with only the message text.
                Console.Error.WriteLine("Errore: {0}", e.Message);
            }
        }
    }
}
