/*
 * Holds the Dropbox path and cursor needed to resume a paged folder or file listing.
 */
namespace CKSource.FileSystem.Dropbox
{
	internal class DropboxListContinuation : IFolderListContinuation, IFileListContinuation
	{
		public DropboxListContinuation(string path, string cursor)
		{
			Path = path;
			Cursor = cursor;
		}
		public string Path { get; }
		public string Cursor { get; }
	}
}
