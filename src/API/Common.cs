using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;
using log4net.Config;
using IntegrationAPI.Actions;
using IntegrationAPI.Model;
using System.Net;
using System.Net.Cache;
using System.IO;

namespace IntegrationAPI.API
{
    /// <summary>
    /// Contains base methods that control buckets and files.
    /// This class is the base class that Synchro and the ATMS classes inherit from.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// The max number of buckets that one ATMS is allowed to have on ATMS.now.
        /// </summary>
        protected readonly int MAXIMUM_NUMBER_OF_BUCKETS = 2000;

        #region protected properties

        /// <summary>
        /// Public and static, so every instance and every caller in the process shares and can
        /// change this one value.
        /// </summary>
        public static string uriRefreshSubscriptions = "http://localhost:80/atmsIntegrationRefreshSubscriptions/";

        /// <summary>
        /// <inheritdoc cref="RegistryActions"/>
        /// </summary>
        protected RegistryActions registryActions;

        /// <summary>
        /// <inheritdoc cref="TableActions"/>
        /// </summary>
        protected TableActions tableActions;

        /// <summary>
        /// <inheritdoc cref="ServiceBusActions"/>
        /// </summary>
        protected ServiceBusActions serviceBusActions;

        /// <summary>
        /// <inheritdoc cref="BlobActions"/>
        /// </summary>
        protected BlobActions blobActions;

        public DateTime start;
        #endregion

        #region Public members
        /// <summary>
        /// The ATMS Agency ID used with this instance (not used with the Synchro class).
        /// This is the same as the ATMSAgencyID sent in the CreateBucket message body.
        /// </summary>
        public string clientId;

        /// <summary>
        /// Sent as the sender id in upload log lines and as the last field of the FileUploaded
        /// service bus message.
        /// </summary>
        public string subscriptionId;
        #endregion

        #region Constant members

        /// <summary>
        /// Error prefix that is sent in error messages in the API.
        /// </summary>
        public static readonly string ErrorPrefix = "Error: ";

        /// <summary>
        /// The 15 minutes in this text must match the threshold passed to
        /// DoesSystemClockDriftExceedThreshold in CreateServices.
        /// </summary>
        public static readonly string ExceptionMessageSystemClockDriftExceedsThreshold = ErrorPrefix + "The system clock has drifted more than 15 minutes. Please update the System clock to proceed.";

        public static readonly string ExceptionMessageCannotConnet = ErrorPrefix + "Cannot connect to Syrolio cloud services.";

        public static readonly string ExceptionMessageRegistryPermissionsDenied = ErrorPrefix + "User does not have permissions to access the registry.";

        public static readonly string ExceptionMessageUploadBucketDoesntExist = ErrorPrefix + "Bucket that you are trying to upload the file to does not exist.";

        public static readonly string ExceptionMessageMaxBucketsReached = ErrorPrefix + "You have reached the maximum number of buckets that can be subscribed to. Please delete existing buckets before proceeding.";

        public static readonly string ExceptionMessageNameLengthMax = ErrorPrefix + "The length of your name cannot exceed 40 characters total.";

        public static readonly string ExceptionMessageSubscribeBucketDoesntExist = ErrorPrefix + "The bucket that you are trying to subscribe to does not exist.";
        #endregion

        #region Constructor Methods

        /// <summary>
        /// Creates the API.
        /// </summary>
        public Common()
        {
            // Can throw: clock drift over the limit, or a failure creating the table or blob
            // services, aborts construction.
            CreateServices();
        }
        /// <summary>
        /// Creates the API with the configuration file path.
        /// </summary>
        /// <param name="configFilePath">The file path of the log4net configuration.</param>
        public Common(string configFilePath)
        {
            // Logging is configured before CreateServices so that its log lines go to the
            // configured repository.
            InitConfigFromFilepath(configFilePath);
            CreateServices();
        }

        /// <summary>
        /// This method is used to configure the logger with UTC times. 
        /// The config file must be setup for this to work properly.
        /// </summary>
        /// <param name="configFilePath"></param>
        public void InitConfigFromFilepath(string configFilePath)
        {

            // Only the first configuration in the process takes effect, so a later instance with a
            // different path is ignored. If the file does not exist, logging silently stays
            // unconfigured.
            if (!LogManager.GetRepository().Configured)
            {
                var file = new System.IO.FileInfo(configFilePath);
                if (file.Exists)
                {
                    XmlConfigurator.Configure(file);
                }
            }
        }
        #endregion

