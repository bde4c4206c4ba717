using System;
using System.Collections.Generic;
using log4net;
using log4net.Config;
using IntegrationAPI.Actions;
using IntegrationAPI.Model;
using System.Net.Mail;

namespace IntegrationAPI.API
{
    /// <summary>
    /// This is the class that needs to be invoked in order to use the Integration API.
    /// </summary>
    public class ATMS : Common
    {
        private void SetupServices(string AgencyID, Action<string> aCallback, string subscriptionId)
        {
            Logger.LogInfo($"Creating ATMS Instance with Agency Id = {AgencyID} and Callback = {(aCallback!=null ? aCallback.Method.Name : " not assigned.")}");
            clientId = AgencyID;
            this.subscriptionId = subscriptionId == null ? AgencyID : subscriptionId;
            serviceBusActions = new ServiceBusActions(this.subscriptionId, aCallback, false);
            Logger.LogInfo($"Created ServiveBusActions object within ATMS instance with {subscriptionId}. Agency Id = {AgencyID}.");
            if (aCallback != null)
            {
                this.CreateSubscriptions();
            }
            Console.WriteLine("create subs " + (System.DateTime.Now - start).ToString());
            start = System.DateTime.Now;
        }

        public ATMS(string AgencyID, Action<string> aCallback)
        {
            this.SetupServices(AgencyID, aCallback, null);
        }

        /// <summary>
        /// If this is used, it should only be used when the API is hosted internal to Syrolio (ex: InteropService) so that
        /// it has control over what bucket guids it uses (guids in ATMS.now).
        /// </summary>
        /// <param name="AgencyID"></param>
        /// <param name="aCallback"></param>
        /// <param name="subscriptionId"></param>
        public ATMS(string AgencyID, Action<string> aCallback, string subscriptionId)
        {
            this.SetupServices(AgencyID, aCallback, subscriptionId);
        }

        private void CreateSubscriptions() {
            Logger.LogInfo("Creating subscriptions for each bucket");

            var buckets = GetBuckets();

            foreach (var bucket in buckets)
            {
                if(serviceBusActions.CreateSubscription(bucket.Id.ToString()))
                {
                    Logger.LogInfo($"Successfully created subscription for bucket, Id = {bucket.Id.ToString()} for client Id = {clientId}");
                }
                else
                {
                    Logger.LogError($"Could not create subscription for bucket, Id = {bucket.Id.ToString()} for client Id = {clientId}");
                }
            }
        }

        /// <summary>
        /// Creates a bucket that syncs with the ATMS with the specified ATMSID.
        /// When a bucket is created, the bucket is also sent to the supplied emails
        /// so that they can add the bucket to their SYNCHRO's connect tab.
        /// </summary>
        /// <param name="createBucketIn">CreateBucketIn - The agency id, ATMS name, exchange folder name and user emails for the bucket.</param>
        public CreateBucketOut CreateBucket(CreateBucketIn createBucketIn)
        {

            if (createBucketIn.ATMSAgencyID.Length == 0)
            {
                throw new Exception("Agency Id cannot be blank.");
            }

            if (createBucketIn.ATMSAgencyID.Contains("|"))
            {
                throw new Exception("Agency Id cannot contain the | symbol.");
            }

            if (createBucketIn.ATMSAgencyID.Contains("`"))
            {
                throw new Exception("Agency Id cannot contain the ` symbol.");
            }

            if (createBucketIn.ATMSName.Length == 0)
            {
                throw new Exception("ATMS Name cannot be blank.");
            }

            if (createBucketIn.ATMSName.Contains("|"))
            {
                throw new Exception("ATMS Name cannot contain the | symbol.");
            }

            if (createBucketIn.ATMSName.Contains("`"))
            {
                throw new Exception("ATMS Name cannot contain the ` symbol.");
            }

            if (createBucketIn.ExchangeFolderName.Length == 0)
            {
                throw new Exception("Exchange Folder Name cannot be blank.");
            }

            if (createBucketIn.ExchangeFolderName.Contains("|"))
            {
                throw new Exception("Exchange Folder Name cannot contain the | symbol.");
            }

            if (createBucketIn.ExchangeFolderName.Contains("`"))
            {
                throw new Exception("Exchange Folder Name cannot contain the ` symbol.");
            }

            Logger.LogInfo("Entered Create bucket in ATMS.cs");
            IntegrationBucket bucket = new IntegrationBucket(
                ATMSAgencyID: createBucketIn.ATMSAgencyID,
                ATMSName: createBucketIn.ATMSName,
                ExchangeFolderName: createBucketIn.ExchangeFolderName
                );

            List<string> emails = new List<string>();
            foreach (MailAddress email in createBucketIn.SynchroUserEmails)
            {
                emails.Add(email.Address);
            }
            bucket.Emails = string.Join(",", emails);

            Logger.LogInfo("Created IntegrationBucket object with " + createBucketIn.ATMSAgencyID + " , " + createBucketIn.ATMSName + " , " + createBucketIn.ExchangeFolderName);
            //This added Bucket object includes the Id (Guid) of the bucket.
            bucket = tableActions.CreateBucket(bucket);
            Logger.LogInfo("Table Action from Create Bucket executed.");
            if (serviceBusActions.CreateTopic(bucket.Id.ToString()))
            {
                Logger.LogInfo("Topic for bucket created.");
            }
            else
            {
                Logger.LogError("Could not create Topic for bucket " + bucket.Id.ToString());
            }

            if (this.serviceBusActions.callback != null)
            {
                if (serviceBusActions.CreateSubscription(bucket.Id.ToString()))
                {
                    Logger.LogInfo("Subscription created from bucket with cliend Id = " + clientId);
                }
                else
                {
                    Logger.LogError("Could not create Subscription for bucket " + bucket.Id.ToString() + " , Client Id = " + clientId);
                }
            }

            //Start email sending process.
            var emailActions = new EmailActions(bucket);
            var emailsNotSent = emailActions.SendEmails(createBucketIn.SynchroUserEmails);

            //Return the synchro bucket info to the ATMS
            return new CreateBucketOut() { Bucket = bucket, EmailsNotSent = emailsNotSent };
        }

