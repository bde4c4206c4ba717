using System;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;

namespace IntegrationAPI.Model
{
    /// <summary>
    /// FileInfo "Entity" object
    /// </summary>
    class FileEntityBlobData: TableEntity
    {
        /// <summary>
        /// Max Azure Blob size is 64KB
        /// </summary>
        const int lengthLimit = 63999;

        public FileEntityBlobData()
        {

        } //FileEntity

        /// <summary>
        /// Keys are stored as given. ToFileHeaderOnly later parses both as GUIDs, so they must be
        /// GUID text.
        /// </summary>
        public FileEntityBlobData(string PartitionKey, string RowKey)
        {
            this.PartitionKey = PartitionKey;
            this.RowKey = RowKey;
        } //FileEntity

        /// <summary>
        /// Copies every metadata field. Data is copied only when it is non-empty, so an empty
        /// payload leaves Data unset.
        /// </summary>
        private void FromIntegrationFile(IntegrationFile file)
        {
            //FileInfo Metadata
            ATMSControllerID = file.ATMSControllerID;
            LastModified = file.LastModified;
            Active = file.Active;
            SynchroNodeID = file.SynchroNodeID;
            SynchroPatternLabel = file.SynchroPatternLabel;
            ATMSPatternLabel = file.ATMSPatternLabel;
            CreatedById = file.CreatedById;
            CreatedByName = file.CreatedByName;
            NoteInfo = file.NoteInfo;
            IntersectionName = file.IntersectionName;
            Latitude = file.Latitude;
            Longitude = file.Longitude;
            CreatedByApp = file.CreatedByApp;
            //FileInfo.Data as a string - if already JSON it can stay out that way all the time
            if (!string.IsNullOrEmpty(file.Data)) { this.Data = file.Data; }
            DataType = file.DataType;
        } //FromIntegrationFile

        /// <summary>
        /// The partition key is the bucket id and the row key is the file id, so a file id
        /// identifies at most one row per bucket. This overload takes the bucket from the argument
        /// and ignores file.BucketID.
        /// </summary>
        public FileEntityBlobData(IntegrationFile file, IntegrationBucket bucket)
        {
            //FileInfo Elements
            this.PartitionKey = bucket.Id.ToString();
            this.RowKey = file.Id.ToString();
            FromIntegrationFile(file);
        } //FileEntity from FileInfo with RowKey in given bucket

        /// <summary>
        /// FileEntity is created from FileInfo, with RowKey from FileInfo.Id, 
        /// and PartitionKey from FileInfo.BucketID.
        /// </summary>
        public FileEntityBlobData(IntegrationFile file)
        {
            this.PartitionKey = file.BucketID.ToString();
            this.RowKey = file.Id.ToString();
            FromIntegrationFile(file);
        } //FileEntity from FileInfo with RowKey in bucket from FileInfo.bucketId

        //FileInfo Data
        public string Data { get; set; }
        public string DataType { get; set; }

        //FileInfo Metadata
        public string ATMSControllerID { get; set; }
        public DateTime? LastModified { get; set; }

        public bool Active { get; set; }

        public string SynchroNodeID { get; set; }
        public string SynchroPatternLabel { get; set; }
        public string ATMSPatternLabel { get; set; }

        public string CreatedById { get; set; }
        public string CreatedByName { get; set; }
        public string NoteInfo { get; set; }
        public string IntersectionName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string CreatedByApp { get; set; }
        
        /// <summary>
        /// Rebuilds a file from the stored row without its payload: Data is always "", and the keys
        /// are parsed back into Id and BucketID.
        /// </summary>
        public IntegrationFile ToFileHeaderOnly()
        {
            IntegrationFile ret = new IntegrationFile(Guid.Parse(RowKey));
            //FileMetaData properties
            ret.Data = "";
            ret.DataType = DataType;
            ret.ATMSControllerID = this.ATMSControllerID;
            ret.BucketID = Guid.Parse(PartitionKey);
            ret.LastModified = LastModified;
            ret.Active = Active;
            ret.SynchroNodeID = SynchroNodeID;
            ret.SynchroPatternLabel = SynchroPatternLabel;
            ret.ATMSPatternLabel = ATMSPatternLabel;
            ret.NoteInfo = NoteInfo;
            ret.CreatedById = CreatedById;
            ret.CreatedByName = CreatedByName;
            ret.IntersectionName = IntersectionName;
            ret.Latitude = Latitude;
            ret.Longitude = Longitude;
            ret.CreatedByApp = CreatedByApp;
            return ret;
        } //ToFileHeaderOnly

        /// <summary>
        /// Starts from the header copy, so when the stored Data is null or empty the result keeps
        /// "" rather than null.
        /// </summary>
        public IntegrationFile ToFileWithData()
        {
            //Important - Azure tables cant have more than 1024KB size for string. 
            //We are limited to a MAX of 64K for our JSON to store in the table
            IntegrationFile ret = ToFileHeaderOnly();
            //Data properties
            if (!string.IsNullOrEmpty(this.Data))
            {
                ret.Data = this.Data;
            }
            return ret;
        } //ToFileWithData

        public override string ToString()
        {
            // The JSON also includes the PartitionKey and RowKey inherited from TableEntity.
            return JsonConvert.SerializeObject(this);
        } //ToString
    } //class FileEntity
} //namespace
