// Stand-in for Microsoft.ServiceBus.NamespaceManager of the WindowsAzure.ServiceBus package (not served; Azure Service Bus
// can't be had here): manages the topics and subscriptions of the in-process broker (Messaging.cs). See README.
using System.Collections.Generic;
using System.Linq;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly Broker broker;

        private NamespaceManager(Broker broker)
        {
            this.broker = broker;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(Broker.For(connectionString));
        }

        public bool TopicExists(string path)
        {
            lock (broker) return broker.Topics.ContainsKey(path);
        }

        /// <summary>
        /// In this stub CreateTopic returns nothing, whereas the library's CreateTopic returns a
        /// TopicDescription of the new topic; CreateSubscription below likewise returns no
        /// SubscriptionDescription here.
        /// </summary>
        public void CreateTopic(string path)
        {
            lock (broker)
            {
                if (broker.Topics.ContainsKey(path)) throw new MessagingException("Topic already exists: " + path);
                broker.Topics[path] = new Dictionary<string, Subscription>();
            }
        }

        public void DeleteTopic(string path)
        {
            lock (broker)
            {
                broker.Topic(path);
                broker.Topics.Remove(path);
            }
        }

        public bool SubscriptionExists(string topicPath, string name)
        {
            lock (broker) return broker.Topic(topicPath).ContainsKey(name);
        }

        public void CreateSubscription(string topicPath, string name)
        {
            lock (broker)
            {
                var topic = broker.Topic(topicPath);
                if (topic.ContainsKey(name)) throw new MessagingException("Subscription already exists: " + name);
                topic[name] = new Subscription();
            }
        }

        public void DeleteSubscription(string topicPath, string name)
        {
            lock (broker)
            {
                broker.Subscription(topicPath, name);
                broker.Topic(topicPath).Remove(name);
            }
        }

        public IEnumerable<SubscriptionDescription> GetSubscriptions(string topicPath)
        {
            lock (broker) return broker.Topic(topicPath).Keys.Select(name => new SubscriptionDescription(name)).ToList();
        }
    }
}
