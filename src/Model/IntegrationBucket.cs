using System;
using Newtonsoft.Json;

namespace IntegrationAPI.Model
{
    /// <summary>
    /// Bucket "Header" object: the exchange place shared by an ATMS and its SYNCHRO users.
    /// </summary>
    public class IntegrationBucket
    {
        public IntegrationBucket(string ATMSAgencyID, string ATMSName, string ExchangeFolderName)
        {
            this.Id = Guid.NewGuid();
            this.ATMSAgencyID = ATMSAgencyID;
            this.ATMSName = ATMSName;
            this.ExchangeFolderName = ExchangeFolderName;
        } //IntegrationBucket with a randomly created Bucket GUID

        public IntegrationBucket(string bucketGuid)
        {
            this.Id = Guid.Parse(bucketGuid);
        } //IntegrationBucket to manage a bucket already in the cloud

        public IntegrationBucket()
        {
        } //IntegrationBucket

        /// <summary>
        /// GUID given to the bucket at the time it is created.
        /// </summary>
        public Guid Id { get; set; }

        public string ATMSAgencyID { get; set; }
        public string ATMSName { get; set; }
        public string ExchangeFolderName { get; set; }

        /// <summary>
        /// Comma separated e-mails of the SYNCHRO users the bucket was sent to.
        /// </summary>
        public string Emails { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        } //ToString
    } //class IntegrationBucket
} //namespace
