using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationAPI.Actions;
using IntegrationAPI.Model;

//NOTE: These namespace changes are made to avoid IntegrationAPI.Model. prefix on all calls through-out this entire library.
using Bucket = IntegrationAPI.Model.IntegrationBucket;
using File = IntegrationAPI.Model.IntegrationFile;

namespace IntegrationAPI.API
{
    /// <summary>
    /// The Synchro implements access to Integration logic.
    /// </summary>
    public class Synchro : Common
    {
        private Action<string> callback;

        /// <summary>
        /// Shared by both constructors. Registry access must exist before the client id can be
        /// read, and the Service Bus connection needs that id, so the order of these steps is
        /// fixed. Any failure ends construction with an exception.
        /// </summary>
        private void CreateServices(Action<string> aCallback)
        {
            Logger.LogInfo("Creating Synchro Instance with Callback = " + (aCallback != null ? aCallback.Method.Name : " not assigned."));
            this.callback = aCallback;

            try { 
                registryActions = new RegistryActions();
            } catch(Exception exc)
            { 
                // The failure is logged before it is rethrown, so it is recorded even if the
                // caller swallows it.
                Logger.LogError("Could not create Registry Actions.", exc);
                throw exc;
            }

            clientId = registryActions.GetClientId();
            // The subscription id is always the client id, so each client has one subscription per
            // bucket.
            subscriptionId = clientId;

            try
            {
                serviceBusActions = new ServiceBusActions(clientId, aCallback, true);
            }
            catch (System.Exception exc)
            {
                // The caller only gets a generic exception carrying ExceptionMessageCannotConnet;
                // the underlying cause is kept in this log entry alone.
                Logger.LogError("Could not connect to Syrolio cloud Service Bus Actions service.", exc);
                throw new System.Exception(ExceptionMessageCannotConnet);
            }

            Logger.LogInfo("RegistryActions and ServiceBusActions objects created within Synchro instance");

            // With no callback there is nobody to notify, so no subscriptions are created at
            // start-up.
            if (aCallback != null)
                CreateSubscriptions();
        }

        /// <summary>
        /// To support testing on VM where no study path default can be figured out this constructor must be called.
        /// File path must be somewhere in config file (recommend Params.txt)
        /// </summary>
        /// <param name="aCallback"></param>
        /// <param name="configFilePath"></param>
        public Synchro(Action<string> aCallback, string configFilePath) : base(configFilePath)
        {
            CreateServices(aCallback);
        }

        public Synchro(Action<string> aCallback)
        {
            CreateServices(aCallback);
        }

        /// <summary>
        /// Makes sure the service bus can listen to all the current registered buckets to send messages
        /// To the local service
        /// </summary>
        public void CreateSubscriptions()
        {
            Logger.LogInfo("Creating subscriptions for each bucket");

            // A failed subscription is logged and the loop moves on to the next bucket; nothing is
            // thrown, so one bad bucket does not stop the rest.
            List<Bucket> buckets = registryActions.GetBuckets();
            foreach (Bucket bucket in buckets)
            {
                if (serviceBusActions.CreateSubscription(bucket.Id.ToString()))
                {
                    Logger.LogInfo("Successfully created subscription for bucket " + bucket.Id);
                }
                else
                {
                    Logger.LogError("Could not create subscription for bucket " + bucket.Id);
                }
            }

        } //CreateSubscriptions

        /// <summary>
        /// Registry/Setup Settings
        /// </summary>
        public string RegistryLastBucketGuid
        {
            get { return registryActions.LastBucketGuid; }
            set { registryActions.LastBucketGuid = value; }
        } //RegistryLastBucketGuid

        public string RegistryLastFileGuid
        {
            get { return registryActions.LastFileGuid; }
            set { registryActions.LastFileGuid = value; }
        } //RegistryLastFileGuid

        public bool RegistryNotificationsActive
        {
            get { return registryActions.RegistryNotificationsActive; }
            set { registryActions.RegistryNotificationsActive = value; }
        } //RegistryNotificationsActive

        public string GetFullNameForBucketFromRegistry(Guid bucketId)
        {
            //Get raw Registry Item in CSV form
            string[] items = registryActions.RegistryGuidCSV.Split(',');

            if (items.Length > 0)
            {
                //Lookup in CSV
                foreach (string item in items)
                {
                    if (item.Contains(bucketId.ToString()))
                    {
                        // Registry entries have the form "<guid>_<full name>". Splitting into at
                        // most two parts keeps underscores inside the name, so "<guid>_Main_St"
                        // gives "Main_St".
                        string[] vals = item.Split(new char[] { '_' }, 2);
                        return vals[1]; //Full name
                    }
                }
            }

            //No bucket match
            return "";
        } //GetFullNameForBucketFromRegistry