        /// <summary>
        /// Initializes the table and blob actions.
        /// </summary>
        private void CreateServices()
        {
            Logger.LogInfo("Instance created for Common API class.");
            // Checked before any service is created. If the time server cannot be reached,
            // GetUTCTimeFromNIST returns local time, so the drift is near zero and this check
            // passes.
            if (DoesSystemClockDriftExceedThreshold(15))
            {
                Logger.LogError(ExceptionMessageSystemClockDriftExceedsThreshold);
                throw new Exception(ExceptionMessageSystemClockDriftExceedsThreshold);
            }

            try
            {
                tableActions = new TableActions();
            }
            catch (Exception e)
            {
                // The cause is logged here, but the thrown exception carries only the generic
                // connection message.
                Logger.LogError("Could not connect to Syrolio cloud Table Actions service.", e);
                throw new Exception(ExceptionMessageCannotConnet);
            }

            try
            {
                blobActions = BlobActions.GetInstance();
            }
            catch (Exception e)
            {
                Logger.LogError("Could not connect to Syrolio cloud Blob Actions service.", e);
                throw new Exception(ExceptionMessageCannotConnet);
            }

            Logger.LogInfo("Instance of tableActions created.");
        }

        /// <summary>
        /// Checks whether the local UTC clock differs from the NIST time by more than the given number of minutes.
        /// </summary>
        /// <param name="thresholdInMinutes">The allowed drift in minutes.</param>
        /// <returns>Bool - Whether or not the drift exceeds the threshold.</returns>
        private bool DoesSystemClockDriftExceedThreshold(double thresholdInMinutes = 15)
        {
            // Math.Abs makes a clock that is ahead and one that is behind count the same. A local
            // clock 16 minutes off either way gives 16 > 15, which is true. Exactly 15 minutes
            // does not exceed.
            return Math.Abs(GetUTCTimeFromNIST().Subtract(DateTime.UtcNow).TotalMinutes) > thresholdInMinutes;
        }

