using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CKSource.FileSystem
{
	/// <summary>
	/// A storage of files and folders, addressed by paths separated with "/". A path that ends with "/" is a folder.
	/// </summary>
	public interface IFileSystem
	{
		/// <summary>Creates the folder at <paramref name="path"/>.</summary>
		Task CreateFolderAsync(string path, CancellationToken cancellationToken);

		/// <summary>Deletes the file at <paramref name="path"/>.</summary>
		Task DeleteFileAsync(string path, CancellationToken cancellationToken);

		/// <summary>Deletes the folder at <paramref name="path"/> with its contents.</summary>
		Task DeleteFolderAsync(string path, CancellationToken cancellationToken);

		/// <summary>Deletes the folder at <paramref name="path"/> with its contents, calling <paramref name="progressAction"/> with the total and the current item.</summary>
		Task DeleteFolderAsync(string path, Action<int, int> progressAction, CancellationToken cancellationToken);

		/// <summary>Moves the file at <paramref name="srcPath"/> to <paramref name="destPath"/>.</summary>
		Task MoveFileAsync(string srcPath, string destPath, CancellationToken cancellationToken);

		/// <summary>Moves the folder at <paramref name="srcPath"/> with its contents to <paramref name="destPath"/>.</summary>
		Task MoveFolderAsync(string srcPath, string destPath, CancellationToken cancellationToken);

		/// <summary>Moves the folder at <paramref name="srcPath"/> with its contents to <paramref name="destPath"/>, calling <paramref name="progressAction"/> with the total and the current item.</summary>
		Task MoveFolderAsync(string srcPath, string destPath, Action<int, int> progressAction, CancellationToken cancellationToken);

		/// <summary>Copies the file at <paramref name="srcPath"/> to <paramref name="destPath"/>.</summary>
		Task CopyFileAsync(string srcPath, string destPath, CancellationToken cancellationToken);

		/// <summary>Tells whether a file exists at <paramref name="path"/>.</summary>
		Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);

		/// <summary>Tells whether a folder exists at <paramref name="path"/>.</summary>
		Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken);

		/// <summary>Writes the contents of <paramref name="fileStream"/> to the file at <paramref name="path"/>.</summary>
		Task WriteAsync(Stream fileStream, string path, CancellationToken cancellationToken);

		/// <summary>Opens the file at <paramref name="path"/> for reading.</summary>
		Task<Stream> ReadAsync(string path, CancellationToken cancellationToken);

		/// <summary>Lists the first page of the subfolders of the folder at <paramref name="path"/>.</summary>
		Task<FolderListResult> GetFolderInfosAsync(string path, CancellationToken cancellationToken);

		/// <summary>Lists the next page of subfolders.</summary>
		Task<FolderListResult> GetFolderInfosAsync(IFolderListContinuation folderListContinuation, CancellationToken cancellationToken);

		/// <summary>Lists the first page of the files in the folder at <paramref name="path"/>.</summary>
		Task<FileListResult> GetFileInfosAsync(string path, CancellationToken cancellationToken);

		/// <summary>Lists the next page of files.</summary>
		Task<FileListResult> GetFileInfosAsync(IFileListContinuation fileListContinuation, CancellationToken cancellationToken);

		/// <summary>Gets the folder at <paramref name="path"/>.</summary>
		Task<FolderInfo> GetFolderInfoAsync(string path, CancellationToken cancellationToken);

		/// <summary>Gets the file at <paramref name="path"/>.</summary>
		Task<FileInfo> GetFileInfoAsync(string path, CancellationToken cancellationToken);

		/// <summary>Gets the URL of the file or folder at <paramref name="path"/>.</summary>
		Task<string> GetUrlAsync(string path, CancellationToken cancellationToken);
	}
}
