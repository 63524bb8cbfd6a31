using Microsoft.WindowsAzure.Storage.Blob;

namespace CKSource.FileSystem.Azure
{
    #region snippet_AzureListContinuation
    /// <summary>
    /// Implements <see cref="IFolderListContinuation"/> and <see cref="IFileListContinuation"/> for Azure.
    /// </summary>
    internal class AzureListContinuation : IFolderListContinuation, IFileListContinuation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureListContinuation"/> class.
        /// </summary>
        public AzureListContinuation(string path, BlobContinuationToken continuationToken)
        {
            // One type serves both folder and file listings; the path is kept with the token so
            // the next page lists the same location.
            Path = path;
            ContinuationToken = continuationToken;
        }

        /// <summary>
        /// Gets the path within the filesystem.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Gets the token to continue listing.
        /// </summary>
        public BlobContinuationToken ContinuationToken { get; }
    }
    #endregion
}
