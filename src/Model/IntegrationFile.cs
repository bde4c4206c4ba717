using System;
using Newtonsoft.Json;

namespace IntegrationAPI.Model
{
    /// <summary>
    /// FileInfo "Header" object
    /// </summary>
    public class IntegrationFile
    {
        /// <summary>
        /// Both GUID-taking constructors stamp LastModified with the current UTC time.
        /// </summary>
        public IntegrationFile(Guid fileGuid, Guid bucketGuid)
        {
            this.Id = fileGuid;
            this.BucketID = bucketGuid;
            this.LastModified = DateTime.UtcNow;
        } //IntegrationFile to manage a file already in a cloud bucket

        /// <summary>
        /// BucketID stays at its default until it is set.
        /// </summary>
        public IntegrationFile(Guid fileGuid)
        {
            this.Id = fileGuid;
            this.LastModified = DateTime.UtcNow;
        } //IntegrationFile to manage a new file to be uploaded into a cloud bucket

        /// <summary>
        /// Generates a new id and leaves LastModified null, unlike the other constructors.
        /// </summary>
        public IntegrationFile()
        {
            this.Id = Guid.NewGuid();
        } //IntegrationFile with a randomly created File GUID

        /// <summary>
        /// Copies the metadata only. Data, DataType and BucketID are not carried over to FileInfo.
        /// </summary>
        public FileInfo ToFileInfo()
        {
            FileInfo fi = new FileInfo();
            fi.Id = this.Id;
            fi.ATMSControllerID = this.ATMSControllerID;
            fi.LastModified = this.LastModified;
            fi.Active = this.Active;
            fi.SynchroNodeID = this.SynchroNodeID;
            fi.SynchroPatternLabel = this.SynchroPatternLabel;
            fi.ATMSPatternLabel = this.ATMSPatternLabel;
            fi.NoteInfo = this.NoteInfo;
            fi.CreatedById = this.CreatedById;
            fi.CreatedByName = this.CreatedByName;
            fi.IntersectionName = this.IntersectionName;
            fi.Latitude = this.Latitude;
            fi.Longitude = this.Longitude;
            fi.CreatedByApp = this.CreatedByApp;
            return fi;
        } //ToFileInfo

        /// <summary>
        /// GUID given to the file at the time it is created.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// GUID for the bucket this file resides within.
        /// </summary>
        public Guid BucketID { get; set; }

        /// <summary>
        /// LastModified = DateTime group that instance of the file was uploaded
        /// If this file has been updated and is being re-uploaded to override a previous version, 
        /// the name is expected to be exactly the same, and the LastModified attribute WILL be changed
        /// to the Utc time this was uploaded.
        /// </summary>
        public DateTime? LastModified { get; set; }

        /// <summary>
        /// Active: a OC or business application can make a given file "inactive", though it remains in the bucket.
        /// All participants to a given bucket will often, but not always, receive notification of this update and act upon it.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// FileData - file that users create (data, text, in this iteration of Files - all JSON.
        /// It is strongly recommended to not exceed 64KB of file data. 
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// DataType - right now, only "json" is supported. This version of the Integration "Files" API only exchanges and works with JSON.
        /// New data types may be added to future versions. 
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Application-specific properties that may be useful
        /// </summary>
        public string ATMSControllerID { get; set; }
        public string SynchroNodeID { get; set; }
        public string SynchroPatternLabel { get; set; }
        public string ATMSPatternLabel { get; set; }

        /// <summary>
        /// Attributes that any application might use, the purpose of these attributes will vary by the application(s) participating to a bucket.
        /// </summary>
        public string NoteInfo { get; set; }
        public string CreatedById { get; set; }
        public string CreatedByName { get; set; }
        public string IntersectionName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string CreatedByApp { get; set; }

        /// <summary>
        /// Id is get-only, but it is still written to the JSON because it has a public getter.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        } //ToString
    } //class IntegrationFile
} //namespace
