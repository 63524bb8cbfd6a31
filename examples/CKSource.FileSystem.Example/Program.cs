/*
 * Picks a storage backend from the command line and runs one demo pass against it through
 * IFileSystem alone. Main hands the arguments to Create, and a null result means no backend
 * matched, so the usage text is printed and the exit code is 2. Otherwise RunAsync runs to
 * completion before Main returns 0. RunAsync keeps a fixed order: make sure /example/ exists,
 * write hello.txt into it, list the folder, read the file back, then ask for its URL. The later
 * steps rely on that earlier write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CKSource.FileSystem.Amazon;
using CKSource.FileSystem.Azure;
using CKSource.FileSystem.Dropbox;
using CKSource.FileSystem.Ftp;
using Microsoft.WindowsAzure.Storage;

namespace CKSource.FileSystem.Example
{
	/// <summary>
	/// Makes the <see cref="IFileSystem"/> that the command line names, then through the interface alone creates a folder,
	/// writes a file in it, lists the folder's files, reads the file back and prints its URL.
	/// </summary>
	internal static class Program
	{
		private const string Usage = "usage: CKSource.FileSystem.Example.exe amazon SECRET KEY BUCKET REGION | azure CONNECTION-STRING CONTAINER | dropbox TOKEN | ftp HOST PORT USER PASSWORD ROOT";

		private static int Main(string[] args)
		{
			var fileSystem = Create(args);
			if (fileSystem == null)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			// GetResult blocks until the run ends and rethrows the first exception unwrapped, not
			// as an AggregateException, so a failed storage call ends the process with that error
			// instead of returning 0.
			RunAsync(fileSystem, CancellationToken.None).GetAwaiter().GetResult();
			return 0;
		}

		private static IFileSystem Create(string[] args)
		{
			// The key joins the first argument and the total argument count, so "azure 3" means
			// the word azure plus two values. With no arguments the key is " 0", and any missing
			// or extra value falls to default.
			switch (args.FirstOrDefault() + " " + args.Length)
			{
				case "amazon 5":
					return new AmazonStorage(args[1], args[2], args[3], args[4]);
				case "azure 3":
					var storageAccount = CloudStorageAccount.Parse(args[1]);
					// AzureStorage leaves the container to its user.
					storageAccount.CreateCloudBlobClient().GetContainerReference(args[2]).CreateIfNotExists();
					return new AzureStorage(storageAccount, args[2], "/");
				case "dropbox 2":
					return new DropboxStorage(args[1]);
				case "ftp 6":
					return new FtpStorage(args[1], args[2], args[3], args[4], args[5]);
				default:
					return null;
			}
		}

		private static async Task RunAsync(IFileSystem fileSystem, CancellationToken cancellationToken)
		{
			if (!await fileSystem.FolderExistsAsync("/example/", cancellationToken))
			{
				await fileSystem.CreateFolderAsync("/example/", cancellationToken);
				Console.WriteLine("created folder /example/");
			}

			await fileSystem.WriteAsync(new MemoryStream(Encoding.UTF8.GetBytes("Hello from CKSource.FileSystem")), "/example/hello.txt", cancellationToken);
			Console.WriteLine("wrote /example/hello.txt");

			foreach (var file in (await fileSystem.GetFileInfosAsync("/example/", cancellationToken)).Files)
			{
				Console.WriteLine("listed {0}: {1} bytes", file.Name, file.Size);
			}

			// Disposing the reader also disposes the stream that ReadAsync returned.
			using (var reader = new StreamReader(await fileSystem.ReadAsync("/example/hello.txt", cancellationToken)))
			{
				Console.WriteLine("read: " + await reader.ReadToEndAsync());
			}

			Console.WriteLine("URL: " + await fileSystem.GetUrlAsync("/example/hello.txt", cancellationToken));
		}
	}
}