        /// <summary>
        /// Deletes a bucket with the specified bucket id. If the bucket does not
        /// exist, then it doesn't do anything.
        /// </summary>
        /// <param name="bucket">IntegrationAPI.Model.IntegrationBucket - The bucket to delete.</param>
        public Boolean DeleteBucket(IntegrationBucket bucket)
        {
            Logger.LogInfo("Entered ATMS.DeleteBucket method");
            //Delete the bucket entity.
            tableActions.DeleteBucket(bucket);
            Logger.LogInfo("Table action for DeleteBucket called for bucket id = " + bucket.Id.ToString());

            //Delete the topic/subscription for the bucket.
            serviceBusActions.DeleteTopic(bucket.Id.ToString());
            Logger.LogInfo("Service Bus action for DeleteTopic called for bucket id = " + bucket.Id.ToString());

            Logger.LogInfo("Calling Delete files on the files in deleted bucket.");
            //Gets the files for the bucket that is being deleted.
            var files = tableActions.GetFilesForBucket(bucket);

            //Deletes each file in the bucket one at a time.
            foreach (var file in files)
            {
                Logger.LogInfo("Calling Delete File for file with Id = " + file.Id.ToString());
                DeleteFile(file);
            }

            return true;
        }

        /// <summary>
        /// Retrieves a list of buckets info for the current ATMS.
        /// </summary>
        /// <returns>Returns the list of buckets info for the current ATMS.</returns>
        public List<IntegrationBucket> GetBuckets()
        {
            Logger.LogInfo("Entered ATMS.GetBuckets method");
            return tableActions.GetBucketsByATMSAgencyID(this.clientId);
        }

        /// <summary>
        /// Gets the file infos in a list in the bucket that is specified.
        /// Returns a list of FileInfo objects that are NOT IntegrationFile objects.
        /// </summary>
        /// <param name="bucket">IntegrationAPI.Model.IntegrationBucket - The bucket to get the files for.</param>
        /// <returns>List<IntegrationAPI.Model.FileInfo> - A list of FileInfo objects (not IntegrationFiles)</returns>
        public List<IntegrationAPI.Model.FileInfo> GetFiles(IntegrationBucket bucket)
        {
            List<IntegrationFile> integrationFiles = base.GetFiles(bucket);
            List<IntegrationAPI.Model.FileInfo> fileInfos = new List<FileInfo>();
            foreach(IntegrationFile integrationFile in integrationFiles)
            {
                fileInfos.Add(new Model.FileInfo(integrationFile));
            }
            return fileInfos;
        }

