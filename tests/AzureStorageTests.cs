/*
 * Runs the shared file system tests on AzureStorage over the local development account and expects
 * a different MIME type for written text files. It adds checks of paging past 5000 files, of blob
 * and container addresses, and of the exceptions that storage errors become.
 */
using System.Threading.Tasks;
using CKSource.FileSystem.Azure;
using CKSource.FileSystem.Exceptions;
using Microsoft.WindowsAzure.Storage;
using Xunit;

namespace CKSource.FileSystem.Tests
{
	/// <summary>
	/// AzureStorage against Azurite, the development storage account.
	/// </summary>
	public class AzureStorageTests : FileSystemTests
	{
		private const string Container = "test-container";

		static AzureStorageTests()
		{
			// Runs once before any test of the class and blocks until the container exists, since
			// every storage below is built on it.
			CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(Container).CreateIfNotExistsAsync().Wait();
		}

		protected override IFileSystem Create(string root) => new AzureStorage(CloudStorageAccount.DevelopmentStorageAccount, Container, root);

		protected override string MimeTypeOfATextFile => "application/octet-stream";

		[Fact]
		public Task AFolderOfMoreThanFiveThousandFilesIsListedInPages() => AssertPagedListingAsync(5001);

		[Fact]
		public async Task TheUrlIsTheBlobsOrTheContainersAddress()
		{
			var fileSystem = Create("/www");
			Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/test-container/www/a.txt", await fileSystem.GetUrlAsync("/a.txt", None));
			// With root "/" and path "/" the address is the container's own, ending in a slash.
			Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/test-container/", await Create("/").GetUrlAsync("/", None));
		}

		[Fact]
		public async Task ErrorsBecomeFileSystemExceptions()
		{
			var fileSystem = await CreateUnderRootAsync();
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.GetFileInfoAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => fileSystem.GetFolderInfoAsync("/missing/", None));
			// Same account name and blob endpoint as the development account but a different key,
			// so requests are refused; no queue, table or file endpoints are given.
			var wrongKey = new AzureStorage(new CloudStorageAccount(new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials("devstoreaccount1", "d3Jvbmc="), CloudStorageAccount.DevelopmentStorageAccount.BlobEndpoint, null, null, null), Container, "/");
			await Assert.ThrowsAsync<PermissionDeniedException>(() => wrongKey.GetFileInfoAsync("/a.txt", None));
		}
	}
}