        /// <summary>
        /// Gets the current UTC time from the NIST time server. Falls back to the local UTC time on failure.
        /// </summary>
        /// <returns>DateTime - The UTC time.</returns>
        private DateTime GetUTCTimeFromNIST()
        {
            try
            {
                DateTime utcTime = DateTime.UtcNow;
                // ServicePointManager is process-wide, so this replaces the allowed protocols for
                // every later request in the process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The NistUrl app setting, when present, overrides the default address.
                var request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["NistUrl"] ?? "https://nist.time.gov/actualtime.cgi");
                request.Method = "GET";
                // A timeout after 4000 ms throws and ends in the catch, which falls back to local
                // time.
                request.Timeout = 4000;
                request.Accept = "text/html, application/xhtml+xml, */*";
                request.UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)";
                request.ContentType = "application/x-www-form-urlencoded";
                // Bypasses caches so a stored, stale time is never read.
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                var response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    // The time="..." value is divided by 1000 and then added as milliseconds, so
                    // it is read as microseconds since 1970. For example, 1700000000000000 gives
                    // 1700000000000 ms. A missing or non-numeric value makes Convert.ToInt64
                    // throw, which also ends in the catch.
                    double milliseconds = Convert.ToInt64(Regex.Match(content, "(?<=\\btime=\")[^\"]*").Value) / 1000d;
                    utcTime = new DateTime(1970, 1, 1).AddMilliseconds(milliseconds);
                }
                else
                {
                    // With a non-OK status, utcTime keeps the local UtcNow taken above, so the
                    // drift check sees no drift.
                    Logger.LogError("Error in Getting UTC from NIST server. response status Code not HttpStatusCode.OK");
                }
                response.Close();
                return utcTime;
            }
            catch (Exception e)
            {
                Logger.LogError("Exception in Getting UTC from NIST server. Exception Message: " + e.Message + ", Inner: " + e.InnerException);
                // Any failure yields local time, so an unreachable time server never blocks
                // construction.
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Gets all the Integration files for the current bucket. On the API side,
        /// there is not really a difference between a File and an IntegrationFile. Both
        /// classes are serialized to be the same when transmitting data over the cloud.
        /// </summary>
        /// <param name="bucket">IntegrationAPI.Model.IntegrationBucket - The bucket to get the files for.</param>
        /// <returns>List<IntegrationAPI.Model.IntegrationFile> - The collection of files in the bucket.</returns>
        public List<IntegrationFile> GetFiles(IntegrationBucket bucket)
        {
            Logger.LogInfo("Common.GetFiles called for Bucket Id = " + bucket.Id.ToString());
            return tableActions.GetFilesForBucket(bucket);
        }

        /// <summary>
        /// Returns the file with the updated data (the mapped xml).
        /// </summary>
        /// <param name="file">IntegrationAPI.Model.IntegrationFile - The file in which to get the data for.</param>
        /// <returns>IntegrationAPI.Model.IntegrationFile - The file with the data.</returns>
        public IntegrationFile GetFileData(IntegrationFile file)
        {
            Logger.LogInfo("Common.GetFileData called for File Id = " + file.Id.ToString());
            return tableActions.GetFileData(file);
        }

        /// <summary>
        /// Deletes the file within the bucket. This deletes both the file entity and the file blob.
        /// </summary>
        /// <param name="file">IntegrationAPI.Model.IntegrationFile - The file in which to get the data for.</param>
        /// <returns>Bool - Whether or not the file deletion was a success.</returns>
        public Boolean DeleteFile(IntegrationFile file)
        {
            Logger.LogInfo("Common.DeleteFile called for File Id = " + file.Id.ToString());
            return tableActions.DeleteFile(file);
        }

        /// <summary>
        /// Uploads the file to the server and the provided bucket.
        /// </summary>
        /// <param name="file">IntegrationAPI.Model.IntegrationFile - The file in which to get the data for.</param>
        /// <param name="bucket">IntegrationAPI.Model.IntegrationBucket - The bucket that the file is getting uploaded to.</param>
        /// <returns>Bool - Whether or not the file upload was a success.</returns>
        protected Boolean UploadFile(IntegrationFile file, IntegrationBucket bucket)
        {
            Logger.LogInfo("Common.UploadFile called for File Id = " + file.Id.ToString() + " to Bucket, Id = " + bucket.Id.ToString() + " From Client Id = " + subscriptionId);
            //Ensure that the bucket that we are uploading the file to exists
            if(!tableActions.DoesBucketExist(bucket))
            {
                Logger.LogError(ExceptionMessageUploadBucketDoesntExist);
                throw new Exception(ExceptionMessageUploadBucketDoesntExist);
            }

            //FileEntityBlobData is data (the mapped xml) and the FileEntity (name, type, etc..) combined.
            var fileEntityBlobData = new FileEntityBlobData(file, bucket);

            //Upload the file to the server here.
            Boolean uploaded = tableActions.UploadFileEntity(fileEntityBlobData);

            //If the file was succesfully uploaded, then send a service bus message
            if(uploaded)
            {
                // Sent only after the entity upload succeeded. The payload is the comma-joined
                // fields FileUploaded, bucket id, row key and subscriptionId, in that order.
                serviceBusActions.SendMessage(bucket.Id.ToString(), "FileUploaded," + bucket.Id.ToString() + "," + fileEntityBlobData.RowKey + "," + subscriptionId);
                Logger.LogInfo("Successfully uploaded file, Id = " + file.Id.ToString() + " to Bucket, Id " + bucket.Id.ToString());
            }
            else
            {
                Logger.LogError("Could not upload file, Id = " + file.Id.ToString() + " to Bucket, Id " + bucket.Id.ToString());
            }
            // A failed upload is reported only by returning false, not by throwing, so callers
            // must check the result.
            return uploaded;
        }

        /// <summary>
        /// <inheritdoc cref="TableActions.GetFileByGuid"/>
        /// </summary>
        public IntegrationFile GetFileByGuid(string fileId)
        {
            return tableActions.GetFileByGuid(fileId);
        }

        /// <summary>
        /// Checks to see if the bucket exists in the Table Actions
        /// </summary>
        /// <param name="bucketId"></param>
        /// <returns></returns>
        public bool BucketExists(Guid bucketId)
        {
            // The Guid is passed in its default hyphenated string form.
            return tableActions.DoesBucketExist(bucketId.ToString());
        }

        /// <summary>
        /// Checks to see if the file exists in the Table Actions
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public bool FileExists(Guid fileId)
        {
            return tableActions.DoesFileExist(fileId.ToString());
        }

        /// <summary>
        /// Gets the file info for the file that corresponds with the fileId and bucketId and returns just the fileInfo.
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="bucketId"></param>
        /// <returns></returns>
        public Model.FileInfo GetFileInfo(Guid fileId, Guid bucketId)
        {
            // The fileId(the table entity RowKey value) for the file entity we retrieve from the server.
            IntegrationFile file = new IntegrationFile(fileId);
            // The bucketId(the table entity PartitionKey value) for the file entity we retrieve from the server.
            file.BucketID = bucketId;
            //Now that the FileEntity is loaded and has the proper BucketID, we can get the actual data part of the file
            //with another call to the table storage service.
            file = GetFileData(file);
            //Returns the FileInfo (id, name, type, created by, etc..) from the file.
            return new Model.FileInfo(file);
        }
    }
}
