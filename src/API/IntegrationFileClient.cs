using IntegrationAPI.Model;

namespace IntegrationAPI.API
{
    /// <summary>
    /// Integration API Client Test Application AKA "ATMS Management"
    /// Integration FileInfo class to help the app better manage files it gets 
    /// back from the cloud. 
    /// </summary>
    public class IntegrationFileClient : IntegrationFile
    {
        private string ClientID;
        public IntegrationFileClient(IntegrationFile file): base(file.Id) {
            this.CopyPropertiesFrom(file);
        } //IntegrationFileC

        /// <summary>
        /// To prevent Sync. in Cloud App needing the ClientID and ClientGUID, 
        /// it calls this when it downloads FileInfo so this class can compare that
        /// client ID to the FileInfo sender ID (which the cloud always knows
        /// and can set matching the Client ID on each client download)
        /// </summary>
        public void SetMyClientID(string aClientId)
        {
            this.ClientID = aClientId;
        }

        /// <summary>
        /// Used to disable both UX controls in the sample Integration cloud App
        /// allowing editing changes to the FileInfo/ "Properties" file uploaded by this instance
        /// of a Synchro cloud App.
        /// </summary>
        public bool UploadedByMe
        {
            get
            {
                return this.ClientID == this.CreatedById;
            }
        } //UploadedByMe
    } //class IntegrationFileClient
} //namespace
