/*
 * Exposes an Azure blob container as a folder tree, turning every caller path into a blob name
 * under the configured root through GetAzurePath. Folders exist only as name prefixes plus
 * one-byte placeholder blobs whose names end in '/'; CreateFolderAsync writes them and file
 * listing filters them out. Folder delete and move flat-list every blob under the prefix page by
 * page with continuation tokens. Folder and file listing use delimited listing and return an
 * AzureListContinuation for the next page. Copies run server-side, and moves poll them through
 * WaitForCopyAsync before deleting the source. Most StorageExceptions pass through ExceptionHelper
 * to become missing-item or permission-denied exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CKSource.FileSystem.Exceptions;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CKSource.FileSystem.Azure
{
    #region snippet_AzureStorage
    /// <summary>
    /// Provides access to file systems based on Azure Storage.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="AzureStorage"/> represents a file system that uses a storage account and container as storage.
    /// It uses the Azure .NET SDK.
    /// </para>
    /// <para>
    /// You can instantiate a new <see cref="AzureStorage"/> by providing the <em>account</em>, <em>key</em>, <em>container</em>
    /// and optionally the <em>root path</em>.
    /// </para>
    /// <para>
    /// You will need to create the container yourself.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code>var filesystem = new AzureStorage("account", "key", "container");</code>
    /// <code>var filesystem = new AzureStorage("account", "key", "container", rootpath);</code>
    /// </example>
    public class AzureStorage : IFileSystem
    {
        /// <summary>
        /// Root prefix that GetAzurePath puts in front of every caller path; the shorter
        /// constructors pass '/'.
        /// </summary>
        private readonly string _root;

        /// <summary>
        /// Container that every operation runs against; it is set once in the constructor and
        /// shared by all methods.
        /// </summary>
        private readonly CloudBlobContainer _container;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorage"/> class.
        /// </summary>
        /// <param name="account">The account of the storage.</param>
        /// <param name="key">The key to access the storage.</param>
        /// <param name="container">The container of the storage.</param>
        public AzureStorage(string account, string key, string container)
            : this(account, key, container, "/")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorage"/> class with root folder.
        /// </summary>
        /// <param name="account">The account of the storage.</param>
        /// <param name="key">The key to access the storage.</param>
        /// <param name="container">The container of the storage.</param>
        /// <param name="root">The path to the root folder.</param>
        public AzureStorage(string account, string key, string container, string root)
            : this(new CloudStorageAccount(new StorageCredentials(account, key), useHttps: true), container, root)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureStorage"/> class with storage account and root folder.
        /// </summary>
        /// <param name="storageAccount">The account of the storage.</param>
        /// <param name="container">The container of the storage.</param>
        /// <param name="root">The path to the root folder.</param>
        public AzureStorage(CloudStorageAccount storageAccount, string container, string root)
        {
            // Stored as given and used only when GetAzurePath combines it with each request path.
            _root = root;

            var blobClient = storageAccount.CreateCloudBlobClient();

            // Only builds a reference and sends no request, so a container that does not exist is
            // not detected here.
            _container = blobClient.GetContainerReference(container);
        }

        /// <inheritdoc />
        public async Task CreateFolderAsync(string path, CancellationToken cancellationToken)
        {
            // The folder form ends in '/', so the placeholder blob's name ends in '/', which is
            // how GetFileInfosInternalAsync tells it apart from files.
            var azurePath = GetAzurePath(path, true);
            var blob = _container.GetBlockBlobReference(azurePath);

            try
            {
                // This is a work-around to create a kind-of empty folder.
                using (var stream = await blob.OpenWriteAsync(cancellationToken))
                {
                    // Writes a single byte so that a real blob exists at the folder name. The
                    // folder then appears in prefix listings, and GetFolderInfoAsync can fetch its
                    // attributes.
                    await stream.WriteAsync(new byte[] { 32 }, 0, 1, cancellationToken);
                }
            }
            catch (StorageException e)
            {
                // For a not-found status, ExceptionHelper throws FolderMissingException itself,
                // because this name ends in '/'. Otherwise it returns a PermissionDeniedException,
                // which is thrown here.
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to create folder");
            }
        }

        /// <inheritdoc />
        public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
        {
            // File form, so no trailing '/' is added.
            var azurePath = GetAzurePath(path, false);
            var blob = _container.GetBlockBlobReference(azurePath);

            try
            {
                // Deletes only this one blob; a not-found status becomes FileMissingException
                // through ExceptionHelper.
                await blob.DeleteAsync(cancellationToken);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to delete file");
            }
        }

        /// <inheritdoc />
        public async Task DeleteFolderAsync(string path, CancellationToken cancellationToken)
        {
            // Passes a no-op progress callback to the overload that does the work.
            await DeleteFolderAsync(path, (_, __) => { }, cancellationToken);
        }

        /// <inheritdoc />
        public async Task DeleteFolderAsync(string path, Action<int, int> progressAction, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, true);
            // Null requests the first page. Each response supplies the token for the next page,
            // and a null token ends the loop.
            BlobContinuationToken continuationToken = null;

            try
            {
                do
                {
                    // Flat listing (second argument true) returns every blob at any depth under
                    // the prefix, including the folder's own placeholder, not one level of virtual
                    // directories.
                    var results = await _container.ListBlobsSegmentedAsync(
                        azurePath,
                        true,
                        BlobListingDetails.None,
                        null,
                        continuationToken,
                        new BlobRequestOptions(),
                        new OperationContext(),
                        cancellationToken);

                    continuationToken = results.ContinuationToken;

                    // Only block blobs are deleted, and other blob types under the prefix stay in
                    // place. Deletes run one after another, so a failure stops part way with
                    // earlier blobs already gone.
                    foreach (var blob in results.Results.OfType<CloudBlockBlob>())
                    {
                        await blob.DeleteAsync(cancellationToken);
                    }
                }
                while (continuationToken != null);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to delete folder");
            }

            // Uses the caller's path, not the Azure name, because CreateFolderAsync applies
            // GetAzurePath itself to re-create the parent's placeholder.
            var parentPath = Path.GetParentPath(path);
            if (parentPath == "/")
            {
                // This is root folder, we shouldn't create a folder place-holder.
                return;
            }

            // In some cases the folder might be deleted even if it doesn't exist (e.g. because it was never "created").
            // So we always create a folder on the parent path.
            await CreateFolderAsync(parentPath, cancellationToken);
        }

        /// <inheritdoc />
        public async Task MoveFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
        {
            var azureSrcPath = GetAzurePath(srcPath, false);
            var azureDestPath = GetAzurePath(destPath, false);
            var srcBlob = _container.GetBlockBlobReference(azureSrcPath);
            var destBlob = _container.GetBlockBlobReference(azureDestPath);

            try
            {
                // Starts a server-side copy within the container, so the data does not pass
                // through this process.
                await destBlob.StartCopyAsync(srcBlob, cancellationToken);
                // The source is deleted only after WaitForCopyAsync confirms success, so a failed
                // copy leaves the source in place.
                await WaitForCopyAsync(destBlob, cancellationToken);
                await srcBlob.DeleteAsync(cancellationToken);
            }
            catch (StorageException e)
            {
                // Errors are reported against the source path, including failures on the
                // destination side.
                throw ExceptionHelper.ToFileSystemException(e, azureSrcPath, "Unauthorized to move file");
            }
        }

        /// <inheritdoc />
        public async Task MoveFolderAsync(string srcPath, string destPath, CancellationToken cancellationToken)
        {
            await MoveFolderAsync(srcPath, destPath, (_, __) => { }, cancellationToken);
        }

        /// <inheritdoc />
        public async Task MoveFolderAsync(string srcPath, string destPath, Action<int, int> progressAction, CancellationToken cancellationToken)
        {
            // Both names take the folder form, so swapping one prefix for the other keeps the '/'
            // separator.
            var azureSrcPath = GetAzurePath(srcPath, true);
            var azureDestPath = GetAzurePath(destPath, true);
            BlobContinuationToken continuationToken = null;

            try
            {
                do
                {
                    // Flat listing, so blobs in nested sub-folders are moved as well.
                    var results = await _container.ListBlobsSegmentedAsync(
                        azureSrcPath,
                        true, 
                        BlobListingDetails.None,
                        null,
                        continuationToken,
                        new BlobRequestOptions(),
                        new OperationContext(),
                        cancellationToken);

                    continuationToken = results.ContinuationToken;

                    foreach (var srcBlob in results.Results.OfType<CloudBlockBlob>())
                    {
                        // Replaces the source prefix with the destination prefix: with prefixes
                        // 'a/' and 'b/', blob 'a/x/y.txt' becomes 'b/x/y.txt'.
                        var destPathFile = azureDestPath + srcBlob.Name.Substring(azureSrcPath.Length);
                        var destBlob = _container.GetBlockBlobReference(destPathFile);

                        // Each blob is copied, confirmed and deleted before the next one starts. A
                        // failure part way leaves earlier blobs at the destination and later ones
                        // at the source.
                        await destBlob.StartCopyAsync(srcBlob, cancellationToken);
                        await WaitForCopyAsync(destBlob, cancellationToken);
                        await srcBlob.DeleteAsync(cancellationToken);
                    }
                }
                while (continuationToken != null);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azureSrcPath, "Unauthorized to move folder");
            }
        }

        /// <inheritdoc />
        public async Task CopyFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
        {
            var azureSrcPath = GetAzurePath(srcPath, false);
            var azureDestPath = GetAzurePath(destPath, false);
            var srcBlob = _container.GetBlockBlobReference(azureSrcPath);
            var destBlob = _container.GetBlockBlobReference(azureDestPath);

            try
            {
                // Only starts the copy. Unlike MoveFileAsync it does not call WaitForCopyAsync, so
                // it can return while the copy is still pending.
                await destBlob.StartCopyAsync(srcBlob, cancellationToken);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azureSrcPath, "Unauthorized to copy file");
            }
        }

        /// <inheritdoc />
        public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, false);
            var blob = _container.GetBlockBlobReference(azurePath);

            // There is no try/catch here, so a StorageException from ExistsAsync reaches the
            // caller unconverted.
            return await blob.ExistsAsync(cancellationToken);
        }

        /// <inheritdoc />
        public async Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, true);

            try
            {
                // Delimited listing with at most one result: any blob or sub-prefix under the
                // folder's name, placeholder included, makes the folder count as existing.
                var results = await _container.ListBlobsSegmentedAsync(
                    azurePath,
                    false,
                    BlobListingDetails.None,
                    1,
                    null,
                    new BlobRequestOptions(),
                    new OperationContext(),
                    cancellationToken);

                return results.Results.Any();
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to access folder");
            }
        }

        /// <inheritdoc />
        public async Task WriteAsync(Stream fileStream, string path, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, false);
            var blob = _container.GetBlockBlobReference(azurePath);

            try
            {
                // Disposing the write stream at the end of the using block completes the upload,
                // and any blob already at that name is replaced.
                using (var stream = await blob.OpenWriteAsync(cancellationToken))
                {
                    // Copies from fileStream's current position in 4096-byte chunks; fileStream is
                    // not disposed here and stays owned by the caller.
                    await fileStream.CopyToAsync(stream, 4096, cancellationToken);
                }
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to write file");
            }
        }

        /// <inheritdoc />
        public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, false);
            var blob = _container.GetBlockBlobReference(azurePath);

            try
            {
                // The returned stream is not disposed here, so the caller must dispose it.
                return await blob.OpenReadAsync(cancellationToken);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to read file");
            }
        }

        /// <inheritdoc />
        public Task<FolderListResult> GetFolderInfosAsync(string path, CancellationToken cancellationToken)
        {
            // Converted once here; the continuation keeps this converted name, so later pages skip
            // GetAzurePath.
            var azurePath = GetAzurePath(path, true);

            return GetFolderInfosInternalAsync(azurePath, null, cancellationToken);
        }

        /// <inheritdoc />
        public Task<FolderListResult> GetFolderInfosAsync(IFolderListContinuation folderListContinuation, CancellationToken cancellationToken)
        {
            // Only continuations built by this class carry a BlobContinuationToken; any other
            // implementation, or null, makes 'as' yield null and is rejected.
            var azureListContinuation = folderListContinuation as AzureListContinuation;
            if (azureListContinuation == null)
            {
                throw new ArgumentException($"{nameof(folderListContinuation)} is invalid");
            }

            // The stored Path is already an Azure name, so it is passed straight through.
            return GetFolderInfosInternalAsync(azureListContinuation.Path, azureListContinuation.ContinuationToken, cancellationToken);
        }

        /// <inheritdoc />
        public Task<FileListResult> GetFileInfosAsync(string path, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, true);

            return GetFileInfosInternalAsync(azurePath, null, cancellationToken);
        }

        /// <inheritdoc />
        public Task<FileListResult> GetFileInfosAsync(IFileListContinuation fileListContinuation, CancellationToken cancellationToken)
        {
            var azureListContinuation = fileListContinuation as AzureListContinuation;
            if (azureListContinuation == null)
            {
                throw new ArgumentException($"{nameof(fileListContinuation)} is invalid");
            }

            return GetFileInfosInternalAsync(azureListContinuation.Path, azureListContinuation.ContinuationToken, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<FolderInfo> GetFolderInfoAsync(string path, CancellationToken cancellationToken)
        {
            // Looks up the folder's placeholder blob. A folder that exists only as a prefix of
            // other blobs has no placeholder, so the fetch fails with not-found and a
            // FolderMissingException is thrown.
            var azurePath = GetAzurePath(path, true);
            var blob = _container.GetBlockBlobReference(azurePath);

            try
            {
                await blob.FetchAttributesAsync(cancellationToken);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to access folder");
            }

            return new FolderInfo(Path.GetFolderName(blob.Name));
        }

        /// <inheritdoc />
        public async Task<FileInfo> GetFileInfoAsync(string path, CancellationToken cancellationToken)
        {
            var azurePath = GetAzurePath(path, false);
            var blob = _container.GetBlockBlobReference(azurePath);

            try
            {
                // Fills blob.Properties so that AzureFileInfo can read size, type and date without
                // another request.
                await blob.FetchAttributesAsync(cancellationToken);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to access file");
            }

            return new AzureFileInfo(blob);
        }

        /// <inheritdoc />
        public Task<string> GetUrlAsync(string path, CancellationToken cancellationToken)
        {
            // In file form, a combined path of just '/' becomes the empty string once GetAzurePath
            // drops the first character.
            var azurePath = GetAzurePath(path, false);
            if (azurePath == string.Empty)
            {
                // If the path is root, "GetBlockBlobReference" expects a file name.
                // We use a fake value to be able to strip off "fake" at the end (see task below).
                var absoluteUri = _container.GetBlockBlobReference("fake").Uri.AbsoluteUri;

                // Cuts the four characters of 'fake' from the end, leaving the container URL with
                // its trailing '/'.
                return Task.FromResult(absoluteUri.Substring(0, absoluteUri.Length - 4));
            }

            var blob = _container.GetBlockBlobReference(azurePath);
            var uri = blob.Uri.AbsoluteUri;

            // No request is made, so a URL is returned even when no blob exists at that name.
            return Task.FromResult(uri);
        }

        private async Task<FolderListResult> GetFolderInfosInternalAsync(string azurePath, BlobContinuationToken continuationToken, CancellationToken cancellationToken)
        {
            try
            {
                // Delimited listing (flat set to false) groups names at the next '/', so
                // sub-folders arrive as CloudBlobDirectory entries whose Prefix ends in '/'.
                var results = await _container.ListBlobsSegmentedAsync(
                    azurePath,
                    false,
                    BlobListingDetails.None,
                    null,
                    continuationToken,
                    new BlobRequestOptions(),
                    new OperationContext(),
                    cancellationToken);
                // Entries whose prefix equals the listed folder itself are dropped, leaving only
                // its children.
                var folders = results.Results.OfType<CloudBlobDirectory>().Where(x => x.Prefix != azurePath)
                    .Select(x => new FolderInfo(Path.GetFolderName(x.Prefix))).ToArray();

                // A null continuation tells the caller there are no more pages; otherwise the next
                // call resumes from this token on the same Azure name.
                return new FolderListResult(
                    folders,
                    results.ContinuationToken != null ? new AzureListContinuation(azurePath, results.ContinuationToken) : null);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to access folder");
            }
        }

        private async Task<FileListResult> GetFileInfosInternalAsync(string azurePath, BlobContinuationToken continuationToken, CancellationToken cancellationToken)
        {
            try
            {
                var results = await _container.ListBlobsSegmentedAsync(
                    azurePath,
                    false,
                    BlobListingDetails.Metadata,
                    null,
                    continuationToken,
                    new BlobRequestOptions(),
                    new OperationContext(),
                    cancellationToken);
                // Names ending in '/' are placeholders written by CreateFolderAsync, not files,
                // and sub-prefixes drop out because they are not CloudBlockBlob.
                var files = results.Results.OfType<CloudBlockBlob>().Where(x => !x.Name.EndsWith("/"))
                    .Select(x => new AzureFileInfo(x)).ToArray();

                return new FileListResult(
                    files,
                    results.ContinuationToken != null ? new AzureListContinuation(azurePath, results.ContinuationToken) : null);
            }
            catch (StorageException e)
            {
                throw ExceptionHelper.ToFileSystemException(e, azurePath, "Unauthorized to access file");
            }
        }

        /// <summary>
        /// Polls every 100 ms, re-fetching attributes to refresh CopyState, until the status leaves
        /// Pending. Cancellation ends the wait through either Task.Delay or the fetch.
        /// </summary>
        private static async Task WaitForCopyAsync(CloudBlob destBlob, CancellationToken cancellationToken)
        {
            while (destBlob.CopyState.Status == CopyStatus.Pending)
            {
                await Task.Delay(100, cancellationToken);
                await destBlob.FetchAttributesAsync(cancellationToken);
            }

            // Any final status other than Success becomes a StorageException with no inner
            // WebException. ExceptionHelper then finds no NotFound status and returns a
            // PermissionDeniedException to the calling method.
            if (destBlob.CopyState.Status != CopyStatus.Success)
            {
                throw new StorageException("Copy to " + destBlob.Name + " ended as " + destBlob.CopyState.Status + ": " + destBlob.CopyState.StatusDescription);
            }
        }

        /// <summary>
        /// Builds a container-relative blob name from the root and the caller path; isFolder
        /// selects the form ending in '/'.
        /// </summary>
        private string GetAzurePath(string path, bool isFolder)
        {
            // Seeding with '/' gives the combined path a leading slash, which the final
            // Substring(1) removes.
            var azurePath = Path.Combine("/", _root, path);

            if (isFolder)
            {
                // Trims any trailing slashes and then adds exactly one: '/root/docs//' becomes
                // '/root/docs/' and then 'root/docs/'. A bare '/' becomes '/' and then the empty
                // string, which lists the whole container.
                azurePath = azurePath.TrimEnd('/') + "/";
            }

            return azurePath.Substring(1);
        }
    }
    #endregion
}
