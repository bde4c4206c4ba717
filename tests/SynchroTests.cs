/*
 * Exercises the Synchro client against real buckets and a real topic. The helpers make a fresh
 * ATMS agency and bucket for each test, so tests do not share data. Several tests use two Synchro
 * instances to show that the client id, subscriptions and registry settings persist between
 * instances. Notifications arrive through a callback that feeds a BlockingCollection, and
 * NotificationTests.Wait blocks on it until a message comes. Uploads and notifications reach
 * Service Bus.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using IntegrationAPI.Actions;
using IntegrationAPI.API;
using IntegrationAPI.Model;
using log4net;
using Xunit;

namespace IntegrationAPI.Tests
{
    public class SynchroTests
    {
        /// <summary>
        /// The agency id gets a new Guid each call, so no agency is reused between tests. The ATMS
        /// here has no callback and only uploads.
        /// </summary>
        static IntegrationBucket NewBucket(out ATMS atms)
        {
            atms = new ATMS("agency" + Guid.NewGuid().ToString("N"), null);
            return AtmsTests.NewBucket(atms);
        }

        /// <summary>
        /// The id is passed with a space on each side, so every caller also checks that
        /// SubscribeToBucket accepts a padded Guid.
        /// </summary>
        static IntegrationBucket Subscribed(Synchro synchro, string fullName)
        {
            ATMS atms;
            IntegrationBucket bucket = NewBucket(out atms);
            Assert.True(synchro.SubscribeToBucket(" " + bucket.Id + " ", fullName));
            return bucket;
        }

        [Fact]
        public void ASynchroKeepsItsClientIdAndListensToItsRegisteredBuckets()
        {
            ATMS atms;
            IntegrationBucket bucket = NewBucket(out atms);
            // The first instance has no callback. Its subscription must reach the second instance
            // through shared state, since only the second one listens.
            var first = new Synchro(null);
            Assert.True(first.SubscribeToBucket(bucket.Id.ToString(), "Ann"));
            var received = new BlockingCollection<string>();
            var second = new Synchro(received.Add);
            // Both instances report the same client id, so the id is stored rather than created
            // fresh each time.
            Assert.Equal(first.clientId, second.clientId);
            IntegrationAPI.Model.FileInfo file = AtmsTests.Upload(atms, bucket, "<a/>");
            Assert.Equal("FileUploaded," + bucket.Id + "," + file.Id + "," + atms.clientId, NotificationTests.Wait(received));
        }

        [Fact]
        public void SubscribeToBucketRegistersTheBucketUnderAFullName()
        {
            var received = new BlockingCollection<string>();
            var synchro = new Synchro(received.Add);
            IntegrationBucket named = Subscribed(synchro, "Ann Engineer");
            // A successful subscription sends "RefreshSubscriptions" to this instance's own
            // callback.
            Assert.Equal("RefreshSubscriptions", NotificationTests.Wait(received));
            synchro.SetDefaultFullName("Default Dan");
            Assert.Equal("Default Dan", synchro.GetDefaultFullName());
            // An empty full name is stored as the current default name, not as an empty string.
            IntegrationBucket unnamed = Subscribed(synchro, "");

            Assert.Equal("Ann Engineer", synchro.GetFullNameForBucketFromRegistry(named.Id));
            Assert.Equal("Default Dan", synchro.GetFullNameForBucketFromRegistry(unnamed.Id));
            // An unknown bucket gives an empty string, not null or an exception.
            Assert.Equal("", synchro.GetFullNameForBucketFromRegistry(Guid.NewGuid()));
            Assert.Contains(named.Id, synchro.GetBuckets().Select(bucket => bucket.Id));
            // Lookup by id also accepts a leading space.
            Assert.Equal("Traffic Ops", synchro.GetBucketByGuid(" " + named.Id).ATMSName);
            Assert.Null(synchro.GetBucketByGuid(Guid.NewGuid().ToString()));
            // Subscribing to a bucket that does not exist returns false instead of throwing.
            Assert.False(synchro.SubscribeToBucket(Guid.NewGuid().ToString(), "Ann"));
            // A 41-character name is over the length limit, so it throws.
            Exception refused = Assert.Throws<Exception>(() => synchro.SubscribeToBucket(named.Id.ToString(), new string('x', 41)));
            Assert.Equal(Common.ExceptionMessageNameLengthMax, refused.Message);
        }

        [Fact]
        public void UnsubscribeFromBucketForgetsTheBucket()
        {
            var synchro = new Synchro(message => { });
            IntegrationBucket bucket = Subscribed(synchro, "Ann");
            // Subscribing again to the same bucket replaces the stored full name and leaves a
            // single entry.
            Assert.True(synchro.SubscribeToBucket(bucket.Id.ToString(), "Ann_Engineer"));
            Assert.Equal("Ann_Engineer", synchro.GetFullNameForBucketFromRegistry(bucket.Id));
            Assert.True(synchro.UnsubscribeFromBucket(bucket.Id.ToString()));
            Assert.DoesNotContain(bucket.Id, synchro.GetBuckets().Select(registered => registered.Id));
            // Unsubscribing removes both the bucket and its full name.
            Assert.Equal("", synchro.GetFullNameForBucketFromRegistry(bucket.Id));
        }

        [Fact]
        public void UploadFileStampsTheSynchroUserAndTellsTheAtms()
        {
            var synchro = new Synchro(null);
            ATMS owner;
            IntegrationBucket bucket = NewBucket(out owner);
            var received = new BlockingCollection<string>();
            // This second ATMS shares the owner's client id and has a callback. It gets the upload
            // notice, so notices are addressed by agency client id, not by instance.
            new ATMS(owner.clientId, received.Add);
            Assert.True(synchro.SubscribeToBucket(bucket.Id.ToString(), "Ann Engineer"));
            var file = new IntegrationFile { Active = true, Data = "<s/>", DataType = "json" };
            Assert.True(synchro.UploadFile(file, synchro.GetBucketByGuid(bucket.Id.ToString())));

            Assert.Equal("FileUploaded," + bucket.Id + "," + file.Id + "," + synchro.clientId, NotificationTests.Wait(received));
            IntegrationFile stored = owner.GetFileByGuid(file.Id.ToString());
            // The stored file carries the Synchro's client id, the full name registered for the
            // bucket, and the app name "Synchro". Data and DataType are kept as given.
            Assert.Equal(new[] { synchro.clientId, "Ann Engineer", "Synchro", "<s/>", "json" }, new[] { stored.CreatedById, stored.CreatedByName, stored.CreatedByApp, stored.Data, stored.DataType });
            // The bucket id is real, but the agency "other" does not own it, so the upload fails.
            Exception refused = Assert.Throws<Exception>(() => synchro.UploadFile(new IntegrationFile { Data = "<s/>" }, new IntegrationBucket(bucket.Id.ToString()) { ATMSAgencyID = "other" }));
            Assert.Equal(Common.ExceptionMessageUploadBucketDoesntExist, refused.Message);
        }

        [Fact]
        public void GetFileDataForBucketTellsWhichFilesAreMine()
        {
            var synchro = new Synchro(null);
            ATMS atms;
            IntegrationBucket bucket = NewBucket(out atms);
            Assert.True(synchro.SubscribeToBucket(bucket.Id.ToString(), "Ann"));
            var mine = new IntegrationFile { Active = true, Data = "<mine/>" };
            synchro.UploadFile(mine, synchro.GetBucketByGuid(bucket.Id.ToString()));
            IntegrationAPI.Model.FileInfo theirs = AtmsTests.Upload(atms, bucket, "<theirs/>");

            // GetFilesForBucket returns a comma-separated list of ids. Both sides are sorted
            // because the order is not fixed.
            Assert.Equal(new[] { mine.Id.ToString(), theirs.Id.ToString() }.OrderBy(id => id), synchro.GetFilesForBucket(bucket.Id.ToString()).Split(',').OrderBy(id => id));
            // GetFileDataForBucket returns JSON objects joined by backticks. They are keyed by
            // their Id field here.
            var files = synchro.GetFileDataForBucket(bucket.Id.ToString()).Split('`').Select(Newtonsoft.Json.Linq.JObject.Parse).ToDictionary(file => (Guid)file["Id"]);
            // UploadedByMe is true only for files this client uploaded.
            Assert.True((bool)files[mine.Id]["UploadedByMe"]);
            Assert.False((bool)files[theirs.Id]["UploadedByMe"]);
            Assert.Contains(mine.Id, synchro.GetAllFiles().Select(file => file.Id));
        }

        [Fact]
        public void RegistrySettingsAreKeptAcrossInstances()
        {
            string bucket = Guid.NewGuid().ToString(), file = Guid.NewGuid().ToString();
            // The settings are written through property setters on one instance and read back from
            // another.
            var first = new Synchro(null) { RegistryLastBucketGuid = bucket, RegistryLastFileGuid = file, RegistryNotificationsActive = false };
            first.SetDefaultFullName("Kept Name");
            var second = new Synchro(null);
            Assert.Equal(new[] { bucket, file, "Kept Name" }, new[] { second.RegistryLastBucketGuid, second.RegistryLastFileGuid, second.GetDefaultFullName() });
            Assert.False(second.RegistryNotificationsActive);
            // The setting persists across instances, so it is set back to true here. Otherwise
            // later Synchro instances would still read false.
            second.RegistryNotificationsActive = true;
        }

        [Fact]
        public void CreateTopicAndSubscriptionLetASynchroListenOnItsOwnTopic()
        {
            string topic = Guid.NewGuid().ToString();
            var received = new BlockingCollection<string>();
            var synchro = new Synchro(received.Add);
            synchro.CreateTopic(topic);
            synchro.CreateSubscription(topic);
            // A separate ServiceBusActions confirms that the topic really exists on the bus.
            Assert.True(new ServiceBusActions(null, null, false).TopicExists(topic));
            // A raw message sent straight to the topic reaches the callback. This shows that
            // CreateSubscription wired the instance to listen on it.
            Microsoft.ServiceBus.Messaging.TopicClient.CreateFromConnectionString(SecureParamsSingleton.Instance.CyveTro["ServiceBus"], topic)
                .Send(new Microsoft.ServiceBus.Messaging.BrokeredMessage("RefreshSubscriptions"));
            Assert.Equal("RefreshSubscriptions", NotificationTests.Wait(received));
        }

        [Fact]
        public void ASynchroSetsLoggingUpFromItsLog4netConfigFile()
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log"), config = log + ".config";
            // The SimpleLayout writes each line as "LEVEL - message", and that is the form
            // asserted below.
            File.WriteAllText(config, "<log4net><appender name=\"File\" type=\"log4net.Appender.FileAppender\"><file value=\"" + log + "\" />"
                + "<layout type=\"log4net.Layout.SimpleLayout\" /></appender><root><level value=\"INFO\" /><appender-ref ref=\"File\" /></root></log4net>");
            // The second constructor argument is a log4net config path, and the constructor logs
            // its own creation through it.
            new Synchro(null, config);
            // Shutdown flushes and closes the file appender before the log file is read.
            LogManager.Shutdown();
            Assert.Contains("INFO - Creating Synchro Instance with Callback =  not assigned.", File.ReadAllText(log));
        }
    }
}
