using System;
using IntegrationAPI.API;

namespace IntegrationAPI.Model
{
    /// <summary>
    /// FileInfo "Header" object: an IntegrationFile without its data.
    /// </summary>
    public class FileInfo
    {
        public FileInfo()
        {
            this.Id = Guid.NewGuid();
        } //FileInfo with a randomly created File GUID

        public FileInfo(IntegrationFile file)
        {
            this.CopyPropertiesFrom(file);
        } //FileInfo from the header of an IntegrationFile

        public IntegrationFile ToIntegrationFile(Guid bucketId, string data)
        {
            IntegrationFile file = new IntegrationFile(this.Id, bucketId);
            file.CopyPropertiesFrom(this);
            file.Data = data;
            return file;
        } //ToIntegrationFile

        public Guid Id { get; set; }
        public DateTime? LastModified { get; set; }
        public bool Active { get; set; }
        public string ATMSControllerID { get; set; }
        public string SynchroNodeID { get; set; }
        public string SynchroPatternLabel { get; set; }
        public string ATMSPatternLabel { get; set; }
        public string NoteInfo { get; set; }
        public string CreatedById { get; set; }
        public string CreatedByName { get; set; }
        public string IntersectionName { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string CreatedByApp { get; set; }
    } //class FileInfo
} //namespace
