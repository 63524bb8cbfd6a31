using System.IO;
using System.Threading.Tasks;
using CKSource.FileSystem.Exceptions;
using CKSource.FileSystem.Ftp;
using Xunit;

namespace CKSource.FileSystem.Tests
{
	/// <summary>
	/// FtpStorage against pyftpdlib: plain FTP on port 2121, explicit TLS on port 2122 (tests/run starts both).
	/// </summary>
	public class FtpStorageTests : FileSystemTests
	{
		protected override IFileSystem Create(string root) => new FtpStorage("127.0.0.1", "2121", "tester", "secret", root);

		[Fact]
		public async Task AFileIsWrittenAndReadOverExplicitTls()
		{
			// Port 2122 is the explicit TLS server. The handler accepts its certificate so the
			// connection can open.
			var fileSystem = new FtpStorage("127.0.0.1", "2122", "tester", "secret", "/", "tls")
			{
				OnConnect = client => client.ValidateCertificate += (control, e) => e.Accept = true,
			};
			// This storage is rooted at "/", so every path here is prefixed with Root.
			await fileSystem.CreateFolderAsync(Root, None);
			await WriteTextAsync(fileSystem, Root + "a.txt", "secret text");
			// tests/ftps.py lets one address hold two connections, so each read must close its own.
			for (var i = 0; i < 3; i++)
			{
				Assert.Equal("secret text", await ReadTextAsync(fileSystem, Root + "a.txt"));
			}
		}

		[Fact]
		public async Task MissingItemsThrow()
		{
			var fileSystem = await CreateUnderRootAsync();
			await Assert.ThrowsAsync<FileNotFoundException>(() => fileSystem.GetFileInfoAsync("/missing.txt", None));
			await Assert.ThrowsAsync<FolderMissingException>(() => fileSystem.GetFolderInfoAsync("/missing/", None));
		}
	}
}
