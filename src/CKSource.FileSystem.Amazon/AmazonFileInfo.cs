/*
 * Wraps one S3 object as a file entry. The constructor takes the name, size and last-modified time
 * from the listed object. LoadAsync later fills in the MIME type with a separate metadata request
 * and rethrows any S3 error as a file-system exception.
 */
using Amazon.S3.Model;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;

namespace CKSource.FileSystem.Amazon
{
    internal class AmazonFileInfo : FileInfo
    {
        private readonly AmazonS3Client _client;
        private readonly string _bucket;
        private readonly string _region;
        private readonly string _key;

        /// <summary>
        /// The name is the last segment of the key, so key "docs/report.pdf" gives "report.pdf".
        /// </summary>
        public AmazonFileInfo(S3Object s3Object, string bucket, string region, AmazonS3Client client)
            : base(Path.GetFileName("/" + s3Object.Key))
        {
            _client = client;
            _bucket = bucket;
            _region = region;
            _key = s3Object.Key;

            Size = s3Object.Size;
            UpdateDate = s3Object.LastModified;
        }

        protected override async Task LoadAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A metadata (HEAD) request returns only the headers, so no object content is
                // downloaded.
                var objectResponse = await _client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                {
                    BucketName = _bucket,
                    Key = _key,
                }, cancellationToken);

                MimeType = objectResponse.Headers.ContentType;
            }
            catch (AmazonS3Exception ex)
            {
                throw ExceptionHelper.ToFileSystemException(ex, _key, "Could not fetch S3 object metadata");
            }
        }
    }
}