        /// <summary>
        /// Gets the file infos in a list in the bucket that is specified.
        /// Returns a list of FileInfo objects that are NOT IntegrationFile objects.
        /// </summary>
        /// <param name="bucketId">Guid - The id of the bucket to get the files for.</param>
        /// <returns>List<IntegrationAPI.Model.FileInfo> - A list of FileInfo objects (not IntegrationFiles)</returns>
        public List<IntegrationAPI.Model.FileInfo> GetFiles(Guid bucketId)
        {
            IntegrationBucket bucket = tableActions.GetBucketByGuid(bucketId.ToString());
            return GetFiles(bucket);
        }

        /// <summary>
        /// Gets the file associated with the fileId. Returns the file as a string (xml data) representing the data contained within the file.
        /// </summary>
        /// <param name="fileId">Guid - The Id of the file to download.</param>
        /// <returns>string - The string representing the data in the file.</returns>
        public string GetFileData(Guid fileId, Guid bucketId)
        {
            IntegrationFile file = new Model.IntegrationFile(fileId);
            file.BucketID = bucketId;
            return GetFileData(file).Data;
        }

        /// <summary>
        /// Gets the file associated with the fileId. Returns the file as a string (xml data) representing the data contained within the file.
        /// </summary>
        /// <param name="fileId">Guid - The Id of the file to download.</param>
        /// <returns>string - The string representing the data in the file.</returns>
        public string GetFileData(Guid fileId)
        {
            IntegrationFile file = GetFileByGuid(fileId.ToString());
            //Now that the FileEntity is loaded and has the proper BucketID, we can get the actual data part of the file
            //with another call to the table storage service.
            return GetFileData(file).Data;
        }

        /// <summary>
        /// Gets all of the file infos in the all of the buckets. Returns a list of FileInfo objects which contains basic information about the file.
        /// </summary>
        /// <returns></returns>
        public List<IntegrationAPI.Model.FileInfo> GetAllFiles()
        {
            Logger.LogInfo("Entered ATMS.GetAllFiles method");

            List<IntegrationAPI.Model.FileInfo> allFileInfos = new List<FileInfo>();
            var buckets = GetBuckets();
            foreach (IntegrationBucket bucket in buckets)
            {
                allFileInfos.AddRange(GetFiles(bucket));
            }
            return allFileInfos;
        }

        /// <summary>
        /// Deletes a file within the bucket. This will remove the File entity as well as the corresponding 
        /// file in the blob.
        /// </summary>
        /// <param name="file">IntegrationAPI.Model.FileInfo - The file to delete.</param>
        /// <returns>Bool - Whether or not the file was deleted.</returns>
        public Boolean DeleteFile(IntegrationAPI.Model.FileInfo file)
        {
            //Get the file info.
            var integrationFile = GetFileByGuid(file.Id.ToString());
            if (integrationFile == null) return false;
            return DeleteFile(integrationFile);
        }

        /// <summary>
        /// Uploads file exchange file to the bucket. The exchange file is a string (xml).
        /// </summary>
        /// <param name="fileInfo">IntegrationAPI.Model.FileInfo - The information about the file.</param>
        /// <param name="data">string - The xml string (or other string) data.</param>
        /// <param name="bucketId">Guid - The Id of the bucket to upload the file to.</param>
        /// <returns>Bool - Whether or not the upload action was a success.</returns>
        public Boolean UploadFile(IntegrationAPI.Model.FileInfo fileInfo, string data, Guid bucketId)
        {

            //Check to see if file still or already exists before trying upload
            if (BucketExists(bucketId))
            {
                IntegrationBucket bucket = tableActions.GetBucketByGuid(bucketId.ToString());
                if(fileInfo.CreatedById == null || fileInfo.CreatedById == "")
                {
                    fileInfo.CreatedById = clientId;
                }

                if (fileInfo.CreatedByName == null || fileInfo.CreatedByName == "")
                {
                    fileInfo.CreatedByName = bucket.ATMSName;
                }
                //Creates the IntegrationFile entity that contains the file info and the data in one object (the Model.IntegrationFile).
                //Setting the createdByApp here means that this entity was created from within the Connect Tab (created by the ATMS).
                IntegrationFile file = fileInfo.ToIntegrationFile(bucket.Id, data);
                file.CreatedByApp = "ATMS";

                return UploadFile(file, bucket);
            }
            else
            {
                throw new Exception("Bucket does not exist.");
            }
        }

        public List<string> GetUserSubscriptionsByBucket(Guid bucketId)
        {

            return this.serviceBusActions.GetSubscriptionInfoListForTopic(bucketId.ToString());
        }
    }
}
