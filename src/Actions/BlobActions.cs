namespace IntegrationAPI.Actions
{
    /// <summary>
    /// Blob storage actions. The files are kept in table storage (see TableActions), so it holds nothing yet.
    /// </summary>
    public class BlobActions
    {
        private static readonly BlobActions instance = new BlobActions();

        private BlobActions()
        {
        }

        public static BlobActions GetInstance()
        {
            return instance;
        }
    } //class BlobActions
} //namespace
