/*
 * Runs the shared file system tests on DropboxStorage and adds checks of listing past one page, of
 * the download link that serves as a file's address, and of which refused calls become which file
 * system exceptions.
 */
using System.Threading.Tasks;
using CKSource.FileSystem.Dropbox;
using CKSource.FileSystem.Exceptions;
using Xunit;

namespace CKSource.FileSystem.Tests
{
	/// <summary>
	/// DropboxStorage through the Dropbox SDK's stand-in (stubs/Dropbox.Api), whose listings come in pages of 100.
	/// </summary>
	public class DropboxStorageTests : FileSystemTests
	{
		/// <summary>
		/// Every test uses the same token and so the same account; the per-test Root keeps their
		/// items apart.
		/// </summary>
		protected override IFileSystem Create(string root) => new DropboxStorage("test-token", root);

		[Fact]
		public Task AFolderLongerThanAPageIsListedInPages() => AssertPagedListingAsync(101);

		[Fact]
		public async Task TheUrlIsTheFilesOneSharedLinkForDownload()
		{
			var fileSystem = await CreateUnderRootAsync();
			await WriteTextAsync(fileSystem, "/a.txt", "a");
			var url = await fileSystem.GetUrlAsync("/a.txt", None);
			Assert.EndsWith("/a.txt?dl=1", url);
			// Asking again yields the same URL, so an existing link is reused rather than a second
			// one made.
			Assert.Equal(url, await fileSystem.GetUrlAsync("/a.txt", None));
		}

		[Fact]
		public async Task RefusedCallsBecomeFileSystemExceptions()
		{
			var fileSystem = await CreateUnderRootAsync();
			await fileSystem.CreateFolderAsync("/f/", None);
			await WriteTextAsync(fileSystem, "/a.txt", "a");
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.GetFileInfoAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.ReadAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.DeleteFileAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.MoveFileAsync("/missing.txt", "/b.txt", None));
			await Assert.ThrowsAsync<FileMissingException>(() => fileSystem.GetUrlAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => fileSystem.GetFolderInfoAsync("/missing/", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => fileSystem.GetFolderInfosAsync("/missing/", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => fileSystem.DeleteFolderAsync("/missing/", None));
			// Copying a file onto itself, and creating a folder that already exists because it was
			// made above, are refused as permission errors, not as missing items.
			await Assert.ThrowsAsync<PermissionDeniedException>(() => fileSystem.CopyFileAsync("/a.txt", "/a.txt", None));
			await Assert.ThrowsAsync<PermissionDeniedException>(() => fileSystem.CreateFolderAsync("/f/", None));
		}
	}
}
