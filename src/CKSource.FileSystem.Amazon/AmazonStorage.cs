/*
 * Implements the IFileSystem contract on top of one Amazon S3 bucket, turning file-system paths
 * into object keys under a configurable root with GetAmazonPath. Folders are key prefixes ending
 * in "/", usually marked by a small placeholder object. Each operation builds its own client
 * through createClient, sends one or more S3 requests, and converts any AmazonS3Exception into a
 * file-system exception for the key involved. Listings use "/" as a delimiter to get only direct
 * children, and each page of results carries a continuation holding the already translated prefix
 * and the next marker. Folder delete and move first collect every key under the prefix, then act
 * on one object at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using CKSource.FileSystem;
using CKSource.FileSystem.Exceptions;

namespace CKSource.FileSystem.Amazon
{

    /// <summary>
    /// Keeps no client between calls; only the configuration fields below are shared, and they are
    /// set once in a constructor and never changed.
    /// </summary>
    public class AmazonStorage : IFileSystem
    {
        /// <summary>
        /// Relative path to root directory of the file system.
        /// </summary>
        protected readonly string _root;

        /// <summary>
        /// Amazon S3 bucket name.
        /// </summary>
        protected readonly string _bucket;

        /// <summary>
        /// Region of the Amazon S3 bucket.
        /// </summary>
        protected readonly string _region;

        /// <summary>
        /// Amazon S3 signature version ("4" by default).
        /// </summary>
        protected readonly string _signatureVersion;

        /// <summary>
        /// Amazon S3 credentials.
        /// </summary>
        protected readonly AWSCredentials _credentials;

        /// <summary>
        /// Create the Amazon S3 client for a system file which was already authenticated using instance profile credentials.
        /// </summary>
        /// <param name="bucket">The Amazon S3 bucket name.</param>
        /// <param name="root">The relative path to root directory of the file system.</param>
        public AmazonStorage(string bucket, string root = "/")
        {
            // This constructor leaves _region, _signatureVersion and _credentials null, so
            // createClient leaves the region endpoint unset and resolves credentials through the
            // SDK fallback chain.
            _root = root;
            _bucket = bucket;
        }

        /// <summary>
        /// Create the Amazon S3 client for a system file.
        /// </summary>
        /// <param name="secret">The Amazon S3 account secret key.</param>
        /// <param name="key"> The Amazon S3 account access key.</param>
        /// <param name="bucket">The Amazon S3 bucket name.</param>
        /// <param name="region">The region of the Amazon S3 bucket. Check Amazon S3 documentation for more information (http://docs.aws.amazon.com/general/latest/gr/rande.html#s3_region).</param>
        public AmazonStorage(string secret, string key, string bucket, string region)
            : this(secret, key, bucket, region, "/", "4")
        {}
        
        /// <summary>
        /// Create the Amazon S3 client for a system file.
        /// </summary>
        /// <param name="secret">The Amazon S3 account secret key.</param>
        /// <param name="key">The Amazon S3 account access key.</param>
        /// <param name="bucket">The Amazon S3 bucket name.</param>
        /// <param name="region">The region of the Amazon S3 bucket. Check Amazon S3 documentation for more information (http://docs.aws.amazon.com/general/latest/gr/rande.html#s3_region).</param>
        /// <param name="root">The relative path to root directory of the file system.</param>
        /// <param name="signatureVersion">The Amazon S3 signature version.</param>
        public AmazonStorage(string secret, string key, string bucket, string region, string root, string signatureVersion = "4")
        {
            _root = root;
            _bucket = bucket;
            _region = region;
            // BasicAWSCredentials takes the access key first and the secret second, so the
            // arguments are passed in the opposite order to this constructor's parameters.
            _credentials = new BasicAWSCredentials(key, secret);
            _signatureVersion = signatureVersion;
        }

        /// <summary>
        /// Returns a new client on every call, and most callers dispose it after their requests;
        /// being protected and virtual, it lets a subclass supply a differently configured client.
        /// </summary>
        protected virtual AmazonS3Client createClient()
        {
            var clientConfig = new AmazonS3Config
            {
                RegionEndpoint = _region == null ? null : RegionEndpoint.GetBySystemName(_region),
                SignatureVersion = _signatureVersion,
            };

            // When no explicit credentials were given, the SDK's fallback factory resolves them
            // from the environment, profile or instance role at the moment each client is created.
            return new AmazonS3Client(_credentials ?? FallbackCredentialsFactory.GetCredentials(), clientConfig);
        }

        #region IFileSystem implementation

        public async Task CreateFolderAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, true); // Folders in Amazon S3 need to end with "/" separator.
            using (var client = createClient())
            {
                try
                {
                    // The single-space body creates a real object at the "/"-terminated key, so
                    // the folder shows up in listings even while it holds no files.
                    await client.PutObjectAsync(new PutObjectRequest {BucketName = _bucket, Key = amazonPath, ContentBody = " "}, cancellationToken);
                }
                catch (AmazonS3Exception ex)
                {
                    // Any S3 error, not only an access error, is converted here; the key passed
                    // along is the translated one, not the caller's path.
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to create folder");
                }
            }
        }

        public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, false);
            using (var client = createClient())
            {
                try
                {
                    await client.DeleteObjectAsync(new DeleteObjectRequest {BucketName = _bucket, Key = amazonPath}, cancellationToken);
                }
                catch(AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to delete file");
                }
            }
        }

        /// <summary>
        /// Convenience overload that passes a progress callback which does nothing.
        /// </summary>
        public async Task DeleteFolderAsync(string path, CancellationToken cancellationToken)
        {
            await DeleteFolderAsync(
                path,
                (total, current) => { },
                cancellationToken
            );
        }

        /// <summary>
        /// Lists every key under the folder prefix, the folder's own placeholder object included,
        /// and deletes each one with its own request. A failure partway through leaves the keys
        /// already deleted gone.
        /// </summary>
        public async Task DeleteFolderAsync(string path, Action<int, int> progressAction, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, true); // Folders in Amazon S3 need to end with "/" separator.
            using (var client = createClient())
            {
                try
                {
                    // A null marker starts the listing at the first key; each later request
                    // resumes after the NextMarker of the previous page.
                    string marker = null;
                    var s3Objects = new List<S3Object>();
                    do
                    {
                        var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest
                        {
                            BucketName = _bucket,
                            Prefix = amazonPath,
                            Marker = marker
                        }, cancellationToken);
                        s3Objects.AddRange(listObjectsResponse.S3Objects);
                        marker = listObjectsResponse.NextMarker;
                    }
                    while (marker != null);
    
                    // Progress is reported before each deletion as (total, zero-based index), so
                    // for three objects the callback sees (3,0), (3,1) and (3,2) and is never
                    // called with (3,3); for an empty folder it is never called.
                    for (var i = 0; i < s3Objects.Count; i++)
                    {
                        progressAction(s3Objects.Count, i);
                        var s3Object = s3Objects[i];
                        await client.DeleteObjectAsync(new DeleteObjectRequest {BucketName = _bucket, Key = s3Object.Key}, cancellationToken);
                    }
                }
                catch(AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to delete folder");
                }
            }

            // GetParentPath works on the caller's path, not the S3 key; when deleting a folder
            // such as /a/b, its parent /a gets its placeholder written again by CreateFolderAsync.
            var parentPath = Path.GetParentPath(path);
            // The root has no placeholder of its own, so it is skipped.
            if (parentPath != "/")
            {
                // Recreate the parent folder in cases it is empty.
                await CreateFolderAsync(parentPath, cancellationToken);
            }
        }

        /// <summary>
        /// S3 has no rename, so a move is a copy followed by a delete. If the copy throws, the
        /// delete is never reached and the source stays in place.
        /// </summary>
        public async Task MoveFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
        {
            var amazonSrcPath = GetAmazonPath(srcPath, false);
            var amazonDestPath = GetAmazonPath(destPath, false);
            using (var client = createClient())
            {
                try
                {
                    await client.CopyObjectAsync(new CopyObjectRequest {SourceBucket = _bucket, SourceKey = amazonSrcPath, DestinationBucket = _bucket, DestinationKey = amazonDestPath}, cancellationToken);
                    await client.DeleteObjectAsync(new DeleteObjectRequest {BucketName = _bucket, Key = amazonSrcPath}, cancellationToken);
                }
                catch (AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonSrcPath, "Unauthorized to move file");
                }
            }
        }

        /// <summary>
        /// Convenience overload that passes a progress callback which does nothing.
        /// </summary>
        public async Task MoveFolderAsync(string srcPath, string destPath, CancellationToken cancellationToken)
        {
            await MoveFolderAsync(
                srcPath,
                destPath,
                (total, current) => { },
                cancellationToken
            );
        }

        /// <summary>
        /// Moves a folder by copying and then deleting each key under the source prefix,
        /// placeholder objects included. Progress is reported in the same (total, zero-based index)
        /// form as in DeleteFolderAsync.
        /// </summary>
        public async Task MoveFolderAsync(string srcPath, string destPath, Action<int, int> progressAction, CancellationToken cancellationToken)
        {
            var amazonSrcPath = GetAmazonPath(srcPath, true); // Folders in Amazon S3 need to end with "/" separator.
            var amazonDestPath = GetAmazonPath(destPath, true); // Folders in Amazon S3 need to end with "/" separator.
            using (var client = createClient())
            {
                try
                {
                    // The whole key list is gathered before any copy starts, so the objects
                    // written under the destination prefix are not listed again.
                    string marker = null;
                    var s3Objects = new List<S3Object>();
                    do
                    {
                        var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest
                        {
                            BucketName = _bucket,
                            Prefix = amazonSrcPath,
                            Marker = marker
                        }, cancellationToken);
                        s3Objects.AddRange(listObjectsResponse.S3Objects);
                        marker = listObjectsResponse.NextMarker;
                    }
                    while (marker != null);

                    for (var i = 0; i < s3Objects.Count; i++)
                    {
                        progressAction(s3Objects.Count, i);

                        var s3Object = s3Objects[i];
                        // Swaps the source prefix for the destination prefix. For example, with
                        // "docs/old/" and "docs/new/", the key "docs/old/x/y.txt" keeps
                        // Substring(9), which is "x/y.txt", and becomes "docs/new/x/y.txt".
                        var s3NewObjectKey = amazonDestPath + s3Object.Key.Substring(amazonSrcPath.Length);
                        await client.CopyObjectAsync(new CopyObjectRequest
                        {
                            SourceBucket = _bucket,
                            SourceKey = s3Object.Key,
                            DestinationBucket = _bucket,
                            DestinationKey = s3NewObjectKey
                        }, cancellationToken);
                        // Each object is deleted only after its own copy has succeeded, so a
                        // failure partway through leaves every key in at least one of the two
                        // places.
                        await client.DeleteObjectAsync(new DeleteObjectRequest {BucketName = _bucket, Key = s3Object.Key}, cancellationToken);
                    }
                }
                catch (AmazonS3Exception ex)
                {
                    // The error is reported against the source prefix even when the failing
                    // request was a copy to the destination.
                    throw ex.ToFileSystemException(amazonSrcPath, "Unauthorized to move folder");
                }
            }
        }

        /// <summary>
        /// Copies through the server side with a single request; the destination key is overwritten
        /// if it already exists.
        /// </summary>
        public async Task CopyFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
        {
            var amazonSrcPath = GetAmazonPath(srcPath, false);
            var amazonDestPath = GetAmazonPath(destPath, false);
            using (var client = createClient())
            {
                try
                {
                    await client.CopyObjectAsync(new CopyObjectRequest {SourceBucket = _bucket, SourceKey = amazonSrcPath, DestinationBucket = _bucket, DestinationKey = amazonDestPath}, cancellationToken);
                }
                catch (AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonSrcPath, "Unauthorized to copy file");
                }
            }
        }

        /// <summary>
        /// Asks for the object's metadata only, so no content is downloaded; success means the
        /// exact key exists.
        /// </summary>
        public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, false);
            using (var client = createClient())
            {
                try
                {
                    await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {BucketName = _bucket, Key = amazonPath}, cancellationToken);
                }
                catch (AmazonServiceException ex)
                {
                    // If error code is NoSuchKey or NotFound the file doesn't exist.
                    if (ex.ErrorCode != "NoSuchKey" && ex.ErrorCode != "NotFound")
                    {
                        // Any error other than a missing key, such as denied access, is raised
                        // instead of being reported as false.
                        throw ex.ToFileSystemException(amazonPath, "Unauthorized to access file");
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts a folder as present when at least one entry starts with its "/"-terminated
        /// prefix.
        /// </summary>
        public async Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, true);
            using (var client = createClient())
            {
                try
                {
                    // MaxKeys = 1 keeps the answer to a single entry. With the delimiter, that
                    // entry is either an object directly under the prefix, such as the
                    // placeholder, or a common prefix standing for a subfolder.
                    var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest {BucketName = _bucket, Prefix = amazonPath, Delimiter = "/", MaxKeys = 1}, cancellationToken);
                    return listObjectsResponse.S3Objects.Any() || listObjectsResponse.CommonPrefixes.Any();
                }
                catch (AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to access folder");
                }
            }
        }

        /// <summary>
        /// TransferUtility decides for itself whether to send a single upload or a multipart one;
        /// the existing object at the key is replaced.
        /// </summary>
        public async Task WriteAsync(Stream fileStream, string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, false);
            using (var client = createClient())
            {
                try
                {
                    using (var fileTransferUtility = new TransferUtility(client))
                    {
                        // The stream is read from its current position; it is not opened or closed
                        // by this method.
                        await fileTransferUtility.UploadAsync(fileStream, _bucket, amazonPath, cancellationToken);
                    }
                }
                catch(AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to write file");
                }
            }
        }

        public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, false);
            using (var client = createClient())
            {
                try
                {
                    var getObjectResponse = await client.GetObjectAsync(new GetObjectRequest {BucketName = _bucket, Key = amazonPath}, cancellationToken);
                    // Returns the response body stream, which the caller reads and is expected to
                    // dispose.
                    return getObjectResponse.ResponseStream;
                }
                catch (AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to read file");
                }
            }
        }

        /// <summary>
        /// Starts a folder listing at the first page; the path is translated here once and carried
        /// unchanged in any continuation.
        /// </summary>
        public Task<FolderListResult> GetFolderInfosAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, true);
            return GetFolderInfosInternalAsync(amazonPath, null, cancellationToken);
        }

        /// <summary>
        /// Resumes a listing from a continuation produced by this class. Any other
        /// IFolderListContinuation, or null, is rejected with ArgumentException.
        /// </summary>
        public Task<FolderListResult> GetFolderInfosAsync(IFolderListContinuation folderListContinuation, CancellationToken cancellationToken)
        {
            var amazonContinuation = folderListContinuation as AmazonListContinuation;
            if (amazonContinuation == null)
            {
                throw new ArgumentException(string.Format("{0} is invalid", nameof(folderListContinuation)));
            }

            // The stored Path is already an S3 prefix, so it is not passed through GetAmazonPath
            // again.
            return GetFolderInfosInternalAsync(amazonContinuation.Path, amazonContinuation.Marker, cancellationToken);
        }

        /// <summary>
        /// Fetches one page of listing results for the prefix, starting after marker when one is
        /// given, and turns the common prefixes into folder entries.
        /// </summary>
        private async Task<FolderListResult> GetFolderInfosInternalAsync(string amazonPath, string marker, CancellationToken cancellationToken)
        {
            using (var client = createClient())
            {
                try
                {
                    var folders = new List<FolderInfo>();
                    var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest {
                        BucketName = _bucket,
                        Prefix = amazonPath,
                        Delimiter = "/",
                        Marker = marker
                    }, cancellationToken);
                    // Each common prefix is the folder prefix plus the child name plus "/", and
                    // only the name is kept. For example, with amazonPath "docs/" and prefix
                    // "docs/img/", Substring(5, 9 - 5 - 1) gives "img".
                    folders.AddRange(listObjectsResponse.CommonPrefixes.Select(path => new FolderInfo(path.Substring(amazonPath.Length, path.Length - amazonPath.Length - 1))));
                    // A null continuation means this page was the last one; otherwise the next
                    // call resumes after NextMarker under the same prefix.
                    var continuation = listObjectsResponse.NextMarker != null ? new AmazonListContinuation(amazonPath, listObjectsResponse.NextMarker) : null;
                    return new FolderListResult(folders, continuation);
                }
                catch (AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to access folder");
                }
            }
        }

        /// <summary>
        /// Starts a file listing at the first page, with the path turned into a "/"-terminated
        /// prefix.
        /// </summary>
        public Task<FileListResult> GetFileInfosAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, true);
            return GetFileInfosInternalAsync(amazonPath, null, cancellationToken);
        }

        /// <summary>
        /// Same continuation check as the folder overload; anything that is not an
        /// AmazonListContinuation throws ArgumentException.
        /// </summary>
        public Task<FileListResult> GetFileInfosAsync(IFileListContinuation fileListContinuation, CancellationToken cancellationToken)
        {
            var amazonContinuation = fileListContinuation as AmazonListContinuation;
            if (amazonContinuation == null)
            {
                throw new ArgumentException(string.Format("{0} is invalid", nameof(fileListContinuation)));
            }

            return GetFileInfosInternalAsync(amazonContinuation.Path, amazonContinuation.Marker, cancellationToken);
        }

        /// <summary>
        /// Fetches one page of the objects lying directly under the prefix and wraps each one in an
        /// AmazonFileInfo.
        /// </summary>
        private async Task<FileListResult> GetFileInfosInternalAsync(string amazonPath, string marker, CancellationToken cancellationToken)
        {
            // The client is handed to every AmazonFileInfo created below, so this method does not
            // dispose it.
            var client = createClient();
            try
            {
                var files = new List<FileInfo>();
                var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest {
                    BucketName = _bucket,
                    Prefix = amazonPath,
                    Delimiter = "/",
                    Marker = marker
                }, cancellationToken);
                files.AddRange(
                    listObjectsResponse
                        .S3Objects
                        .Where(x => x.Key != amazonPath)
                        .Select(
                            s3Object => new AmazonFileInfo(s3Object, _bucket, _region, client)
                        )
                );
                var continuation = listObjectsResponse.NextMarker != null ? new AmazonListContinuation(amazonPath, listObjectsResponse.NextMarker) : null;
                return new FileListResult(files, continuation);
            }
            catch (AmazonS3Exception ex)
            {
                throw ex.ToFileSystemException(amazonPath, "Unauthorized to access file");
            }
        }

        /// <summary>
        /// Checks that a folder exists and returns its name, taken from the caller's path rather
        /// than from S3.
        /// </summary>
        public async Task<FolderInfo> GetFolderInfoAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, true);
            using (var client = createClient())
            {
                try
                {
                    var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest {BucketName = _bucket, Prefix = amazonPath, Delimiter = "/"}, cancellationToken);
                    // Only objects directly under the prefix count here, such as the placeholder.
                    // A folder that holds only subfolders and no placeholder therefore leads to
                    // FolderMissingException.
                    if (listObjectsResponse.S3Objects.Any())
                    {
                        // Ensures exactly one trailing slash before the name is taken, so
                        // "/docs/img" and "/docs/img/" both become "/docs/img/".
                        var folderPath = path.TrimEnd('/') + "/";
                        return new FolderInfo(Path.GetFolderName(folderPath));
                    }

                    throw new FolderMissingException(amazonPath);
                }
                catch (AmazonS3Exception ex)
                {
                    throw ex.ToFileSystemException(amazonPath, "Unauthorized to access folder");
                }
            }
        }

        /// <summary>
        /// Lists with the file's key as the prefix and then looks for an exact match, because the
        /// prefix alone would also match longer keys such as "a.txt.bak" for "a.txt".
        /// </summary>
        public async Task<FileInfo> GetFileInfoAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, false);
            // The client is passed to the returned AmazonFileInfo, so it is not disposed here.
            var client = createClient();
            try
            {
                var listObjectsResponse = await client.ListObjectsAsync(new ListObjectsRequest {BucketName = _bucket, Prefix = amazonPath, Delimiter = "/"}, cancellationToken);
                var s3Object = listObjectsResponse.S3Objects.FirstOrDefault(o => o.Key == amazonPath);
                if (s3Object == null)
                {
                    // Raised when no key matches exactly, including when the path names a folder,
                    // since folder keys end in "/".
                    throw new FileMissingException();
                }
                return new AmazonFileInfo(s3Object, _bucket, _region, client);
            }
            catch (AmazonS3Exception ex)
            {
                throw ex.ToFileSystemException(amazonPath, "Unauthorized to access file");
            }
        }

        /// <summary>
        /// Makes no request to S3 and does not check that the object exists. It builds the URL from
        /// the bucket name and translated key and returns it as an already completed task.
        /// </summary>
        public Task<string> GetUrlAsync(string path, CancellationToken cancellationToken)
        {
            var amazonPath = GetAmazonPath(path, false);
            return Task.FromResult(string.Format("https://{0}.s3.amazonaws.com/{1}", _bucket, amazonPath));
        }
        #endregion

        ///<summary>
        /// Translates path to Amazon S3 path.
        /// </summary>
        private string GetAmazonPath(string path, bool isFolder)
        {
            // The combined path is expected to start with "/", which the final Substring(1)
            // removes, because S3 keys have no leading slash.
            var p = Path.Combine("/", _root, path);
            if (isFolder)
            {
                // Folder keys get exactly one trailing slash, whatever the input has. For example,
                // if the combined path is "/root/docs" or "/root/docs/", the result is
                // "root/docs/", while a file path keeps its form, such as "root/docs/a.txt".
                p = p.TrimEnd('/') + "/";
            }
            return p.Substring(1);
        }
    }
}
