/*
 * Converts Azure storage errors into the file system's exceptions, choosing by the HTTP status of
 * the inner web response.
 */
using System.Net;
using CKSource.FileSystem.Exceptions;
using Microsoft.WindowsAzure.Storage;

namespace CKSource.FileSystem.Azure
{
    internal static class ExceptionHelper
    {
        public static FileSystemException ToFileSystemException(StorageException storageException, string path, string unauthorizedMessage)
        {
            if (((storageException.InnerException as WebException)?.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.NotFound)
            {
                return new PermissionDeniedException(path, unauthorizedMessage, storageException);
            }

            // Not-found errors are thrown here rather than returned; a trailing '/' from
            // GetAzurePath's folder form marks a folder.
            if (path.EndsWith("/"))
            {
                throw new FolderMissingException(path, storageException);
            }
            throw new FileMissingException(path, storageException);
        }
    }
}
