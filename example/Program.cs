/*
 * Walks one bucket through its life between two clients. The ATMS object creates the bucket, and
 * the Synchro object subscribes to it using the bucket GUID's string form. Each side then uploads
 * one timing file. After a one-second pause both sides read the files back, and then the ATMS
 * deletes its file and the bucket. The GUID returned by CreateBucket is the only link between the
 * two clients, so every later call depends on that first step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using IntegrationAPI.API;
using IntegrationAPI.Model;

namespace Example
{
    /// <summary>
    /// An ATMS and a SYNCHRO client exchanging timing files through one bucket.
    /// </summary>
    class Program
    {
        static void Main()
        {
            var atms = new ATMS("example-agency", message => Console.WriteLine("ATMS callback: " + message));
            CreateBucketOut created = atms.CreateBucket(new CreateBucketIn
            {
                ATMSAgencyID = "example-agency",
                ATMSName = "Example City ATMS",
                ExchangeFolderName = "Timing",
                SynchroUserEmails = new List<MailAddress> { new MailAddress("ann@example.com"), new MailAddress("bob@example.com") }
            });
            // The ATMS calls below take this Guid as it is, while the Synchro calls take its
            // ToString form.
            Guid bucketId = created.Bucket.Id;
            Console.WriteLine("Bucket created: " + created.Bucket + ", e-mails not sent: " + created.EmailsNotSent.Count());

            var synchro = new Synchro(message => Console.WriteLine("SYNCHRO callback: " + message), System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config"));
            Console.WriteLine("SYNCHRO subscribed: " + synchro.SubscribeToBucket(bucketId.ToString(), "Ann Engineer"));

            // The parameterless FileInfo constructor gives this header a fresh random Id, and the
            // reads and the delete at the end find the file by that Id.
            var fileInfo = new IntegrationAPI.Model.FileInfo { Active = true, ATMSControllerID = "C-101", IntersectionName = "Main St & 1st Ave" };
            Console.WriteLine("ATMS uploaded: " + atms.UploadFile(fileInfo, "<timing plan=\"1\"/>", bucketId));
            var file = new IntegrationFile { Active = true, SynchroNodeID = "7", Data = "<timing plan=\"2\"/>" };
            Console.WriteLine("SYNCHRO uploaded: " + synchro.UploadFile(file, synchro.GetBucketByGuid(bucketId.ToString())));
            Thread.Sleep(1000); // the notifications arrive on background threads

            foreach (IntegrationAPI.Model.FileInfo info in atms.GetFiles(bucketId))
            {
                Console.WriteLine("ATMS reads " + info.Id + " (" + info.CreatedByApp + ", " + info.CreatedByName + "): " + atms.GetFileData(info.Id));
            }
            Console.WriteLine("SYNCHRO reads: " + synchro.GetFileDataForBucket(bucketId.ToString()));

            Console.WriteLine("ATMS deleted file: " + atms.DeleteFile(fileInfo) + ", active now: " + atms.GetFileInfo(fileInfo.Id, bucketId).Active);
            Console.WriteLine("ATMS deleted bucket: " + atms.DeleteBucket(created.Bucket) + ", exists now: " + atms.BucketExists(bucketId));
        }
    }
}
