using System;
using System.Threading;
using System.Threading.Tasks;

namespace CKSource.FileSystem
{
	/// <summary>
	/// A file of a file system.
	/// </summary>
	public abstract class FileInfo
	{
		/// <summary>
		/// Size, UpdateDate and MimeType stay at their defaults until a subclass sets them,
		/// normally in LoadAsync.
		/// </summary>
		protected FileInfo(string name)
		{
			Name = name;
		}

		public string Name { get; }

		/// <summary>
		/// In bytes: the tests expect 5 for a file holding "hello".
		/// </summary>
		public long Size { get; protected set; }

		/// <summary>
		/// The tests compare it with DateTime.UtcNow, so back ends are expected to report UTC.
		/// </summary>
		public DateTime UpdateDate { get; protected set; }

		public string MimeType { get; protected set; }

		/// <summary>
		/// Loads the file's details from its storage again.
		/// </summary>
		public Task RefreshAsync(CancellationToken cancellationToken)
		{
			// Reloading is the same call as the first load, so LoadAsync must be safe to run more
			// than once on one instance.
			return LoadAsync(cancellationToken);
		}

		/// <summary>
		/// Loads the file's details from its storage.
		/// </summary>
		protected abstract Task LoadAsync(CancellationToken cancellationToken);
	}

	/// <summary>
	/// A folder of a file system.
	/// </summary>
	public class FolderInfo
	{
		public FolderInfo(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
