using System.Collections.Generic;

namespace CKSource.FileSystem
{
	/// <summary>
	/// Marks where a listing of folders goes on.
	/// </summary>
	public interface IFolderListContinuation
	{
	}

	/// <summary>
	/// Marks where a listing of files goes on.
	/// </summary>
	public interface IFileListContinuation
	{
	}

	/// <summary>
	/// A page of folders.
	/// </summary>
	public class FolderListResult
	{
		/// <summary>
		/// The sequence is stored as passed; a lazy one is enumerated again each time Folders is
		/// read.
		/// </summary>
		public FolderListResult(IEnumerable<FolderInfo> folders, IFolderListContinuation continuation = null)
		{
			Folders = folders;
			// Callers page with this until it is null, so a back end must return null once nothing
			// is left.
			Continuation = continuation;
		}

		public IEnumerable<FolderInfo> Folders { get; }

		/// <summary>
		/// Gets where the listing goes on, or null on the last page.
		/// </summary>
		public IFolderListContinuation Continuation { get; }
	}

	/// <summary>
	/// A page of files.
	/// </summary>
	public class FileListResult
	{
		/// <summary>
		/// The sequence is stored as passed; a lazy one is enumerated again each time Files is
		/// read.
		/// </summary>
		public FileListResult(IEnumerable<FileInfo> files, IFileListContinuation continuation = null)
		{
			Files = files;
			// Callers page with this until it is null, so a back end must return null once nothing
			// is left.
			Continuation = continuation;
		}

		public IEnumerable<FileInfo> Files { get; }

		/// <summary>
		/// Gets where the listing goes on, or null on the last page.
		/// </summary>
		public IFileListContinuation Continuation { get; }
	}
}
