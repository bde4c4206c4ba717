using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using IntegrationAPI.Actions;
using IntegrationAPI.API;
using IntegrationAPI.Model;
using Xunit;
using FileInfo = IntegrationAPI.Model.FileInfo;

namespace IntegrationAPI.Tests
{
    public class AtmsTests
    {
        public static IntegrationBucket NewBucket(ATMS atms, params string[] emails)
        {
            CreateBucketOut created = atms.CreateBucket(new CreateBucketIn
            {
                ATMSAgencyID = atms.clientId, ATMSName = "Traffic Ops", ExchangeFolderName = "Timing",
                SynchroUserEmails = emails.Select(email => new MailAddress(email)).ToList()
            });
            Assert.Empty(created.EmailsNotSent);
            return created.Bucket;
        }

        public static FileInfo Upload(ATMS atms, IntegrationBucket bucket, string data)
        {
            var info = new FileInfo { Active = true, ATMSControllerID = "C-1" };
            Assert.True(atms.UploadFile(info, data, bucket.Id));
            return info;
        }

        static string NewAgency()
        {
            return "agency" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void AnAtmsWithACallbackSubscribesToTheBucketsOfItsAgency()
        {
            string agency = NewAgency();
            IntegrationBucket bucket = NewBucket(new ATMS(agency, null));
            var received = new BlockingCollection<string>();
            new ATMS(agency, received.Add);
            FileInfo file = Upload(new ATMS(agency, null), bucket, "<a/>");
            Assert.Equal("FileUploaded," + bucket.Id + "," + file.Id + "," + agency, NotificationTests.Wait(received));
        }

        [Fact]
        public void CreateBucketStoresTheBucketAndMailsItsIdToEachUser()
        {
            var atms = new ATMS(NewAgency(), null);
            IntegrationBucket bucket = NewBucket(atms, "ann@example.com", "bob@example.com");
            Assert.Equal("ann@example.com,bob@example.com", bucket.Emails);
            Assert.True(atms.BucketExists(bucket.Id));
            var mails = Directory.GetFiles(Environment.GetEnvironmentVariable("OUTBOX")).Select(File.ReadAllText).Where(mail => mail.Contains(bucket.Id.ToString())).ToList();
            Assert.Equal(2, mails.Count);
            Assert.Contains(mails, mail => mail.Contains("To: ann@example.com") && mail.Contains("Traffic Ops invites you"));
            Assert.Contains(mails, mail => mail.Contains("To: bob@example.com"));
        }

        [Fact]
        public void CreateBucketRefusesBlankFieldsAndTheSeparatorSymbols()
        {
            var atms = new ATMS(NewAgency(), null);
            foreach (string bad in new[] { "", "a|b", "a`b" })
            {
                var fields = new[] { "Agency Id", "ATMS Name", "Exchange Folder Name" };
                for (int i = 0; i < fields.Length; i++)
                {
                    var bucketIn = new CreateBucketIn { ATMSAgencyID = i == 0 ? bad : "agency", ATMSName = i == 1 ? bad : "name", ExchangeFolderName = i == 2 ? bad : "folder" };
                    Exception refused = Assert.Throws<Exception>(() => atms.CreateBucket(bucketIn));
                    Assert.StartsWith(fields[i] + " cannot ", refused.Message);
                }
            }
        }

        [Fact]
        public void GetBucketsListsTheBucketsOfTheAgencyOnly()
        {
            var atms = new ATMS(NewAgency(), null);
            var ids = new[] { NewBucket(atms).Id, NewBucket(atms).Id };
            NewBucket(new ATMS(NewAgency(), null));
            Assert.Equal(ids.OrderBy(id => id), atms.GetBuckets().Select(bucket => bucket.Id).OrderBy(id => id));
        }

        [Fact]
        public void UploadFileStampsTheAtmsAndRefusesAnUnknownBucket()
        {
            var atms = new ATMS(NewAgency(), null);
            IntegrationBucket bucket = NewBucket(atms);
            FileInfo info = Upload(atms, bucket, "<plan/>");
            IntegrationFile stored = atms.GetFileByGuid(info.Id.ToString());
            Assert.Equal(new[] { atms.clientId, "Traffic Ops", "ATMS", "C-1", "<plan/>" }, new[] { stored.CreatedById, stored.CreatedByName, stored.CreatedByApp, stored.ATMSControllerID, stored.Data });
            Assert.Equal(bucket.Id, stored.BucketID);
            Exception refused = Assert.Throws<Exception>(() => atms.UploadFile(new FileInfo(), "<plan/>", Guid.NewGuid()));
            Assert.Equal("Bucket does not exist.", refused.Message);
            Exception empty = Assert.Throws<Exception>(() => atms.UploadFile(new FileInfo(), "", bucket.Id));
            Assert.Equal("Timing Data missing in upload.", empty.Message);
        }

        [Fact]
        public void TheFilesOfTheAgencyCanBeListedAndRead()
        {
            var atms = new ATMS(NewAgency(), null);
            IntegrationBucket first = NewBucket(atms), second = NewBucket(atms);
            FileInfo a = Upload(atms, first, "<a/>"), b = Upload(atms, second, "<b/>");

            Assert.Equal(new[] { a.Id }, atms.GetFiles(first).Select(file => file.Id));
            Assert.Equal(new[] { b.Id }, atms.GetFiles(second.Id).Select(file => file.Id));
            Assert.Equal(new[] { a.Id, b.Id }.OrderBy(id => id), atms.GetAllFiles().Select(file => file.Id).OrderBy(id => id));
            Assert.Equal("<a/>", atms.GetFileData(a.Id));
            Assert.Equal("<b/>", atms.GetFileData(b.Id, second.Id));
            FileInfo info = atms.GetFileInfo(a.Id, first.Id);
            Assert.Equal(new[] { "C-1", "ATMS" }, new[] { info.ATMSControllerID, info.CreatedByApp });
            Assert.True(info.Active);
            Assert.True(atms.FileExists(a.Id));
            Assert.False(atms.FileExists(Guid.NewGuid()));
            Assert.False(atms.BucketExists(Guid.NewGuid()));
            Assert.Null(atms.GetFileByGuid(Guid.NewGuid().ToString()));
            Assert.Throws<Exception>(() => atms.GetFileData(a.Id, second.Id));
        }

        [Fact]
        public void DeleteFileKeepsTheFileInactive()
        {
            var atms = new ATMS(NewAgency(), null);
            IntegrationBucket bucket = NewBucket(atms);
            FileInfo info = Upload(atms, bucket, "<a/>");
            Assert.True(atms.DeleteFile(info));
            IntegrationFile stored = atms.GetFileByGuid(info.Id.ToString());
            Assert.False(stored.Active);
            Assert.Equal("<a/>", stored.Data);
            Assert.False(atms.DeleteFile(new FileInfo()));
        }

        [Fact]
        public void DeleteBucketRemovesTheBucketAndItsTopicAndDeactivatesItsFiles()
        {
            var atms = new ATMS(NewAgency(), null);
            IntegrationBucket bucket = NewBucket(atms);
            FileInfo info = Upload(atms, bucket, "<a/>");
            Assert.True(atms.DeleteBucket(bucket));
            Assert.False(atms.BucketExists(bucket.Id));
            Assert.False(new ServiceBusActions(null, null, false).TopicExists(bucket.Id.ToString()));
            Assert.False(atms.GetFileByGuid(info.Id.ToString()).Active);
            Exception missing = Assert.Throws<Exception>(() => atms.DeleteBucket(bucket));
            Assert.Equal("The bucket that you are trying to delete does not exist.", missing.Message);
        }

        [Fact]
        public void GetUserSubscriptionsByBucketListsTheNamesInTheSubscriptionIds()
        {
            string agency = NewAgency();
            var atms = new ATMS(agency, message => { }, agency + "_Traffic_Ops");
            IntegrationBucket bucket = NewBucket(atms);
            Assert.Equal(new[] { " Traffic Ops" }, atms.GetUserSubscriptionsByBucket(bucket.Id));
        }
    }
}
