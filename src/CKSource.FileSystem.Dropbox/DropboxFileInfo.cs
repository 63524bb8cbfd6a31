using System.Threading;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace CKSource.FileSystem.Dropbox
{
	internal class DropboxFileInfo : FileInfo
	{
		public DropboxFileInfo(FileMetadata metadata) :
			base(metadata.Name)
		{
			// Size can be longer than long. If so, we'll just set to the max long value.
			Size = metadata.Size > long.MaxValue ? long.MaxValue : (long)metadata.Size;
			MimeType = System.Web.MimeMapping.GetMimeMapping(metadata.Name);
			UpdateDate = metadata.ServerModified;
		}

		/// <summary>
		/// Every field is filled from the metadata in the constructor, so loading has nothing left
		/// to fetch.
		/// </summary>
		protected override Task LoadAsync(CancellationToken cancellationToken)
		{
			return Task.FromResult(true);
		}
	}
}
