/*
 * Implements the file-system contract over the Dropbox API. Each public operation first maps the
 * caller's path to a Dropbox path under the configured root through GetDropboxPath. It then makes
 * one or a few calls on the shared DropboxClient and turns typed Dropbox API errors into the
 * library's missing-item and permission exceptions. Listings are paged: the first call starts a
 * Dropbox folder listing, and when more entries remain, the result carries a
 * DropboxListContinuation that a later call hands back to resume from the stored cursor. Shared
 * URLs reuse an existing public link of the right kind before creating a new one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CKSource.FileSystem.Exceptions;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;

namespace CKSource.FileSystem.Dropbox
{
	/// <summary>
	/// A Dropbox implementation of the <see cref="IFileSystem"/> interface.
	/// </summary>
	public class DropboxStorage : IFileSystem
	{
		/// <summary>
		/// Folder prefix that GetDropboxPath combines with every caller path, so all operations
		/// stay under it; the one-argument constructor sets it to "/".
		/// </summary>
		private readonly string _root;
		/// <summary>
		/// One client built from the access token and used by every operation of this instance.
		/// </summary>
		private readonly DropboxClient _client;
        
		/// <summary>
		/// Initializes a new instance of the <see cref="DropboxStorage"/> class.
		/// </summary>
		public DropboxStorage(string accessToken) :
			this(accessToken, "/")
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DropboxStorage"/> class, under the specified <paramref name="root"/> folder.
		/// </summary>
		public DropboxStorage(string accessToken, string root)
		{
			_root = root;
			_client = new DropboxClient(accessToken);
		}

		/// <inheritdoc/>
		public async Task CreateFolderAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				// Any CreateFolderError, including a conflict with an item already at the path, is
				// reported as a permission failure.
				await _client.Files.CreateFolderAsync(dropboxPath);
			}
			catch (ApiException<CreateFolderError> ex)
			{
				throw new PermissionDeniedException(path, "Unauthorized to create folder", ex);
			}
		}

		public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				await _client.Files.DeleteAsync(dropboxPath);
			}
			catch (ApiException<DeleteError> ex)
			{
				// A path lookup error means nothing exists at the path, so it becomes a
				// missing-file error; any other delete error is treated as a permission failure.
				if (ex.ErrorResponse.IsPathLookup)
				{
					throw new FileMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to delete file", ex);
				}
			}
		}

		public Task DeleteFolderAsync(string path, CancellationToken cancellationToken)
		{
			// Delegates to the overload below with a progress action that does nothing.
			return DeleteFolderAsync(path, (int total, int current) => { }, cancellationToken);
		}
		public async Task DeleteFolderAsync(string path, Action<int, int> progressAction, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				// Dropbox deletes a folder together with its contents in one call, so no per-item
				// loop is needed here.
				await _client.Files.DeleteAsync(dropboxPath);
			}
			catch (ApiException<DeleteError> ex)
			{
				if (ex.ErrorResponse.IsPathLookup)
				{
					throw new FolderMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to delete folder", ex);
				}
			}
		}

		public async Task MoveFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
		{
			var srcDropboxPath = GetDropboxPath(srcPath);
			var destDropboxPath = GetDropboxPath(destPath);
			try
			{
				await _client.Files.MoveAsync(srcDropboxPath, destDropboxPath);
			}
			catch (ApiException<RelocationError> ex)
			{
				// IsFromLookup means the source could not be found; destination errors, such as an
				// item already at the target, fall to the permission branch and name the source
				// path.
				if (ex.ErrorResponse.IsFromLookup)
				{
					throw new FileMissingException(srcPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(srcPath, "Unauthorized to move file", ex);
				}
			}
		}

		public Task MoveFolderAsync(string srcPath, string destPath, CancellationToken cancellationToken)
		{
			return MoveFolderAsync(srcPath, destPath, (int total, int current) => { }, cancellationToken);
		}
		public async Task MoveFolderAsync(string srcPath, string destPath, Action<int, int> progressAction, CancellationToken cancellationToken)
		{
			var srcDropboxPath = GetDropboxPath(srcPath);
			var destDropboxPath = GetDropboxPath(destPath);
			try
			{
				// A single move call relocates the folder with its contents.
				await _client.Files.MoveAsync(srcDropboxPath, destDropboxPath);
			}
			catch (ApiException<RelocationError> ex)
			{
				if (ex.ErrorResponse.IsFromLookup)
				{
					throw new FolderMissingException(srcPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(srcPath, "Unauthorized to move folder", ex);
				}
			}
		}

		public async Task CopyFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
		{
			var srcDropboxPath = GetDropboxPath(srcPath);
			var destDropboxPath = GetDropboxPath(destPath);
			try
			{
				await _client.Files.CopyAsync(srcDropboxPath, destDropboxPath);
			}
			catch (ApiException<RelocationError> ex)
			{
				// Same mapping as MoveFileAsync: only a failed source lookup is reported as
				// missing.
				if (ex.ErrorResponse.IsFromLookup)
				{
					throw new FileMissingException(srcPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(srcPath, "Unauthorized to copy file", ex);
				}
			}
		}

		public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				var metadata = await _client.Files.GetMetadataAsync(dropboxPath);
				// Any item that resolves counts as existing unless its metadata marks it deleted.
				return !metadata.IsDeleted;
			}
			catch (ApiException<GetMetadataError> ex)
			{
				// Only a not-found path error yields false; every other metadata error propagates
				// unchanged.
				if (ex.ErrorResponse.AsPath.Value.IsNotFound)
				{
					return false;
				}
				else
				{
					throw;
				}
			}
		}

		public async Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				var metadata = await _client.Files.GetMetadataAsync(dropboxPath);
				// Mirrors FileExistsAsync: deleted metadata or a not-found path error gives false,
				// and other errors propagate.
				return !metadata.IsDeleted;
			}
			catch (ApiException<GetMetadataError> ex)
			{
				if (ex.ErrorResponse.AsPath.Value.IsNotFound)
				{
					return false;
				}
				else
				{
					throw;
				}
			}
		}

		public async Task WriteAsync(Stream fileStream, string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				// CommitInfo carries only the target path, and the whole stream is sent in one
				// UploadAsync call.
				await _client.Files.UploadAsync(new CommitInfo(dropboxPath), fileStream);
			}
			catch (ApiException<UploadError> ex)
			{
				throw new PermissionDeniedException(path, "Unauthorized to write file", ex);
			}
		}

		public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				var response = await _client.Files.DownloadAsync(dropboxPath);
				return await response.GetContentAsStreamAsync();
			}
			catch (ApiException<DownloadError> ex)
			{
				// Any path error on download counts as a missing file; other download errors
				// become permission failures.
				if (ex.ErrorResponse.IsPath)
				{
					throw new FileMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to read file", ex);
				}
			}
		}

		public Task<FolderListResult> GetFolderInfosAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			// A null cursor makes the internal method start a fresh listing instead of continuing
			// one.
			return GetFolderInfosInternalAsync(dropboxPath, null);
		}

		public Task<FolderListResult> GetFolderInfosAsync(IFolderListContinuation folderListContinuation, CancellationToken cancellationToken)
		{
			// Only continuations produced by this class carry a cursor it can resume; their stored
			// path is already a Dropbox path, so GetDropboxPath is not applied again.
			if (folderListContinuation is DropboxListContinuation castedContinuation)
			{
				return GetFolderInfosInternalAsync(castedContinuation.Path, castedContinuation.Cursor);
			}
			else
			{
				throw new ArgumentException(string.Format("{0} is invalid", nameof(folderListContinuation)));
			}
		}

		public Task<FileListResult> GetFileInfosAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			return GetFileInfosInternalAsync(dropboxPath, null);
		}

		public Task<FileListResult> GetFileInfosAsync(IFileListContinuation fileListContinuation, CancellationToken cancellationToken)
		{
			if (fileListContinuation is DropboxListContinuation castedContinuation)
			{
				return GetFileInfosInternalAsync(castedContinuation.Path, castedContinuation.Cursor);
			}
			else
			{
				throw new ArgumentException(string.Format("{0} is invalid", nameof(fileListContinuation)));
			}
		}

		public async Task<FolderInfo> GetFolderInfoAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				var metadata = await _client.Files.GetMetadataAsync(dropboxPath);

				// Only the name is taken from the metadata.
				return new FolderInfo(metadata.Name);
			}
			catch (ApiException<GetMetadataError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					throw new FolderMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to access folder", ex);
				}
			}
		}

		public async Task<FileInfo> GetFileInfoAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				var metadata = await _client.Files.GetMetadataAsync(dropboxPath);
				// AsFile selects the file view of the metadata, from which DropboxFileInfo reads
				// the name, size and modification time and derives a MIME type from the name.
				return new DropboxFileInfo(metadata.AsFile);
			}
			catch (ApiException<GetMetadataError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					throw new FileMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to access file", ex);
				}
			}
		}

		public async Task<string> GetUrlAsync(string path, CancellationToken cancellationToken)
		{
			var dropboxPath = GetDropboxPath(path);
			try
			{
				// An existing public link of the same kind, file or folder, is reused so no second
				// link is created for the item.
				var publicSharedLink = await GetPublicSharedLinkAsync(dropboxPath, Path.IsFolder(path));
				if (publicSharedLink != null)
				{
					// Dropbox shared links with dl=0 open a preview page, while dl=1 asks for the
					// content directly.
					return publicSharedLink.Replace("dl=0", "dl=1");
				}

				// No suitable link was found, so a new one with public visibility is created.
				var result = await _client.Sharing.CreateSharedLinkWithSettingsAsync(dropboxPath, new SharedLinkSettings(RequestedVisibility.Public.Instance));
				return result.Url.Replace("dl=0", "dl=1");
			}
			catch (ApiException<CreateSharedLinkError>)
			{
				// Any link-creation error is reported as the item being missing, and the shape of
				// the caller's path picks the folder or file exception.
				if (Path.IsFolder(path))
				{
					throw new FolderMissingException(path);
				}
				else
				{
					throw new FileMissingException(path);
				}
			}
		}

		private async Task<string> GetPublicSharedLinkAsync(string path, bool isFolder)
		{
			try
			{
				string url = null;
				// Pages through the shared links for the path until a public link of the requested
				// kind appears or Dropbox reports no more pages; null means none was found.
				var result = await _client.Sharing.ListSharedLinksAsync(path);
				while (true)
				{
					// Example: if the first page holds only a non-public link and HasMore is true,
					// url stays null and the loop fetches the next page with the returned cursor.
					url = result.Links.Where(x => x.IsFolder == isFolder).Where(x => x.LinkPermissions.ResolvedVisibility.IsPublic).FirstOrDefault()?.Url;
					if (url != null || result.HasMore == false)
					{
						break;
					}

					result = await _client.Sharing.ListSharedLinksAsync(path, result.Cursor);
				}
				return url;
			}
			catch (ApiException<ListFolderError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					throw new FileMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to access file", ex);
				}
			}
			catch (ApiException<ListFolderContinueError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					throw new FolderMissingException(path, ex);
				}
				else
				{
					throw new PermissionDeniedException(path, "Unauthorized to access folder", ex);
				}
			}
		}

		private async Task<FolderListResult> GetFolderInfosInternalAsync(string dropboxPath, string cursor)
		{
			try
			{
				// The first call lists the folder itself; later calls resume from the cursor, and
				// the path argument then serves only for errors and the next continuation.
				var items = cursor is null
					? await _client.Files.ListFolderAsync(dropboxPath)
					: await _client.Files.ListFolderContinueAsync(cursor);

				// Deleted entries and files are dropped, so a page can yield fewer folders than
				// entries, or none at all, while more pages still remain.
				var result = items.Entries
						.Where(x => x.IsDeleted == false)
						.Where(x => x.IsFolder)
						.Select(x => new FolderInfo(x.Name))
						.ToArray();
				// Example: a page with 3 files, 2 folders and HasMore true returns 2 folder infos
				// plus a continuation holding the same path and the new cursor; the last page
				// returns a null continuation.
				return new FolderListResult(result, items.HasMore ? new DropboxListContinuation(dropboxPath, items.Cursor) : null);
			}
			catch (ApiException<ListFolderError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					// Errors here name the Dropbox path, not the caller's original path.
					throw new FolderMissingException(dropboxPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(dropboxPath, "Unauthorized to access folder", ex);
				}
			}
			catch (ApiException<ListFolderContinueError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					throw new FolderMissingException(dropboxPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(dropboxPath, "Unauthorized to access folder", ex);
				}
			}
		}

		private async Task<FileListResult> GetFileInfosInternalAsync(string dropboxPath, string cursor)
		{
			try
			{
				// Same listing calls as for folders, so the folders and the files of one folder
				// are fetched through separate listings.
				var items = cursor is null
					? await _client.Files.ListFolderAsync(dropboxPath)
					: await _client.Files.ListFolderContinueAsync(cursor);
				var result = items.Entries
						.Where(x => x.IsDeleted == false)
						.Where(x => x.IsFile)
						.Select(x => x.AsFile)
						.Select(x => new DropboxFileInfo(x))
						.ToArray();
				return new FileListResult(result, items.HasMore ? new DropboxListContinuation(dropboxPath, items.Cursor) : null);
			}
			catch (ApiException<ListFolderError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					throw new FileMissingException(dropboxPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(dropboxPath, "Unauthorized to access file", ex);
				}
			}
			catch (ApiException<ListFolderContinueError> ex)
			{
				if (ex.ErrorResponse.IsPath)
				{
					// A path error while continuing is reported as a missing folder, while a path
					// error on the first call is reported as a missing file.
					throw new FolderMissingException(dropboxPath, ex);
				}
				else
				{
					throw new PermissionDeniedException(dropboxPath, "Unauthorized to access folder", ex);
				}
			}
		}

		private string GetDropboxPath(string path)
		{
			// Joins the separator, the root and the caller's path into one absolute Dropbox path.
			var dropboxPath = Path.Combine(Path.SeparatorString, _root, path);
			// A path in folder form has its last character trimmed; if only the separator was
			// there, trimming leaves it empty and the separator is restored, so the root stays
			// addressable.
			if (Path.IsFolder(dropboxPath))
			{
				dropboxPath = dropboxPath.Substring(0, dropboxPath.Length - 1);
				if (dropboxPath == string.Empty)
				{
					dropboxPath = Path.SeparatorString;
				}
			}

			return dropboxPath;
		}
	}
}
