/*
 * Wraps a blob as a file entry, copying its size, content type and last-modified time, and
 * refreshes those values from the service when the entry is loaded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CKSource.FileSystem.Azure
{
    #region snippet_AzureFileInfo
    /// <summary>
    /// Implements <see cref="FileInfo"/> for Azure.
    /// </summary>
    internal class AzureFileInfo : FileInfo
    {
        private readonly CloudBlob _blob;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureFileInfo"/> class.
        /// </summary>
        public AzureFileInfo(CloudBlob blob)
            : base(Path.GetFileName(blob.Name))
        {
            _blob = blob;

            Size = _blob.Properties.Length;
            MimeType = _blob.Properties.ContentType;
            // LastModified is nullable, and a missing value becomes DateTime.MinValue; .DateTime
            // drops the offset.
            UpdateDate = _blob.Properties.LastModified?.DateTime ?? DateTime.MinValue;
        }

        /// <inheritdoc />
        protected async override Task LoadAsync(CancellationToken cancellationToken)
        {
            // Refreshes the blob's properties from the service first, so the values read below are
            // current.
            await _blob.FetchAttributesAsync(cancellationToken);

            Size = _blob.Properties.Length;
            MimeType = _blob.Properties.ContentType;
            UpdateDate = _blob.Properties.LastModified?.DateTime ?? DateTime.MinValue;
        }
    }
    #endregion
}
