// Stand-in for MSMQ (System.Messaging, a Windows server): only the members that the client and
// the service call. The queues are durable RabbitMQ queues (RabbitMQ.Client) on the path's host;
// access rights have no counterpart here and are only kept.
using RabbitMQ.Client;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    public enum AcknowledgeTypes { None = 0, PositiveReceive = 2, FullReceive = 14 }

    public enum MessageType { Normal, Acknowledgment }

    public enum MessageQueueAccessRights { FullControl }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(string messaggio) : base(messaggio) { }
    }

    public class Message
    {
        private object body;
        internal byte[] Dati;
        internal IMessageFormatter Lettore;

        /// <summary>
        /// A received body is read at the first access, with the receiving queue's formatter.
        /// </summary>
        public object Body
        {
            get { return body ?? (Dati == null ? null : body = Lettore.Read(this)); }
            set { body = value; }
        }

        public string Id { get; internal set; }
        public string CorrelationId { get; set; }
        public MessageQueue ResponseQueue { get; set; }
        public MessageQueue AdministrationQueue { get; set; }
        public AcknowledgeTypes AcknowledgeType { get; set; }
        public MessageType MessageType { get; internal set; }
    }

    public interface IMessageFormatter
    {
        object Read(Message message);
        void Write(Message message, object obj);
    }

    public class XmlMessageFormatter : IMessageFormatter
    {
        public XmlMessageFormatter() : this(new string[0]) { }

        public XmlMessageFormatter(string[] targetTypeNames)
        {
            TargetTypeNames = targetTypeNames;
        }

        public string[] TargetTypeNames { get; set; }

        public object Read(Message message)
        {
            foreach (var nome in TargetTypeNames)
            {
                var serializer = new XmlSerializer(Type.GetType(nome, true));
                using (var reader = XmlReader.Create(new MemoryStream(message.Dati)))
                    if (serializer.CanDeserialize(reader))
                        return serializer.Deserialize(reader);
            }
            throw new InvalidOperationException("Il corpo del messaggio non è di nessuno dei tipi attesi.");
        }

        public void Write(Message message, object obj)
        {
            var stream = new MemoryStream();
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            message.Dati = stream.ToArray();
        }
    }

    public class MessagePropertyFilter
    {
        public bool LookupId { get; set; }
        public bool Recoverable { get; set; }

        public void SetAll()
        {
            LookupId = Recoverable = true;
        }
    }

    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; }
    }

    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class MessageQueue
    {
        public static readonly long InfiniteQueueSize = uint.MaxValue;

        // One channel for each host, shared under its lock.
        private static readonly Dictionary<string, IModel> canali = new Dictionary<string, IModel>();
        private bool dichiarata = false;

        public MessageQueue() { }

        public MessageQueue(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
        public IMessageFormatter Formatter { get; set; } = new XmlMessageFormatter();
        public MessagePropertyFilter MessageReadPropertyFilter { get; set; } = new MessagePropertyFilter();
        public event ReceiveCompletedEventHandler ReceiveCompleted;

        /// <summary>
        /// Runs the action on the channel to the path's host: ".\Private$\nome" is this machine,
        /// "FormatName:DIRECT=TCP:host\Private$\nome" is host. The queue is declared on first use.
        /// </summary>
        internal T Usa<T>(Func<IModel, T> azione)
        {
            var parti = Regex.Match(Path ?? "", @"^(?:FormatName:DIRECT=TCP:)?([^\\]+)\\Private\$\\(.+)$", RegexOptions.IgnoreCase);
            if (!parti.Success)
                throw new MessageQueueException("Percorso della coda non valido: " + Path);
            var host = parti.Groups[1].Value == "." ? "localhost" : parti.Groups[1].Value;

            lock (canali)
            {
                if (!canali.TryGetValue(host, out var canale) || canale.IsClosed)
                    canali[host] = canale = new ConnectionFactory { HostName = host }.CreateConnection().CreateModel();
                if (!dichiarata)
                    canale.QueueDeclare(Nome, true, false, false, null);
                dichiarata = true;
                return azione(canale);
            }
        }

        private string Nome => Path.Substring(Path.LastIndexOf('\\') + 1).ToLowerInvariant();

        public void Send(Message message)
        {
            message.Id = Guid.NewGuid().ToString();
            if (message.Body != null)
                Formatter.Write(message, message.Body);

            Usa(canale =>
            {
                var proprieta = canale.CreateBasicProperties();
                proprieta.Persistent = true;
                proprieta.MessageId = message.Id;
                proprieta.CorrelationId = message.CorrelationId;
                proprieta.ReplyTo = message.ResponseQueue?.Path;
                proprieta.Type = message.MessageType.ToString();
                proprieta.Headers = new Dictionary<string, object> { ["AcknowledgeType"] = (int)message.AcknowledgeType };
                if (message.AdministrationQueue != null)
                    proprieta.Headers["AdministrationQueue"] = message.AdministrationQueue.Path;
                canale.BasicPublish("", Nome, proprieta, message.Dati ?? new byte[0]);
                return true;
            });
        }

        /// <summary>
        /// The next message, or null when the queue is empty. A message that asks for PositiveReceive
        /// makes its acknowledgment go to its AdministrationQueue.
        /// </summary>
        private Message Prendi()
        {
            var ricevuto = Usa(canale => canale.BasicGet(Nome, true));
            if (ricevuto == null)
                return null;

            var proprieta = ricevuto.BasicProperties;
            var intestazioni = proprieta.Headers ?? new Dictionary<string, object>();
            var message = new Message
            {
                Id = proprieta.MessageId,
                CorrelationId = proprieta.CorrelationId,
                MessageType = (MessageType)Enum.Parse(typeof(MessageType), proprieta.Type),
                AcknowledgeType = (AcknowledgeTypes)Convert.ToInt32(intestazioni["AcknowledgeType"]),
                Dati = ricevuto.Body.Length > 0 ? ricevuto.Body.ToArray() : null,
                Lettore = Formatter
            };
            if (proprieta.ReplyTo != null)
                message.ResponseQueue = new MessageQueue(proprieta.ReplyTo);
            if (intestazioni.TryGetValue("AdministrationQueue", out var amministrazione))
                message.AdministrationQueue = new MessageQueue(Encoding.UTF8.GetString((byte[])amministrazione));

            // Only this positive acknowledgment is produced, and by the receiving side when it
            // takes the message; MSMQ's queue manager sends acknowledgments itself and, for
            // FullReceive, also the negative ones for a message not received in time.
            if ((message.AcknowledgeType & AcknowledgeTypes.PositiveReceive) != 0 && message.AdministrationQueue != null)
                message.AdministrationQueue.Send(new Message { MessageType = MessageType.Acknowledgment, CorrelationId = message.Id });

            return message;
        }

        /// <summary>
        /// Waits for the next message; MessageQueueException when the time runs out.
        /// </summary>
        public Message Receive(TimeSpan timeout)
        {
            // The timeout is detected by polling every 50 ms in Attendi. The exception carries
            // only a message, with none of the MessageQueueErrorCode that the System.Messaging
            // exception has.
            return Attendi(DateTime.UtcNow + timeout);
        }

        /// <summary>
        /// Returns at once; ReceiveCompleted is raised once, when the next message arrives.
        /// </summary>
        public void BeginReceive()
        {
            Task.Run(() => ReceiveCompleted?.Invoke(this, new ReceiveCompletedEventArgs(Attendi(DateTime.MaxValue))));
        }

        private Message Attendi(DateTime scadenza)
        {
            Message message;
            while ((message = Prendi()) == null)
            {
                if (DateTime.UtcNow >= scadenza)
                    throw new MessageQueueException("Tempo scaduto per la ricezione dalla coda " + Path + ".");
                Thread.Sleep(50);
            }
            return message;
        }
    }

    public class MessageQueueInstaller : ComponentInstaller
    {
        public short BasePriority { get; set; }
        public long MaximumJournalSize { get; set; }
        public long MaximumQueueSize { get; set; }
        public string Path { get; set; }
        public AccessControlList Permissions { get; set; }

        /// <summary>
        /// Creates the queue at Path, then raises the installer's events.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // Only declares the queue. BasePriority, both sizes and Permissions are kept but never
            // applied, while the System.Messaging installer sets them on the queue it creates.
            new MessageQueue(Path).Usa(canale => true);
            base.Install(stateSaver);
        }

        public override void CopyFromComponent(IComponent component)
        {
            // The System.Messaging installer copies the queue's settings from the given
            // MessageQueue component; here it throws instead.
            throw new NotSupportedException();
        }
    }

    public class Trustee
    {
        /// <summary>
        /// The name is dropped, as are the trustee and the rights in
        /// MessageQueueAccessControlEntry, so no access rule takes effect.
        /// </summary>
        public Trustee(string name) { }
    }

    public class MessageQueueAccessControlEntry
    {
        public MessageQueueAccessControlEntry(Trustee trustee, MessageQueueAccessRights rights) { }
    }

    public class AccessControlList : List<MessageQueueAccessControlEntry> { }
}