        /// <summary>
        /// Delegates to registry actions to retrieve all buckets
        /// </summary>
        /// <returns></returns>
        public List<Bucket> GetBuckets()
        {
            return registryActions.GetBuckets();
        }

        /// <summary>
        /// Uploads a file into the Synchro
        /// </summary>
        /// <param name="file"></param>
        /// <param name="bucket"></param>
        public new bool UploadFile(File file, Bucket bucket)
        {
            // "new" hides Common.UploadFile rather than overriding it, so these defaults apply
            // only when the call is made through a Synchro reference. This mutates the caller's
            // file object: an empty creator id becomes this client's id, and an empty creator name
            // becomes the name registered for the bucket.
            file.CreatedById = (file.CreatedById == null || file.CreatedById == "") ? clientId : file.CreatedById;
            file.CreatedByName = (file.CreatedByName == null || file.CreatedByName == "") ? GetFullNameForBucketFromRegistry(bucket.Id) : file.CreatedByName;
            // Always overwritten, even when the caller set a value.
            file.CreatedByApp = "Synchro";
            return (base.UploadFile(file, bucket));
        }

        public Bucket GetBucketByGuid (String bucketGuid)
        {
            // Surrounding whitespace is removed before lookup; a null GUID throws here.
            bucketGuid = bucketGuid.Trim();
            return tableActions.GetBucketByGuid(bucketGuid);
        }

        /// <summary>
        /// Adds a new bucket to the subscribedd buckets. If no callback was specified when creating the Synchro instance
        /// Then the Synchro will not create a subscription. If a call back is specified, the client application is
        /// Indicated that new subscriptions have been created (to allow applications to be written in procedural style vs. info driven
        /// </summary>
        /// <param name="bucketGuid"></param>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public bool SubscribeToBucket(String bucketGuid, String fullName)
        {
            bucketGuid = bucketGuid.Trim();
            // The bucket limit is checked before the name is validated, so a full registry is
            // reported even when the name is also too long.
            if (registryActions.GetBuckets().Count >= MAXIMUM_NUMBER_OF_BUCKETS)
                throw new Exception(ExceptionMessageMaxBucketsReached);

            // Names are limited to 40 characters. A null name passes this check and is replaced by
            // the default below.
            CustomContract.Requires<Exception>(fullName == null || fullName.Length <= 40, ExceptionMessageNameLengthMax);

            if (fullName == "" || fullName == null)
                fullName = registryActions.DefaultName; //Use local default name

            // Nothing is written to the registry unless the bucket exists in table storage;
            // otherwise the method returns false.
            if (tableActions.DoesBucketExist(bucketGuid))
            {
                string currRegistryText = registryActions.RegistryGuidCSV;
                // An empty CSV is handled separately because splitting an empty string yields one
                // empty element, which would leave a leading comma in the result.
                if (currRegistryText.Length > 0)
                {
                    //Hashset used to prevent duplicates
                    var setFromCurrRegistry = new HashSet<string>(currRegistryText.Split(','));
                    // Drops any earlier entry for this GUID, so subscribing again renames the
                    // bucket instead of adding a second entry. HashSet order is not defined, so
                    // entries may be rewritten in a different order.
                    setFromCurrRegistry.RemoveWhere(item => item.StartsWith(bucketGuid + "_"));
                    setFromCurrRegistry.Add(bucketGuid + "_" + fullName);
                    registryActions.RegistryGuidCSV = string.Join(",", setFromCurrRegistry.AsEnumerable());
                }
                else
                {
                    registryActions.RegistryGuidCSV = bucketGuid + "_" + fullName;
                }
                //Get registry to return buckets that have changed, required to reflect changes in the Registry
                registryActions.BucketsChangedFlag = true;

                //If not Callback was specified then the client application does not use a callback
                if (callback != null)
                {
                    // As in the constructor, a subscription is created only when a callback
                    // exists. The callback then fires so the client can refresh.
                    serviceBusActions.CreateSubscription(bucketGuid);

                    //Callback the client app
                    callback("RefreshSubscriptions");
                }

                return true;
            } else // No Bucket with matching GUID
            {
                return (false);
            }
        }

        /// <summary>
        /// Retrieves the GUIDs of all Files for a specific Bucket.
        /// </summary>
        /// <returns></returns>
        public string GetFilesForBucket(string bucketGuid)
        {
            Bucket bucket = new Bucket(bucketGuid);
            List<IntegrationFile> fileBufferList = GetFiles(bucket);
            List<string> fileGuids = new List<string>();

            foreach (IntegrationFile file in fileBufferList)
            {
                fileGuids.Add(file.Id.ToString());
            }

            // Comma-separated file ids; an empty string when the bucket has no files.
            return string.Join(",", fileGuids.ToArray());
        }

