/*
 * Runs the shared file system tests on AmazonStorage and adds checks of its own: storage built
 * from environment credentials, listing past one page, the address a key is given, and which
 * exceptions S3 errors turn into.
 */
using System.Threading.Tasks;
using CKSource.FileSystem.Amazon;
using CKSource.FileSystem.Exceptions;
using Xunit;

namespace CKSource.FileSystem.Tests
{
	/// <summary>
	/// AmazonStorage against s3rver, which AWS_ENDPOINT_URL_S3 points the SDK at (tests/run sets it and the keys).
	/// </summary>
	public class AmazonStorageTests : FileSystemTests
	{
		private const string Bucket = "test-bucket";

		protected override IFileSystem Create(string root) => new AmazonStorage("S3RVER", "S3RVER", Bucket, "us-east-1", root);

		protected override int ProgressCallsOfAFolderMove => 2;

		[Fact]
		public async Task FilesWorkWithTheEnvironmentsCredentials()
		{
			// The folder is made with the key-based storage first, because the storage under test
			// gets its credentials only from the environment.
			await Create("/").CreateFolderAsync(Root, None);
			await AssertFileOperationsAsync(new AmazonStorage(Bucket, Root));
		}

		[Fact]
		public Task AFolderOfMoreThanAThousandFilesIsListedInPages() => AssertPagedListingAsync(1001);

		[Fact]
		public async Task TheUrlIsTheKeysPublicAddress()
		{
			// No file is written: the address comes from the root "/www" and the path alone, with
			// the path's leading slash dropped.
			Assert.Equal("https://test-bucket.s3.amazonaws.com/www/a.txt", await Create("/www").GetUrlAsync("/a.txt", None));
		}

		[Fact]
		public async Task ErrorsBecomeFileSystemExceptions()
		{
			var fileSystem = await CreateUnderRootAsync();
			// A key starting with "missing.txt" now exists, so the missing-file lookups below must
			// not accept a prefix match.
			await WriteTextAsync(fileSystem, "/missing.txt.old", "x");
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.GetFileInfoAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => fileSystem.GetFolderInfoAsync("/missing/", None));
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.ReadAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => new AmazonStorage("S3RVER", "S3RVER", "no-bucket", "us-east-1", "/").GetFolderInfosAsync("/x/", None));
			// Only the secret key differs, and the refusal must surface as a permission error
			// rather than a missing file.
			await Assert.ThrowsAsync<PermissionDeniedException>(() => new AmazonStorage("S3RVER", "wrong", Bucket, "us-east-1", "/").ReadAsync("/a.txt", None));
		}
	}
}
