/*
 * Carries the folder path and S3 marker needed to resume a paged folder or file listing.
 */
namespace CKSource.FileSystem.Amazon
{
    internal class AmazonListContinuation : IFolderListContinuation, IFileListContinuation
    {
        public AmazonListContinuation(string path, string marker)
        {
            Path = path;
            Marker = marker;
        }

        public string Path { get; }

        public string Marker { get; }
    }
}
