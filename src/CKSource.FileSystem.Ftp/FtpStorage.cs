using System;
using System.IO;
using System.Linq;
using System.Net;
using CKSource.FileSystem.Exceptions;
using FluentFTP;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CKSource.FileSystem.Ftp
{
    /// <summary>
    /// All values are supplied to the constructor, so nothing has to be loaded later.
    /// </summary>
    internal class FtpFileInfo : FileInfo
    {
        public FtpFileInfo(string path, DateTime updateDate, long size)
            : base(Path.GetFileName(path))
        {
            this.Size = size;
            this.UpdateDate = updateDate;
			// The MIME type is derived from the file name only, never from the content.
			this.MimeType = MimeMapping.GetMimeMapping(this.Name);
		}

		/// <inheritdoc />
		protected override Task LoadAsync(CancellationToken cancellationToken)
		{
			return Task.FromResult(true);
		}
	}

	/// <summary>
	/// The stream of a file being read, which disconnects its FTP client when it is disposed.
	/// </summary>
	internal class FtpReadStream : Stream
	{
		private readonly Stream _stream;

		/// <summary>
		/// Owned by this stream: the read only works while this connection stays open.
		/// </summary>
		private readonly FtpClient _ftpClient;

		public FtpReadStream(Stream stream, FtpClient ftpClient)
		{
			_stream = stream;
			_ftpClient = ftpClient;
		}

		public override bool CanRead { get { return _stream.CanRead; } }

		public override bool CanSeek { get { return _stream.CanSeek; } }

		public override bool CanWrite { get { return _stream.CanWrite; } }

		public override long Length { get { return _stream.Length; } }

		public override long Position { get { return _stream.Position; } set { _stream.Position = value; } }

		public override void Flush()
		{
			_stream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return _stream.Read(buffer, offset, count);
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return _stream.ReadAsync(buffer, offset, count, cancellationToken);
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return _stream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_stream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_stream.Write(buffer, offset, count);
		}

		/// <summary>
		/// Disposing the stream also closes the FTP connection opened for it in ReadAsync.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The data stream is closed before the client that carries it.
				_stream.Dispose();
				_ftpClient.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// <para>An implementation of FtpStorage  stores files on the (s)FTP server.</para>
	/// <para>The underlying <a href="http://netftp.codeplex.com/">NetFtpClient</a> requires <a href="http://msdn.microsoft.com/pl-pl/library/hh162529.aspx">.NET Framework 4.0</a>.</para>
	/// <para>Since FTP has serious limitations on the number of concurrent FTP connections (8 at the same time for ProFTP), one should never store inventory of files and folders using this backend in production unless this is worked around using memory caching (e.g. using the WebCache provider).</para>
	/// <param name="root">Root folder. Normally this is a folder directly under FTP home, such as "/www".</param>
	/// </summary>
	public class FtpStorage : IFileSystem
	{
		/// <summary>
		/// Hostname of the FTP.
		/// </summary>
		private readonly string _host;

		/// <summary>
		/// Port of the FTP. Almost always either 21 for normal FTP or 22 for (s)FTP.
		/// </summary>
		private readonly int _port;

		/// <summary>
		/// FTP credentials: user name and password.
		/// </summary>
		private readonly NetworkCredential _credential;

		/// <summary>
		/// Root folder. Normally this is a folder directly under FTP home, such as "/www".
		/// </summary>
		private readonly string _root;

		/// <summary>
		/// Whether to use SSL/TLS when downloading.
		/// </summary>
		private readonly FtpEncryptionMode _ftpEncryption;

		/// <summary>
		/// Constructor of FTP storage provider.
		/// </summary>
		public FtpStorage(string host, string port, string userName, string password, string root, string ftpEncryption)
		{
			// Keys are case-sensitive. Any other value makes the indexer below throw
			// KeyNotFoundException.
			var ftpEncryptions = new System.Collections.Generic.Dictionary<string, FtpEncryptionMode>
			{
				{ "none", FtpEncryptionMode.None },
				{ "ssl", FtpEncryptionMode.Implicit },
				{ "tls", FtpEncryptionMode.Explicit }
			};

			_host = host;
			// A non-numeric port makes construction throw FormatException.
			_port = int.Parse(port);
			_credential = new NetworkCredential(userName, password);
			_ftpEncryption = ftpEncryptions[ftpEncryption];
			_root = root;
		}

		/// <summary>
		/// Constructor of FTP storage provider.
		/// </summary>
		public FtpStorage(string host, string port, string userName, string password, string root)
			: this(host, port, userName, password, root, "none")
		{
		}

		/// <summary>
		/// FTP client event, allowing to attach custom operations before FTP connection is established.
		/// </summary>
		public Action<FtpClient> OnConnect { get; set; }

		/// <inheritdoc />
		public async Task CreateFolderAsync(string path, CancellationToken cancellationToken)
		{
			// Each operation opens its own connection and closes it when done.
			using (var ftpClient = CreateFtpClient())
			{
				await ftpClient.CreateDirectoryAsync(GetFtpPath(path));
			}
		}

		/// <inheritdoc />
		public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				await ftpClient.DeleteFileAsync(GetFtpPath(path));
			}
		}

		/// <inheritdoc />
		public async Task DeleteFolderAsync(string path, CancellationToken cancellationToken)
		{
			await DeleteFolderAsync(path, (total, current) => { }, cancellationToken);
		}

		/// <inheritdoc />
		public async Task DeleteFolderAsync(string path, Action<int, int> progressAction, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				await ftpClient.DeleteDirectoryAsync(GetFtpPath(path));
			}
		}

		/// <inheritdoc />
		public async Task MoveFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				await ftpClient.RenameAsync(GetFtpPath(srcPath), GetFtpPath(destPath));
			}
		}

		/// <inheritdoc />
		public async Task MoveFolderAsync(string srcPath, string destPath, CancellationToken cancellationToken)
		{
			await MoveFolderAsync(srcPath, destPath, (total, current) => { }, cancellationToken);
		}

		/// <inheritdoc />
		public async Task MoveFolderAsync(string srcPath, string destPath, Action<int, int> progressAction, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				await ftpClient.RenameAsync(GetFtpPath(srcPath), GetFtpPath(destPath));
			}
		}

		/// <inheritdoc />
		public async Task CopyFileAsync(string srcPath, string destPath, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				using (var stream = await ftpClient.OpenReadAsync(GetFtpPath(srcPath)))
				using (var destStream = await ftpClient.OpenWriteAsync(GetFtpPath(destPath)))
				{
					// 81920 bytes is the same buffer size Stream.CopyToAsync uses by default.
					await stream.CopyToAsync(destStream, 81920, cancellationToken);
				}
			}
		}

		/// <inheritdoc />
		public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				return await ftpClient.FileExistsAsync(GetFtpPath(path));
			}
		}

		/// <inheritdoc />
		public async Task<bool> FolderExistsAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				return await ftpClient.DirectoryExistsAsync(GetFtpPath(path));
			}
		}

		/// <inheritdoc />
		public async Task WriteAsync(Stream fileStream, string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				using (var ftpStream = await ftpClient.OpenWriteAsync(GetFtpPath(path)))
				{
					await fileStream.CopyToAsync(ftpStream, 81920, cancellationToken);
				}
			}
		}

		/// <inheritdoc />
		public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken)
		{
			// Not wrapped in using: the client must stay open after this method returns and is
			// disposed by the returned stream.
			var ftpClient = CreateFtpClient();
			try
			{
				return new FtpReadStream(await ftpClient.OpenReadAsync(GetFtpPath(path)), ftpClient);
			}
			catch
			{
				// No stream will own the client once opening fails, so it is released here before
				// rethrowing.
				ftpClient.Dispose();
				throw;
			}
		}

		/// <inheritdoc />
		public async Task<FolderListResult> GetFolderInfosAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				var items = await ftpClient.GetListingAsync(GetFtpPath(path));

				// The whole listing comes back in one result with no continuation.
				return new FolderListResult(items.Where(x => x.Type == FtpFileSystemObjectType.Directory).Select(x => new FolderInfo(x.Name)).ToList());
			}
		}

		/// <inheritdoc />
		public Task<FolderListResult> GetFolderInfosAsync(IFolderListContinuation folderListContinuation, CancellationToken cancellationToken)
		{
			// NOTE: FTP never sends 'continuation'
			return Task.FromResult(new FolderListResult(new FolderInfo[0], null));
		}

		/// <inheritdoc />
		public async Task<FileListResult> GetFileInfosAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				var items = await ftpClient.GetListingAsync(GetFtpPath(path));

				return new FileListResult(items.Where(x => x.Type == FtpFileSystemObjectType.File).Select(x => new FtpFileInfo(GetFtpPath(Path.Combine(path, x.Name)), x.Modified, x.Size)).ToList());
			}
		}

		/// <inheritdoc />
		public Task<FileListResult> GetFileInfosAsync(IFileListContinuation fileListContinuation, CancellationToken cancellationToken)
		{
			// NOTE: FTP never sends 'continuation'
			return Task.FromResult(new FileListResult(new FtpFileInfo[0], null));
		}

		/// <inheritdoc />
		public async Task<FolderInfo> GetFolderInfoAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				// The folder name is taken from the caller's path, not from the server, after the
				// existence check.
				if (!await ftpClient.DirectoryExistsAsync(GetFtpPath(path)))
				{
					throw new FolderMissingException(path);
				}

				return new FolderInfo(Path.GetFolderName(path));
			}
		}

		/// <inheritdoc />
		public async Task<FileInfo> GetFileInfoAsync(string path, CancellationToken cancellationToken)
		{
			using (var ftpClient = CreateFtpClient())
			{
				var file = await ftpClient.GetObjectInfoAsync(GetFtpPath(path));

				// A null object info means the file does not exist.
				if (file == null)
				{
					throw new FileNotFoundException();
				}

				// Date and size each cost another request on the same connection.
				var modificationDate = await ftpClient.GetModifiedTimeAsync(GetFtpPath(path));
				var size = await ftpClient.GetFileSizeAsync(GetFtpPath(path));

				return new FtpFileInfo(GetFtpPath(path), modificationDate, size);
			}
		}

		/// <inheritdoc />
		public Task<string> GetUrlAsync(string path, CancellationToken cancellationToken)
		{
			// NOTE: FTP does not support 'url' operation
			return Task.FromResult((string)null);
		}

		private string GetFtpPath(string path)
		{
			// Unlike the Dropbox path, a trailing separator is not stripped here.
			return Path.Combine(_root, path);
		}

		/// <summary>
		/// Creates a new instance of FTP client as per initialization settings like host, port, credentials and so on.
		/// </summary>
		/// <returns></returns>
		private FtpClient CreateFtpClient()
		{
			var ftpClient = new FtpClient
			{
				Credentials = _credential,
				Host = _host,
				Port = _port,
				EncryptionMode = _ftpEncryption,
			};

			// Runs after the settings are assigned and before connecting, so the handler can
			// change any of them.
			if (OnConnect != null)
			{
				OnConnect(ftpClient);
			}

			// Connect is synchronous, so every operation blocks its thread while the connection is
			// set up.
			ftpClient.Connect();
			return ftpClient;
		}
	}
}
