using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using IntegrationAPI.Actions;
using Microsoft.ServiceBus.Messaging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrationAPI.Tests
{
    public class NotificationTests
    {
        public static string Wait(BlockingCollection<string> received)
        {
            string message;
            Assert.True(received.TryTake(out message, TimeSpan.FromSeconds(5)), "no notification arrived");
            return message;
        }

        [Fact]
        public void MessagesReachEverySubscriberButTheSynchroSideIgnoresItsOwn()
        {
            string topic = Guid.NewGuid().ToString();
            var atmsReceived = new BlockingCollection<string>();
            var synchroReceived = new BlockingCollection<string>();
            var atms = new ServiceBusActions("agency", atmsReceived.Add, false);
            var synchro = new ServiceBusActions("client", synchroReceived.Add, true);
            Assert.True(atms.CreateTopic(topic));
            Assert.False(synchro.CreateTopic(topic));
            Assert.True(atms.CreateSubscription(topic));
            Assert.True(synchro.CreateSubscription(topic));

            string fromSynchro = "FileUploaded," + topic + "," + Guid.NewGuid() + ",client";
            string fromAtms = "FileUploaded," + topic + "," + Guid.NewGuid() + ",agency";
            var sender = TopicClient.CreateFromConnectionString(SecureParamsSingleton.Instance.CyveTro["ServiceBus"], topic);
            sender.Send(new BrokeredMessage(fromSynchro));
            sender.Send(new BrokeredMessage(fromAtms));

            Assert.Equal(new HashSet<string> { fromSynchro, fromAtms }, new HashSet<string> { Wait(atmsReceived), Wait(atmsReceived) });
            Assert.Equal(fromAtms, Wait(synchroReceived));
            Thread.Sleep(300);
            Assert.Empty(synchroReceived);
        }

        [Fact]
        public void MalformedMessagesAreDropped()
        {
            var received = new List<string>();
            var actions = new ServiceBusActions("client", received.Add, true);
            string bucket = Guid.NewGuid().ToString(), file = Guid.NewGuid().ToString();
            foreach (string body in new[] { "Hello", "FileUploaded," + bucket + "," + file, "FileRenamed," + bucket + "," + file + ",x",
                "FileUploaded,not-a-guid," + file + ",x", "FileUploaded," + bucket + ",not-a-guid,x", "RefreshSubscriptions", "BucketDeleted," + bucket + "," + file + ",x" })
            {
                actions.MessageCallback(new BrokeredMessage(body));
            }
            Assert.Equal(new[] { "RefreshSubscriptions", "BucketDeleted," + bucket + "," + file + ",x" }, received);
        }

        [Fact]
        public void ASubscriptionNeedsATopicAndACallback()
        {
            Assert.False(new ServiceBusActions("client", message => { }, true).CreateSubscription(Guid.NewGuid().ToString()));
            Assert.Throws<Exception>(() => new ServiceBusActions("client", null, true).CreateSubscription(Guid.NewGuid().ToString()));
            Assert.Throws<Exception>(() => new ServiceBusActions(null, message => { }, true));
        }
    }
}
