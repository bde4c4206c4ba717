/*
 * Manages Service Bus topics and subscriptions for an integration client, and keeps that client's
 * settings in the current user's registry. ServiceBusActions reads a connection string once from
 * SecureParamsSingleton and builds one NamespaceManager, which it uses to check, create and delete
 * topics and subscriptions. It also sends string messages to a topic whose path is a bucket GUID.
 * CreateSubscription attaches MessageCallback to a subscription named by the client ID, and each
 * incoming comma-separated message is validated before it reaches the caller's callback.
 * RegistryActions stores named values under one HKEY_CURRENT_USER subkey and resolves stored
 * bucket GUIDs to buckets through TableActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IntegrationAPI.Model;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace IntegrationAPI.Actions
{
    /// <summary>
    /// Uses clientID as the subscription name on every topic it subscribes to, so each client gets
    /// its own copy of every topic message.
    /// </summary>
    public class ServiceBusActions
    {
        /// <summary>
        /// Holds every client opened by CreateSubscription. A second call for the same topic adds
        /// another client.
        /// </summary>
        List<SubscriptionClient> subscriptionClientList;
        NamespaceManager namespaceManager;
        /// <summary>
        /// Public and read on each message by MessageCallback, so a callback assigned after
        /// construction takes effect for later messages.
        /// </summary>
        public Action<string> callback;
        string clientID;
        /// <summary>
        /// When true, four-token messages whose last token equals clientID are dropped in
        /// MessageCallback.
        /// </summary>
        bool ignoreMessageFromOwnSubscriptionId;
        string connectionString;

        public ServiceBusActions(string clientID, Action<string> aCallback, bool ignoreMessageFromOwnSubscriptionId)
        {
            connectionString = SecureParamsSingleton.Instance.CyveTro["ServiceBus"];
            
            // A callback without a clientID is rejected, because CreateSubscription needs clientID
            // as the subscription name. A null callback with a clientID is allowed; such an
            // instance can manage topics and send, but cannot subscribe.
            if (aCallback != null && clientID == null)
            {
                throw (new Exception("Error in service bus action's constructor. Call back is assigned without a subscription Id."));
            }

            subscriptionClientList = new List<SubscriptionClient>();
            namespaceManager = NamespaceManager.CreateFromConnectionString(connectionString);
            callback = aCallback;
            this.clientID = clientID;
            this.ignoreMessageFromOwnSubscriptionId = ignoreMessageFromOwnSubscriptionId;
        }

        #region Topic actions
        /// <summary>
        /// Returns false without throwing when the topic already exists, and true once it is
        /// created. A creation failure is logged and rethrown, unlike DeleteTopic, which returns
        /// false on failure.
        /// </summary>
        public bool CreateTopic(string topicID)
        {
            if (namespaceManager.TopicExists(topicID))
            {
                Logger.LogInfo("Could not add bucket(Topic): " + topicID + " because it already exists.");
                return false;
            }

            try
            {
                namespaceManager.CreateTopic(topicID);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to add bucket(Topic): " + topicID, e);
                throw e;
            }            
        }

        /// <summary>
        /// Returns false both when the topic is missing and when deletion throws, so callers cannot
        /// tell the two cases apart by the result.
        /// </summary>
        public bool DeleteTopic(string TopicID)
        {
            if (!namespaceManager.TopicExists(TopicID))
            {
                Logger.LogError("Unable to delete bucket(Topic): " + TopicID + " because it does not exist.", null);
                return false;
            }

            try
            {
                namespaceManager.DeleteTopic(TopicID);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to delete bucket(Topic): " + TopicID, e);
                return false;
            }
        }

        /// <summary>
        /// bucketGuid is used directly as the topic path. A new TopicClient is opened for each
        /// message and closed after the send.
        /// </summary>
        internal void SendMessage(string bucketGuid, string messageContent)
        {
            TopicClient topicClient = TopicClient.CreateFromConnectionString(connectionString, bucketGuid);
            topicClient.Send(new BrokeredMessage(messageContent));
            
            topicClient.Close();
        }

        #endregion

        #region subscription actions
        /// <summary>
        /// Returns false for a missing subscription or a failed delete. Only the failure case is
        /// logged as an error.
        /// </summary>
        public bool DeleteSubscription(string TopicID, string SubscriptionID)
        {
            if (!namespaceManager.SubscriptionExists(TopicID, SubscriptionID))
            {
                Logger.LogInfo("Unable to delete bucket " + TopicID + " subscription: " + SubscriptionID + " because it does not exist.");
                return false;
            }

            try
            {
                namespaceManager.DeleteSubscription(TopicID, SubscriptionID);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to delete bucket " + TopicID + " subscription: " + SubscriptionID, e);
                return false;
            }
        }        
        
        /// <summary>
        /// Builds display names from subscription names by dropping the text before the first
        /// underscore and joining the rest with spaces. For example, "abc_John_Smith" becomes "
        /// John Smith", with a leading space that is kept. Names without an underscore, or with
        /// only empty parts after it, are left out.
        /// </summary>
        public List<string> GetSubscriptionInfoListForTopic(string topicId)
        {
            
            List<string> subscriptionInfoList = new List<string>();
            List<Microsoft.ServiceBus.Messaging.SubscriptionDescription> sds = namespaceManager.GetSubscriptions(topicId).ToList();
            
            foreach (Microsoft.ServiceBus.Messaging.SubscriptionDescription sd in sds)
            {
                string subscriptionInfoUserName = "";

                List<string> tokenList = sd.Name.Split(new char[] { '_' }).ToList();
                if (tokenList.Count > 1)
                {
                    tokenList.RemoveAt(0);
                    foreach (string token in tokenList)
                    {
                        subscriptionInfoUserName += " " + token;
                    }
                }

                if (subscriptionInfoUserName.Trim().Length > 0)
                {
                    subscriptionInfoList.Add(subscriptionInfoUserName);
                }
            }            
            return subscriptionInfoList;
        }      

        /// <summary>
        /// Throws when no callback is set. Otherwise it returns true whenever it gets past the
        /// checks, including when the topic does not exist and no client is attached; false comes
        /// only from a failed delete in that branch.
        /// </summary>
        public bool CreateSubscription(string topicId)
        {
            Logger.LogInfo("Creating subscription for topic Id: " + topicId);

            if (callback != null)
            {
                

                // For a missing topic, it only tries to remove a subscription named clientID and
                // registers no receiver.
                if (!namespaceManager.TopicExists(topicId))
                {
                    try
                    {
                        namespaceManager.DeleteSubscription(topicId, clientID);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Unable to delete subscription for bucketGuid: " + topicId + " Subscription: " + clientID + " Error: " + e.Message, null);
                        return false;
                    }
                }
                else
                {
                    // The subscription is created only if absent, so repeated calls reuse the same
                    // server-side subscription.
                    if (!namespaceManager.SubscriptionExists(topicId, clientID))
                    {
                        namespaceManager.CreateSubscription(topicId, clientID);
                        Logger.LogInfo("Subscription doesn't exist, Created subscription - Topic:" + topicId + " Subscription: " + clientID);
                    }
                    else
                    {
                        Logger.LogInfo("Subscription already exists - Topic:" + topicId + " Subscription: " + clientID);
                    }

                    var subscriptionClient = SubscriptionClient.CreateFromConnectionString(connectionString, topicId, clientID);

                    // Registers MessageCallback as the message pump, so received messages arrive
                    // on the library's callback threads rather than on the caller's thread.
                    subscriptionClient.OnMessage(MessageCallback);
                    subscriptionClientList.Add(subscriptionClient);
                }
                return true;
            }
            else
            {
                throw (new Exception("Create Subscription was called when no callback is assigned."));
            }

        }
        #endregion

        /// <summary>
        /// Accepts two shapes. The first is the single token "RefreshSubscriptions". The second is
        /// four comma-separated tokens, "Action,bucketGuid,fileGuid,senderId", where Action is
        /// BucketUpdated, BucketDeleted or FileUploaded and both middle tokens parse as GUIDs. The
        /// fourth token is not checked here. Every failed check is logged, so one message can log
        /// several errors.
        /// </summary>
        bool ValidateMessage(string messageBody)
        {
            string[] tokenList = messageBody.Split(new char[] { ',' });
            bool valid = true;

            if (tokenList.Length > 0)
            {

                // Any other single token fails. For example, "BucketUpdated" alone is rejected.
                if (tokenList.Length == 1)
                {
                    if (tokenList[0] != "RefreshSubscriptions")
                    {
                        valid = false;
                        Logger.LogError("Invalid message received. MessageBody: " + messageBody, null);
                    }
                }
                else if (tokenList.Length == 4)
                {
                    if (tokenList[0] != "BucketUpdated" && tokenList[0] != "BucketDeleted" && tokenList[0] != "FileUploaded")
                    {
                        valid = false;
                        Logger.LogError("Invalid message received - Invalid Action. MessageBody: " + messageBody, null);
                    }

                    // Guid.TryParse accepts the common GUID text formats, with or without braces
                    // and hyphens.
                    Guid guid;
                    if (!Guid.TryParse(tokenList[1], out guid))
                    {
                        valid = false;
                        Logger.LogError("Invalid message received - Bucket Guid check failed. MessageBody: " + messageBody, null);
                    }

                    if (tokenList.Length > 2 && !Guid.TryParse(tokenList[2], out guid))
                    {
                        valid = false;
                        Logger.LogError("Invalid message received - File Guid check failed. MessageBody: " + messageBody, null);
                    }
                }
                else
                {
                    valid = false;
                    Logger.LogError("Invalid message received - 4 tokens expected, got " + tokenList.Length + ". MessageBody: " + messageBody, null);
                }
            }
            else //no parameters sent
            {
                valid = false;
                Logger.LogError("Invalid message received. Message body was empty.", null);
            }

            return valid;
        }

        /// <summary>
        /// Only validated messages reach the callback. Complete is called only after the callback
        /// returns, for the four-token and refresh shapes. Invalid messages, self-sent messages
        /// that are ignored, and messages that arrive while callback is null return without calling
        /// Complete.
        /// </summary>
        public void MessageCallback(BrokeredMessage brokeredMessage)
        {
            Logger.LogInfo("Message Received.");

            string messageBody = brokeredMessage.GetBody<String>();

            if (ValidateMessage(messageBody))
            {
                if (callback != null)
                {
                    // Splits again because ValidateMessage returns only a flag. The token count
                    // picks which message shape is being handled.
                    string[] tokenList = messageBody.Split(new char[] { ',' });

                    if (tokenList.Length == 4 )
                    {
                        //check if the message is from the same user that called it
                        if (ignoreMessageFromOwnSubscriptionId && (tokenList[3] == clientID) )
                        {
                            Logger.LogInfo("Message was ignored because it was generated by the same subscription Id and flag (ignoreMessagesFromClientID) was not set to show self messages.");
                            return;
                        }

                        Logger.LogInfo("Message consumed and call back invoked.");
                        // The callback receives the whole raw message body, not the parsed tokens.
                        // If it throws, Complete on the next line is not reached.
                        callback(messageBody);
                        brokeredMessage.Complete();
                    }
                    else if (tokenList.Length == 1 && messageBody == "RefreshSubscriptions")
                    {
                        Logger.LogInfo("Message consumed and call back invoked.");
                        callback(messageBody);
                        brokeredMessage.Complete();
                    }
                }
                else
                {
                    Logger.LogInfo("Message received but was discarded because no callback was assigned. Message Body = " + messageBody);
                }
            }
            else
            {
                Logger.LogInfo("Validation of recieved message failed. Message Body = " + messageBody);
            }
        }

        public bool TopicExists(string topicId)
        {
            return namespaceManager.TopicExists(topicId);
        }
    }

    /// <summary>
    /// Every property and method reads or writes the same open subkey, which the constructor opens
    /// for writing or creates.
    /// </summary>
    public class RegistryActions
    {

        Microsoft.Win32.RegistryKey registryKey;

        public string LastBucketGuid
        {
            // Missing values read as an empty string.
            get { return (string)registryKey.GetValue(REGISTRY_KEY_LAST_BUCKETGUID, ""); }
            set { registryKey.SetValue(REGISTRY_KEY_LAST_BUCKETGUID, value); }
        }

        public string LastFileGuid
        {
            get { return (string)registryKey.GetValue(REGISTRY_KEY_LAST_FILEGUID, ""); }
            set { registryKey.SetValue(REGISTRY_KEY_LAST_FILEGUID, value); }
        }        

        public string RegistryGuidCSV
        {
            get { return (string)registryKey.GetValue(REGISTRY_KEY_SYNCHRO_BUCKETS, ""); }
            // Stores the value passed in as a single registry string. Readers such as GetBuckets
            // expect comma-separated entries.
            set { registryKey.SetValue(REGISTRY_KEY_SYNCHRO_BUCKETS, string.Join(",", value)); }
        }

        public bool RegistryNotificationsActive
        {
            // Defaults to true when the value is absent. RegistryKey.SetValue stores a bool as the
            // string "True" or "False", which Convert.ToBoolean parses back.
            get { return Convert.ToBoolean(registryKey.GetValue(REGISTRY_KEY_NOTIFICATIONS_ACTIVE, true)); }
            set { registryKey.SetValue(REGISTRY_KEY_NOTIFICATIONS_ACTIVE, value); }
        }

        public bool BucketsChangedFlag
        {
            // Also defaults to true when absent, so a fresh registry reports that the buckets have
            // changed.
            get { return Convert.ToBoolean(registryKey.GetValue(REGISTRY_KEY_BUCKETS_CHANGED, true)); }
            set { registryKey.SetValue(REGISTRY_KEY_BUCKETS_CHANGED, value); }
        }

        public string DefaultName
        {
            get { return GetDefaultFullNameFromRegistry(); }
            set { SetDefaultFullNameToRegistry(value); }
        }

        /// <summary>
        /// Value names under the subkey. REGISTRY_KEY_SYNCHRO_BUCKETS holds comma-separated
        /// entries, each a bucket GUID optionally followed by "_" and more text.
        /// </summary>
        private string REGISTRY_KEY_SYNCHRO_BUCKETS = "SynchroSubscribedBuckets";
        private string REGISTRY_KEY_CLIENT_GUID = "ClientGUID";
        private string REGISTRY_KEY_DEFAULT_NAME = "Name";
        private string REGISTRY_KEY_NOTIFICATIONS_ACTIVE = "NotificationsActive";
        private string REGISTRY_KEY_BUCKETS_CHANGED = "BucketsChanged";
        private string REGISTRY_KEY_LAST_BUCKETGUID = "LastBucket";
        private string REGISTRY_KEY_LAST_FILEGUID = "LastFile";

        public RegistryActions()
        {
            // Opens the subkey writable, creating it if it is absent, so the property setters can
            // write without further checks.
            registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Syrolio\SynchroATMSIntegration", true);
            if (registryKey == null)
            {
                registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Syrolio\SynchroATMSIntegration");
            }
        }

        /// <summary>
        /// Reads the comma-separated bucket list and keeps each entry's text before the first
        /// underscore. For example, "g1_x,g2" gives keys g1 and g2, which are then looked up with
        /// TableActions.GetBucketsByGuidList. An empty value gives an empty key list, and registry
        /// read errors are logged and rethrown.
        /// </summary>
        public List<IntegrationBucket> GetBuckets()
        {
            List<string> registryList;
            try
            {
                string registryString = (string)registryKey.GetValue(REGISTRY_KEY_SYNCHRO_BUCKETS, "");

                if (registryString.Length > 0)
                {
                    registryList = new List<string>(registryString.Split(new char[] { ',' }));
                }
                else
                {
                    registryList = new List<string>();
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error in reading registry for buckets ", e);
                throw e;
            }            

            //Get the subscribed buckets
            List<string> bucketKeys = new List<string>();
            foreach (string keyString in registryList)
            {
                string[] tokenList = keyString.Split(new char[] { '_' });
                bucketKeys.Add(tokenList[0]);
            }
            
            return new TableActions().GetBucketsByGuidList(bucketKeys);
        }

        /// <summary>
        /// Creates a client GUID on first use and saves it, so later calls and later runs return
        /// the same ID. If saving fails, it returns an empty string and a new GUID is tried on the
        /// next call.
        /// </summary>
        public string GetClientId()
        {
            string clientId = (string)registryKey.GetValue(REGISTRY_KEY_CLIENT_GUID, "");
            if (clientId == "")
            {
                try
                {
                    clientId = Guid.NewGuid().ToString();
                    registryKey.SetValue(REGISTRY_KEY_CLIENT_GUID, clientId);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception while setting client GUID registry key", e);
                    return "";
                }
            }

            return clientId; 
        }

        /// <summary>
        /// Returns an empty string when no name has been saved yet. The DefaultName property
        /// forwards to this method and to its setter.
        /// </summary>
        public string GetDefaultFullNameFromRegistry()
        {
            return (string)registryKey.GetValue(REGISTRY_KEY_DEFAULT_NAME, "");
        }

        public void SetDefaultFullNameToRegistry(string fullName)
        {
            registryKey.SetValue(REGISTRY_KEY_DEFAULT_NAME, fullName);
        }


    }
}
