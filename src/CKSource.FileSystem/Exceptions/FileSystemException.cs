/*
 * Exception types that a file system raises for a failed operation, each keeping the failing path
 * next to the message. The missing-file and missing-folder kinds build their message from the
 * path, while a permission failure takes the caller's message.
 */
using System;

namespace CKSource.FileSystem.Exceptions
{
	/// <summary>
	/// A file system operation that failed on a path.
	/// </summary>
	public abstract class FileSystemException : Exception
	{
		protected FileSystemException(string path, string message, Exception innerException)
			: base(message, innerException)
		{
			Path = path;
		}

		public string Path { get; }
	}

	public class PermissionDeniedException : FileSystemException
	{
		public PermissionDeniedException(string path, string message, Exception innerException)
			: base(path, message, innerException)
		{
		}
	}

	public class FileMissingException : FileSystemException
	{
		public FileMissingException()
			: this(null)
		{
		}

		/// <summary>
		/// The parameterless constructor passes null here, so Path is null and the message is just
		/// "File is missing: ", since concatenating null adds nothing.
		/// </summary>
		public FileMissingException(string path, Exception innerException = null)
			: base(path, "File is missing: " + path, innerException)
		{
		}
	}

	public class FolderMissingException : FileSystemException
	{
		public FolderMissingException()
			: this(null)
		{
		}

		public FolderMissingException(string path, Exception innerException = null)
			: base(path, "Folder is missing: " + path, innerException)
		{
		}
	}
}
