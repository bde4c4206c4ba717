using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace IntegrationAPI.Model
{
    /// <summary>
    /// Bucket "Entity" object: PartitionKey is the ATMS agency id, RowKey the bucket id.
    /// </summary>
    class BucketEntity: TableEntity
    {
        public BucketEntity()
        {

        } //BucketEntity

        public BucketEntity(IntegrationBucket bucket)
        {
            this.PartitionKey = bucket.ATMSAgencyID;
            this.RowKey = bucket.Id.ToString();
            ATMSName = bucket.ATMSName;
            ExchangeFolderName = bucket.ExchangeFolderName;
            Emails = bucket.Emails;
        } //BucketEntity from IntegrationBucket

        public string ATMSName { get; set; }
        public string ExchangeFolderName { get; set; }
        public string Emails { get; set; }

        public IntegrationBucket ToBucket()
        {
            IntegrationBucket ret = new IntegrationBucket(RowKey);
            ret.ATMSAgencyID = PartitionKey;
            ret.ATMSName = ATMSName;
            ret.ExchangeFolderName = ExchangeFolderName;
            ret.Emails = Emails;
            return ret;
        } //ToBucket
    } //class BucketEntity
} //namespace
