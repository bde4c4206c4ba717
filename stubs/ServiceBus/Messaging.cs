// Stand-in for Microsoft.ServiceBus.Messaging of the WindowsAzure.ServiceBus package (not served; Azure Service Bus
// can't be had here): an in-process broker. A message sent to a topic goes to every subscription of that topic, and each
// subscription hands it to one of its OnMessage handlers on a background thread, or keeps it until a handler is set.
// A missing topic or subscription throws, as the real service does. See README.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.ServiceBus.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message) : base(message)
        {
        }
    }

    /// <summary>One broker per namespace (connection string); its members are used under lock(broker).</summary>
    internal class Broker
    {
        private static readonly Dictionary<string, Broker> brokers = new Dictionary<string, Broker>();

        public readonly Dictionary<string, Dictionary<string, Subscription>> Topics = new Dictionary<string, Dictionary<string, Subscription>>();

        public static Broker For(string connectionString)
        {
            lock (brokers)
            {
                Broker broker;
                if (!brokers.TryGetValue(connectionString, out broker)) brokers[connectionString] = broker = new Broker();
                return broker;
            }
        }

        public Dictionary<string, Subscription> Topic(string path)
        {
            Dictionary<string, Subscription> topic;
            if (!Topics.TryGetValue(path, out topic)) throw new MessagingException("Topic not found: " + path);
            return topic;
        }

        public Subscription Subscription(string topicPath, string name)
        {
            Subscription subscription;
            if (!Topic(topicPath).TryGetValue(name, out subscription)) throw new MessagingException("Subscription not found: " + topicPath + "/" + name);
            return subscription;
        }
    }

    internal class Subscription
    {
        private readonly Queue<string> pending = new Queue<string>();
        private readonly List<Action<BrokeredMessage>> handlers = new List<Action<BrokeredMessage>>();
        private int next;

        /// <summary>Called under lock(broker).</summary>
        public void Deliver(string body)
        {
            if (handlers.Count == 0)
            {
                pending.Enqueue(body);
                return;
            }
            var handler = handlers[next++ % handlers.Count];
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { handler(new BrokeredMessage(body)); }
                catch (Exception e) { Console.Error.WriteLine("Service Bus stand-in: message handler failed: " + e); }
            });
        }

        /// <summary>Called under lock(broker).</summary>
        public void AddHandler(Action<BrokeredMessage> handler)
        {
            handlers.Add(handler);
            while (pending.Count > 0) Deliver(pending.Dequeue());
        }
    }

    public class BrokeredMessage
    {
        private readonly object body;

        public BrokeredMessage(object body)
        {
            this.body = body;
        }

        /// <summary>
        /// In this stub GetBody casts the stored object, whereas the Service Bus library
        /// deserializes the body into T with a DataContractSerializer.
        /// </summary>
        public T GetBody<T>()
        {
            return (T)body;
        }

        /// <summary>
        /// In this stub Complete does nothing, whereas in the Service Bus library it tells the
        /// service the message was processed so the message is removed from the subscription.
        /// </summary>
        public void Complete()
        {
        }
    }

    public class SubscriptionDescription
    {
        public SubscriptionDescription(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TopicClient
    {
        private readonly Broker broker;
        private readonly string path;

        private TopicClient(Broker broker, string path)
        {
            this.broker = broker;
            this.path = path;
        }

        public static TopicClient CreateFromConnectionString(string connectionString, string path)
        {
            return new TopicClient(Broker.For(connectionString), path);
        }

        public void Send(BrokeredMessage message)
        {
            string body = message.GetBody<string>();
            lock (broker)
            {
                foreach (Subscription subscription in broker.Topic(path).Values) subscription.Deliver(body);
            }
        }

        /// <summary>
        /// Close is empty in this stub, whereas the library's Close closes the client's link to the
        /// service.
        /// </summary>
        public void Close()
        {
        }
    }

    public class SubscriptionClient
    {
        private readonly Broker broker;
        private readonly string topicPath;
        private readonly string name;

        private SubscriptionClient(Broker broker, string topicPath, string name)
        {
            this.broker = broker;
            this.topicPath = topicPath;
            this.name = name;
        }

        public static SubscriptionClient CreateFromConnectionString(string connectionString, string topicPath, string name)
        {
            return new SubscriptionClient(Broker.For(connectionString), topicPath, name);
        }

        public void OnMessage(Action<BrokeredMessage> callback)
        {
            lock (broker) broker.Subscription(topicPath, name).AddHandler(callback);
        }
    }
}
