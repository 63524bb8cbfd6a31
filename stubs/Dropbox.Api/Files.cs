// Stand-in for the Dropbox SDK (Dropbox.Api): files and folders of an account, kept in a local folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
	public class FilesUserRoutes
	{
		/// <summary>
		/// How many entries a listing gives at most; the rest follows with the cursor.
		/// </summary>
		private const int PageSize = 100;

		private readonly string _root;

		internal FilesUserRoutes(string root)
		{
			_root = root;
			Directory.CreateDirectory(root);
		}

		public Task<Metadata> CreateFolderAsync(string path)
		{
			var localPath = LocalPath(path);
			if (Exists(localPath))
			{
				throw new ApiException<CreateFolderError>(new CreateFolderError(), "path/conflict/folder/");
			}
			Directory.CreateDirectory(localPath);
			return Task.FromResult(Metadata.Of(localPath));
		}

		public Task<Metadata> DeleteAsync(string path)
		{
			var metadata = Lookup(path, lookup => new DeleteError(lookup));
			if (metadata.IsFolder)
			{
				Directory.Delete(LocalPath(path), true);
			}
			else
			{
				File.Delete(LocalPath(path));
			}
			return Task.FromResult(metadata);
		}

		public Task<Metadata> MoveAsync(string fromPath, string toPath)
		{
			return RelocateAsync(fromPath, toPath, true);
		}

		/// <summary>
		/// This stub copies only files, since File.Copy throws on a folder, while Dropbox copies
		/// folders too.
		/// </summary>
		public Task<Metadata> CopyAsync(string fromPath, string toPath)
		{
			return RelocateAsync(fromPath, toPath, false);
		}

		/// <summary>
		/// Given "/", this stub returns the root as a folder, whereas Dropbox does not support
		/// metadata for the root folder.
		/// </summary>
		public Task<Metadata> GetMetadataAsync(string path)
		{
			return Task.FromResult(Lookup(path, lookup => new GetMetadataError(lookup)));
		}

		public async Task<FileMetadata> UploadAsync(CommitInfo commitInfo, Stream body)
		{
			var localPath = LocalPath(commitInfo.Path);
			if (Directory.Exists(localPath))
			{
				throw new ApiException<UploadError>(new UploadError(), "path/conflict/folder/");
			}
			Directory.CreateDirectory(Path.GetDirectoryName(localPath));
			using (var file = File.Create(localPath))
			{
				await body.CopyToAsync(file);
			}
			return Metadata.Of(localPath).AsFile;
		}

		public Task<DownloadResponse> DownloadAsync(string path)
		{
			var metadata = Lookup(path, lookup => new DownloadError(lookup));
			if (!metadata.IsFile)
			{
				throw new ApiException<DownloadError>(new DownloadError(new LookupError(false)), "path/not_file/");
			}
			return Task.FromResult(new DownloadResponse(File.ReadAllBytes(LocalPath(path))));
		}

		/// <summary>
		/// The root may be given here as "/" or as an empty string, since LocalPath trims slashes;
		/// Dropbox takes the root only as an empty string and rejects "/".
		/// </summary>
		public Task<ListFolderResult> ListFolderAsync(string path)
		{
			if (!Lookup(path, lookup => new ListFolderError(lookup)).IsFolder)
			{
				throw new ApiException<ListFolderError>(new ListFolderError(new LookupError(false)), "path/not_folder/");
			}
			return Task.FromResult(Page(path, 0));
		}

		/// <param name="cursor">The cursor of the page before: where the listing goes on, and the folder's path.</param>
		public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
		{
			// The cursor here is plain text: the next start index, a colon, then the folder path,
			// so the path may itself contain colons. Dropbox's cursors are opaque strings instead.
			var parts = cursor.Split(new[] { ':' }, 2);
			Lookup(parts[1], lookup => new ListFolderContinueError(lookup));
			return Task.FromResult(Page(parts[1], int.Parse(parts[0])));
		}

		internal string LocalPath(string path)
		{
			return Path.Combine(_root, path.Trim('/'));
		}

		internal bool Exists(string localPath)
		{
			return File.Exists(localPath) || Directory.Exists(localPath);
		}

		private Metadata Lookup<TError>(string path, Func<LookupError, TError> error)
		{
			var localPath = LocalPath(path);
			if (!Exists(localPath))
			{
				throw new ApiException<TError>(error(new LookupError(true)), "path/not_found/");
			}
			return Metadata.Of(localPath);
		}

		private Task<Metadata> RelocateAsync(string fromPath, string toPath, bool move)
		{
			var metadata = Lookup(fromPath, lookup => new RelocationError(lookup));
			var from = LocalPath(fromPath);
			var to = LocalPath(toPath);
			if (Exists(to))
			{
				throw new ApiException<RelocationError>(new RelocationError(null), "to/conflict/");
			}
			Directory.CreateDirectory(Path.GetDirectoryName(to));
			if (!move)
			{
				File.Copy(from, to);
			}
			else if (metadata.IsFolder)
			{
				Directory.Move(from, to);
			}
			else
			{
				File.Move(from, to);
			}
			return Task.FromResult(Metadata.Of(to));
		}

		private ListFolderResult Page(string path, int start)
		{
			var entries = Directory.EnumerateFileSystemEntries(LocalPath(path))
				.OrderBy(entry => entry, StringComparer.Ordinal)
				.Skip(start)
				.Take(PageSize + 1)
				.Select(Metadata.Of)
				.ToList();
			return new ListFolderResult(entries.Take(PageSize).ToList(), entries.Count > PageSize, (start + PageSize) + ":" + path);
		}
	}

	public class CommitInfo
	{
		public CommitInfo(string path)
		{
			Path = path;
		}

		public string Path { get; }
	}

	/// <summary>
	/// A file or folder.
	/// </summary>
	public class Metadata
	{
		internal Metadata(string name, bool isFolder)
		{
			Name = name;
			IsFolder = isFolder;
		}

		public string Name { get; }

		public bool IsFolder { get; }

		public bool IsFile => !IsFolder;

		/// <summary>
		/// Entries of deleted files are never listed here.
		/// </summary>
		public bool IsDeleted => false;

		public FileMetadata AsFile => this as FileMetadata;

		internal static Metadata Of(string localPath)
		{
			var file = new System.IO.FileInfo(localPath);
			return file.Exists ? new FileMetadata(file) : new Metadata(file.Name, true);
		}
	}

	public class FileMetadata : Metadata
	{
		internal FileMetadata(System.IO.FileInfo file)
			: base(file.Name, false)
		{
			Size = (ulong)file.Length;
			ServerModified = file.LastWriteTimeUtc;
		}

		public ulong Size { get; }

		public DateTime ServerModified { get; }
	}

	public class ListFolderResult
	{
		internal ListFolderResult(IList<Metadata> entries, bool hasMore, string cursor)
		{
			Entries = entries;
			HasMore = hasMore;
			Cursor = cursor;
		}

		public IList<Metadata> Entries { get; }

		public bool HasMore { get; }

		public string Cursor { get; }
	}

	public class DownloadResponse
	{
		private readonly byte[] _content;

		internal DownloadResponse(byte[] content)
		{
			_content = content;
		}

		public Task<Stream> GetContentAsStreamAsync()
		{
			return Task.FromResult<Stream>(new MemoryStream(_content));
		}
	}

	/// <summary>
	/// Why a path was not found: nothing is there, or what is there is not of the kind asked for.
	/// </summary>
	public class LookupError
	{
		internal LookupError(bool isNotFound)
		{
			IsNotFound = isNotFound;
		}

		public bool IsNotFound { get; }
	}

	/// <summary>
	/// An error that carries the failed lookup of a path, or none when the call failed otherwise.
	/// </summary>
	public abstract class PathLookupError
	{
		protected PathLookupError(LookupError lookup)
		{
			Lookup = lookup;
		}

		protected LookupError Lookup { get; }
	}

	public class CreateFolderError
	{
	}

	public class UploadError
	{
	}

	public class DeleteError : PathLookupError
	{
		internal DeleteError(LookupError lookup) : base(lookup) { }

		public bool IsPathLookup => Lookup != null;
	}

	public class RelocationError : PathLookupError
	{
		internal RelocationError(LookupError lookup) : base(lookup) { }

		public bool IsFromLookup => Lookup != null;
	}

	public class DownloadError : PathLookupError
	{
		internal DownloadError(LookupError lookup) : base(lookup) { }

		public bool IsPath => Lookup != null;
	}

	public class ListFolderError : PathLookupError
	{
		internal ListFolderError(LookupError lookup) : base(lookup) { }

		public bool IsPath => Lookup != null;
	}

	public class ListFolderContinueError : PathLookupError
	{
		internal ListFolderContinueError(LookupError lookup) : base(lookup) { }

		public bool IsPath => Lookup != null;
	}

	public class GetMetadataError : PathLookupError
	{
		internal GetMetadataError(LookupError lookup) : base(lookup) { }

		public bool IsPath => Lookup != null;

		public Path AsPath => IsPath ? new Path(Lookup) : null;

		public class Path
		{
			internal Path(LookupError value)
			{
				Value = value;
			}

			public LookupError Value { get; }
		}
	}
}
