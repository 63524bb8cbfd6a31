/*
 * Converts an Amazon service error into a file-system exception: any status other than 404 is
 * returned as a permission error, while a 404 is thrown as a missing-folder or missing-file error.
 */
using System.Net;
using Amazon.Runtime;
using CKSource.FileSystem.Exceptions;

namespace CKSource.FileSystem.Amazon
{
	internal static class ExceptionHelper
	{
		public static FileSystemException ToFileSystemException(this AmazonServiceException amazonException, string path, string unauthorizedMessage)
		{
			if (amazonException.StatusCode != HttpStatusCode.NotFound)
			{
				return new PermissionDeniedException(path, unauthorizedMessage, amazonException);
			}

			// A trailing slash marks a folder path, so "docs/" throws FolderMissingException while
			// "docs/a.txt" throws FileMissingException.
			if (path.EndsWith("/"))
			{
				throw new FolderMissingException(path, amazonException);
			}

			throw new FileMissingException(path, amazonException);
		}
	}
}