        /// <summary>
        /// Retrieves all data file from a single bucket.
        /// </summary>
        /// <param name="bucketGuid"></param>
        /// <returns></returns>
        public string GetFileDataForBucket(string bucketGuid)
        {
            // Guid.Parse throws FormatException when the text is not a GUID.
            Bucket bucket = new Bucket() { Id = Guid.Parse(bucketGuid) };
            List<File> fileBufferList = GetFiles(bucket);
            List<string> fileJsonList = new List<string>();

            foreach (File file in fileBufferList)
            {
                IntegrationFileClient ifc = new IntegrationFileClient(file);
                ifc.SetMyClientID(registryActions.GetClientId());
                fileJsonList.Add(ifc.ToString());
            }

            // A backtick separates the entries because each one is JSON, which contains commas.
            return string.Join("`", fileJsonList.ToArray());
        }
        internal string GetRegistryItemForBucketId(string bucketGuid, string[] bucketGuids)
        {
            foreach (string registeredBucketGuid in bucketGuids)
            {
                // Matches on a substring, so this returns the first "<guid>_<name>" entry
                // containing the GUID text.
                if (registeredBucketGuid.Contains(bucketGuid))
                {
                    return registeredBucketGuid;
                }
            }

            Logger.LogError("UnsubscribeFromBucket: Unable to unsubscribe from bucket, bucket not found in local cache.");
            return "";
        } //GetRegistryItemForBucketId
        public bool UnsubscribeFromBucket(string bucketGuid)
        {
            bucketGuid = bucketGuid.Trim();
            // Returns true whether or not the bucket was found; a miss is only logged.
            List<Bucket> registeredBuckets = registryActions.GetBuckets();
            bool bucketInBucketRegistry = false;
            foreach(Bucket currBucket in registeredBuckets)
            {
                // Removing from registeredBuckets inside this foreach is only valid because the
                // loop breaks right after; continuing the enumeration would throw
                // InvalidOperationException.
                if (currBucket.Id.ToString() == bucketGuid)
                {
                    bucketInBucketRegistry = true;
                    //Azure Service Bus Topic unsubscribe requires async task
                    serviceBusActions.DeleteSubscription(currBucket.Id.ToString(), this.clientId);

                    //remove from cached list of .Buckets
                    registeredBuckets.Remove(currBucket);

                    //remove from CSV local registry
                    String[] currRegistryBuckets = registryActions.RegistryGuidCSV.Split(',');

                    var currRegistryBucketsSet = new HashSet<string>(currRegistryBuckets);

                        string registryItemForBucketId = GetRegistryItemForBucketId(bucketGuid, currRegistryBuckets);
                        if (currRegistryBucketsSet.Contains(registryItemForBucketId))
                            currRegistryBucketsSet.Remove(registryItemForBucketId);

                    // The CSV is rebuilt from the set, so any duplicate entries are collapsed as
                    // well.
                    registryActions.RegistryGuidCSV = string.Join(",", currRegistryBucketsSet.AsEnumerable());
                        break;
                    }
                } //foreach bucket found

            if (!bucketInBucketRegistry)
            {
                Logger.LogError("UnsubscribeFromBucket: Unable to unsubscribe from bucket, bucket not found in local cache.");
            }
            return true;
        }

        /// <summary>
        /// Default name that will be used if no Full Name is used in the subscribe call.
        /// </summary>
        /// <param name="fullName"></param>
        public void SetDefaultFullName(String fullName)
        {
            registryActions.SetDefaultFullNameToRegistry(fullName);
        }

        public string GetDefaultFullName()
        {
            return registryActions.GetDefaultFullNameFromRegistry();
        }

        /// <summary>
        /// Retrieves all the files for all the buckets subscribed to.
        /// </summary>
        /// <returns></returns>
        public List<IntegrationFile> GetAllFiles()
        {
            // Files are collected bucket by bucket, in the order GetBuckets returns the buckets.
            List<IntegrationFile> allFiles = new List<File>();
            foreach (Bucket bucket in GetBuckets())
            {
                allFiles.AddRange(GetFiles(bucket));
            }
            return (allFiles);
        }

        /// <summary>
        /// For managing inbound Service Bus communications through a single Topic
        /// vs. having a topic added for each bucket.
        /// </summary>
        /// <param name="topicId"></param>
        public void CreateTopic(string topicId)
        {
            serviceBusActions.CreateTopic(topicId);
        } //CreateTopic

        public void CreateSubscription(string topicId)
        {
            serviceBusActions.CreateSubscription(topicId);
        } //CreateSubscription

    } //class Synchro
} //namespace
