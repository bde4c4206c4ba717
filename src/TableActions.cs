/*
 * Stores and reads integration buckets and their timing-data files in two Azure Storage tables.
 * Buckets are keyed by agency ID as PartitionKey and bucket Id as RowKey; file entities are keyed
 * by bucket Id as PartitionKey and file Id as RowKey. The constructor reads the connection string
 * from SecureParamsSingleton and gets both table references, which every other method then queries
 * through OData filter strings built with TableQuery. Many methods catch exceptions, pass them to
 * GlobalExceptionHandler.HandleException and return a fallback value (empty list, null, false, or
 * the input). Files are soft-deleted: DeleteFile clears Active and writes the entity back through
 * the same InsertOrMerge path that UploadFile uses.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using IntegrationAPI.Model;

namespace IntegrationAPI
{
    namespace Actions
    {
        public class TableActions
        {
            /// <summary>
            /// Table names are shared by every instance; both tables live in the one storage
            /// account parsed in the constructor.
            /// </summary>
            private static string BucketsTableName = "SynATMSIntegrationBuckets";
            private static string TimingDataTableName = "SynATMSIntegrationTimingData";

            private CloudStorageAccount storageAccount;
            private CloudTable bucketsTable;
            private CloudTable timingDataTable;
            private RegistryActions registryActions;
            private string connectionString;

            /// <summary>
            /// Each setup step has its own try, so one failure does not skip the logging of the
            /// rest. If parsing fails, storageAccount stays null, and the next two blocks throw
            /// NullReferenceException, which is also logged and handled. The table fields are then
            /// left null, and later queries fail when they use them.
            /// </summary>
            public TableActions()
            {
                try
                {
                    connectionString = SecureParamsSingleton.Instance.CyveTro["TableStorage"];
                    storageAccount = CloudStorageAccount.Parse(connectionString);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception creating storageAccount: " + e.Message + " Inner: " + e.InnerException, null);
                    GlobalExceptionHandler.HandleException(e);
                }

                try 
                {
                    // A separate client is created for each table. GetTableReference only builds a
                    // local reference, so a missing table is not detected here.
                    CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                    bucketsTable = tableClient.GetTableReference(BucketsTableName);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception getting buckets table: " + e.Message + " Inner: " + e.InnerException, null);
                    GlobalExceptionHandler.HandleException(e);
                }
                
                try
                {
                    CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                    timingDataTable = tableClient.GetTableReference(TimingDataTableName);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception getting timing data table: " + e.Message + " Inner: " + e.InnerException, null);
                    GlobalExceptionHandler.HandleException(e);
                }

                try
                {
                    registryActions = new RegistryActions();
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception creating RegistryActions: " + e.Message + " Inner: " + e.InnerException, null);
                    GlobalExceptionHandler.HandleException(e);
                }
            }

            /// <summary>
            /// Builds an exact point-lookup filter, e.g. ("a1", "b7") gives "(PartitionKey eq 'a1')
            /// and (RowKey eq 'b7')".
            /// </summary>
            public String GenerateFilterOnPartitionAndRow(string PartitionKey, string RowKey)
            {
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, PartitionKey);
                string rowKeyFilter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, RowKey);
                return TableQuery.CombineFilters(filter, TableOperators.And, rowKeyFilter);               
            }

            /// <summary>
            /// Insert fails if a row with the same PartitionKey and RowKey already exists; that
            /// error goes to the handler. The input bucket is returned either way, so the return
            /// value does not show whether the row was written.
            /// </summary>
            public IntegrationBucket CreateBucket(IntegrationBucket bucket)
            {
                TableOperation insertOperation = TableOperation.Insert(new BucketEntity(bucket));
                
                try
                {
                    bucketsTable.Execute(insertOperation);
                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }
                return bucket;                   
            }

            /// <summary>
            /// Looks the bucket up by agency ID and bucket Id, then deletes the entity returned by
            /// the query. That entity carries the ETag that the Delete operation needs. True is
            /// returned even when the catch block ran.
            /// </summary>
            public Boolean DeleteBucket(IntegrationBucket bucket)
            {
                try
                {
                    string filter = GenerateFilterOnPartitionAndRow(bucket.ATMSAgencyID.ToString(), bucket.Id.ToString());

                    TableQuery<BucketEntity> bucketQuery = new TableQuery<BucketEntity>().Where(
                                filter);
                    List<BucketEntity> bucketEntity = new List<BucketEntity>(bucketsTable.ExecuteQuery(
                        bucketQuery));

                    // Throwing here sends a missing bucket through the same log-and-handle path as
                    // a storage error.
                    if (bucketEntity.Count == 0) 
                    {
                        throw new Exception("The bucket that you are trying to delete does not exist.");
                    }

                    TableOperation deleteOperation = TableOperation.Delete(bucketEntity[0]);
                    bucketsTable.Execute(deleteOperation);
                }
                catch (Exception e)
                {                
                    Logger.LogError("Could not delete bucket.", e);
                    GlobalExceptionHandler.HandleException(e);
                }

                return true;
            }

            /// <summary>
            /// All buckets of one agency share a partition, so a single partition query returns
            /// them all. A failure part way through returns whatever had been added so far, or an
            /// empty list.
            /// </summary>
            public List<IntegrationBucket> GetBucketsByATMSAgencyID(string ATMSAgencyID)
            {
                List<IntegrationBucket> bucketList = new List<IntegrationBucket>();

                try {
                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, ATMSAgencyID);
                    TableQuery<BucketEntity> bucketQuery = new TableQuery<BucketEntity>().Where(
                                filter);
                    foreach( BucketEntity entity in new List<BucketEntity>(bucketsTable.ExecuteQuery(
                        bucketQuery))) {
                        bucketList.Add(entity.ToBucket());
                    }
                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }

                return bucketList;                               
            }

            /// <summary>
            /// Matches on RowKey only, so the query runs across every bucket partition. Zero
            /// matches gives null; two or more raise an exception that ends in the catch and also
            /// gives null. The result carries the file data, not just the header.
            /// </summary>
            internal IntegrationFile GetFileByGuid(string fileId)
            {
                try
                {
                    string filter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, fileId);

                    TableQuery<FileEntityBlobData> fileQuery = new TableQuery<FileEntityBlobData>().Where(
                                filter);
                    List<FileEntityBlobData> fileEntity = new List<FileEntityBlobData>(timingDataTable.ExecuteQuery(
                        fileQuery));

                    if (fileEntity.Count > 1)
                    {
                        throw new Exception("Found more than one file for the file Id : " + fileId);
                    }

                    if (fileEntity.Count == 1)
                    {
                        return fileEntity[0].ToFileWithData();
                    }

                    return null;

                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                    return null;
                }
            }

            /// <summary>
            /// Returns header-only models for every file entity in the bucket's partition. No
            /// filter on Active is applied, so soft-deleted files are included.
            /// </summary>
            public List<IntegrationFile> GetFilesForBucket(IntegrationBucket bucket)
            {
                List<IntegrationFile> fileList = new List<IntegrationFile>();

                try {
                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, bucket.Id.ToString());
                    TableQuery<FileEntityBlobData> fileQuery = new TableQuery<FileEntityBlobData>().Where(
                                filter);
                    foreach( FileEntityBlobData fileEntity in new List<FileEntityBlobData>(timingDataTable.ExecuteQuery(
                        fileQuery))) {
                        fileList.Add(fileEntity.ToFileHeaderOnly());
                    }
                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }

                return fileList;                               
            }

            

            /// <summary>
            /// Unlike the other lookups, it has no try, so storage errors reach the caller.
            /// ATMSAgencyID is passed as it is, without ToString.
            /// </summary>
            public Boolean DoesBucketExist(IntegrationBucket bucket)
            {
                string filter = GenerateFilterOnPartitionAndRow(bucket.ATMSAgencyID, bucket.Id.ToString());

                TableQuery<BucketEntity> bucketQuery = new TableQuery<BucketEntity>().Where(
                                filter);
                List<BucketEntity> bucketEntity = new List<BucketEntity>(bucketsTable.ExecuteQuery(
                    bucketQuery));

                return bucketEntity.Count > 0;
            }

            /// <summary>
            /// Input is trimmed before matching. A null argument throws from Trim. The RowKey-only
            /// query finds a bucket under any agency partition.
            /// </summary>
            public Boolean DoesBucketExist(string bucketGuid)
            {
                bucketGuid = bucketGuid.Trim();
                string filter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, bucketGuid);

                TableQuery<BucketEntity> bucketQuery = new TableQuery<BucketEntity>().Where(
                            filter);
                List<BucketEntity> bucketEntity = new List<BucketEntity>(bucketsTable.ExecuteQuery(
                    bucketQuery));

                return bucketEntity.Count > 0;
            }

            /// <summary>
            /// Same trimmed RowKey-only check against the timing-data table. Inactive, soft-deleted
            /// files still count as existing.
            /// </summary>
            public Boolean DoesFileExist(string fileGuid)
            {
                fileGuid = fileGuid.Trim();
                string filter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, fileGuid);

                TableQuery<FileEntityBlobData> fileQuery = new TableQuery<FileEntityBlobData>().Where(
                            filter);
                List<FileEntityBlobData> fileEntity = new List<FileEntityBlobData>(timingDataTable.ExecuteQuery(
                    fileQuery));

                return fileEntity.Count > 0;
            }
           
            /// <summary>
            /// Requires exactly one entity under the file's BucketID partition and Id row. Both
            /// zero and several are turned into exceptions, handed to the handler, and result in
            /// null.
            /// </summary>
            public IntegrationFile GetFileData(IntegrationFile file)
            {
                try 
                {
                    string filter = GenerateFilterOnPartitionAndRow(file.BucketID.ToString(), file.Id.ToString());
                    
                    TableQuery<FileEntityBlobData> fileQuery = new TableQuery<FileEntityBlobData>().Where(
                        filter);

                    List<FileEntityBlobData> fileEntity = new List<FileEntityBlobData>(timingDataTable.ExecuteQuery(
                        fileQuery));

                    if (fileEntity.Count == 0) {
                        throw new Exception("Could not find the file associated with the file identifier: " + file.Id.ToString());
                    }

                    if (fileEntity.Count > 1) {                        
                        throw new Exception("The file identifier : " + file.Id.ToString() + " is associated with more than one files.");
                    }

                    return fileEntity[0].ToFileWithData();
                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }
                return null;
            }

            /// <summary>
            /// Soft delete: the entity is found under its bucket partition and file Id, Active is
            /// set to false, and it is written back. Other methods can still find the row.
            /// </summary>
            public Boolean DeleteFile(IntegrationFile file)
            {
                try
                {
                    string filter = GenerateFilterOnPartitionAndRow(file.BucketID.ToString(), file.Id.ToString());

                    TableQuery<FileEntityBlobData> fileQuery = new TableQuery<FileEntityBlobData>().Where(
                        filter);

                    List<FileEntityBlobData> fileEntity = new List<FileEntityBlobData>(timingDataTable.ExecuteQuery(
                        fileQuery));

                    if (fileEntity.Count == 0) {
                        throw new Exception("Could not find the file associated with file identifier " + file.Id.ToString());
                    }

                    if (fileEntity.Count > 1) {                        
                        throw new Exception("The file identifier : " + file.Id.ToString() + " is associated with more than one files.");
                    }

                    FileEntityBlobData fileToken = fileEntity[0];
                    fileToken.Active = false;
                    // True is returned whatever UploadFileEntity reports. A StorageException
                    // inside it is handled there and does not reach the catch below.
                    UploadFileEntity(fileToken);
                    return true;
                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }
                return false;
            }

            /// <summary>
            /// The validation exceptions are thrown outside the try, so they propagate to the
            /// caller. Only StorageException from the write is caught, which then gives false. A
            /// null PartitionKey or RowKey throws NullReferenceException from Length.
            /// </summary>
            internal bool UploadFileEntity(FileEntityBlobData fileEntity)
            {
                if (fileEntity.PartitionKey.Length == 0)
                {
                    throw new Exception("No bucket information provided for the Timing Data to be uploaded to.");
                }

                if (fileEntity.RowKey.Length == 0)
                {
                    throw new Exception("Error in generating unique identifier for the Timing Data");
                }

                if (string.IsNullOrEmpty(fileEntity.Data))
                {
                    throw new Exception("Timing Data missing in upload.");
                }
                // InsertOrMerge creates the row if it is missing. Otherwise it merges the entity's
                // properties into the existing row, so re-uploading an Id updates that file
                // instead of failing.
                TableOperation insertOperation = TableOperation.InsertOrMerge(fileEntity);
                
                try
                {
                    timingDataTable.Execute(insertOperation);
                    return true;
                }
                catch (StorageException e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }
                return false;
            }


            /// <summary>
            /// Checks the bucket and data before building the entity, and these checks throw
            /// straight to the caller. The partition and row keys themselves are set by the
            /// FileEntityBlobData constructor, and UploadFileEntity checks them again.
            /// </summary>
            public Boolean UploadFile(IntegrationBucket bucket, IntegrationFile file)
            {
                if (bucket.Id.ToString().Length == 0)
                {
                    throw new Exception("No bucket information provided for the Timing Data to be uploaded to.");
                }

                if (string.IsNullOrEmpty(file.Data))
                {
                    throw new Exception("Timing Data missing in upload.");
                }
                FileEntityBlobData fileEntity = new FileEntityBlobData(file, bucket);
                return UploadFileEntity(fileEntity);
            }

            /// <summary>
            /// ORs one RowKey condition per id, e.g. ["a","b","c"] gives "((RowKey eq 'a') or
            /// (RowKey eq 'b')) or (RowKey eq 'c')". An empty list skips the query and returns an
            /// empty list. A null list throws in foreach, and that exception is caught. A repeated
            /// id only adds a duplicate condition, so the matching row is returned once.
            /// </summary>
            public List<IntegrationBucket> GetBucketsByGuidList(List<string> bucketGuids) {
                List<IntegrationBucket> bucketList = new List<IntegrationBucket>();

                try {
                    String filter = "";

                    foreach(string guid in bucketGuids) {
                        string guidFilter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, guid);
                        if (filter.Length > 0)  {                    
                            // The literal "or" is the same operator text as TableOperators.Or.
                            filter = TableQuery.CombineFilters(filter, "or", guidFilter);
                        } else {
                            filter = guidFilter;
                        }
                    }
                    
                    if(filter.Length > 0) {
                        TableQuery<BucketEntity> bucketQuery = new TableQuery<BucketEntity>().Where(
                                    filter);
                        foreach( BucketEntity entity in new List<BucketEntity>(bucketsTable.ExecuteQuery(
                            bucketQuery))) {
                            bucketList.Add(entity.ToBucket());
                        }
                    }
                }
                catch (Exception e)
                {
                    GlobalExceptionHandler.HandleException(e);
                }

                return bucketList;                               
            }

            /// <summary>
            /// Has no try: storage errors and the duplicate case both reach the caller. Duplicates
            /// across agency partitions are logged and thrown, and a missing bucket is logged and
            /// returns null. Both log messages contain the whole filter string, not only the id.
            /// </summary>
            public IntegrationBucket GetBucketByGuid(string bucketGuid) {                
                string filter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, 
                    bucketGuid);
                TableQuery<BucketEntity> bucketQuery = new TableQuery<BucketEntity>().Where(
                            filter);

                List<BucketEntity> entityList = new List<BucketEntity>(bucketsTable.ExecuteQuery(
                    bucketQuery));
                if(entityList.Count > 1) {
                    string err = "GetBucketByGuid: Duplicate buckets found, bucket ID:" + filter;
                    Logger.LogError(err, null);
                    throw new Exception(err);    
                }                
                if(entityList.Count == 0) {
                    Logger.LogError("GetBucketByGuid: Bucket not found: bucket ID:" + filter, null);
                    return null;
                }

                return entityList[0].ToBucket();
            }
        }
    }
}
