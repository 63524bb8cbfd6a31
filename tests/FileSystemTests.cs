/*
 * Shared test base: each back end's test class supplies Create, which builds a storage rooted at a
 * given path, and may override the expected progress-call count and MIME type. It then inherits
 * the folder and file tests and the paged-listing helper. Every test first creates a fresh folder
 * named by Root through a storage rooted at "/", then works through a second storage rooted at
 * that folder, so tests don't share items. Text goes in and out as UTF-8 through the write and
 * read helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CKSource.FileSystem.Tests
{
	/// <summary>
	/// The folder and file operations that every back end tests, each under a root of its own.
	/// </summary>
	public abstract class FileSystemTests
	{
		protected static readonly CancellationToken None = CancellationToken.None;

		/// <summary>
		/// Evaluated per instance, and xUnit makes a new instance for each test, so every test gets
		/// its own folder: "/t" followed by 32 hex digits and a slash.
		/// </summary>
		protected readonly string Root = "/t" + Guid.NewGuid().ToString("N") + "/";

		protected abstract IFileSystem Create(string root);

		/// <summary>
		/// How many times a folder move, and a folder delete, call their progress callback for a folder holding one file.
		/// </summary>
		protected virtual int ProgressCallsOfAFolderMove => 0;

		/// <summary>
		/// The MIME type that the storage gives a file written as "a.txt".
		/// </summary>
		protected virtual string MimeTypeOfATextFile => "text/plain";

		static FileSystemTests()
		{
			// Matches the 16 concurrent writes that AssertPagedListingAsync allows, so HTTP-based
			// back ends can open that many connections to one host.
			ServicePointManager.DefaultConnectionLimit = 16;
		}

		protected async Task<IFileSystem> CreateUnderRootAsync()
		{
			// The folder is created before the storage rooted at it is handed out and used.
			await Create("/").CreateFolderAsync(Root, None);
			return Create(Root);
		}

		protected static Task WriteTextAsync(IFileSystem fileSystem, string path, string text)
		{
			return fileSystem.WriteAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), path, None);
		}

		protected static async Task<string> ReadTextAsync(IFileSystem fileSystem, string path)
		{
			// Disposing the reader also disposes the stream that ReadAsync returned, releasing
			// whatever connection the read holds.
			using (var reader = new StreamReader(await fileSystem.ReadAsync(path, None)))
			{
				return await reader.ReadToEndAsync();
			}
		}

		[Fact]
		public async Task FoldersAreCreatedListedMovedAndDeleted()
		{
			var fileSystem = await CreateUnderRootAsync();
			await fileSystem.CreateFolderAsync("/docs/", None);
			await fileSystem.CreateFolderAsync("/docs/sub/", None);
			await WriteTextAsync(fileSystem, "/docs/sub/x.txt", "x");

			Assert.True(await fileSystem.FolderExistsAsync("/docs/", None));
			Assert.False(await fileSystem.FolderExistsAsync("/unknown/", None));
			Assert.Equal("docs", (await fileSystem.GetFolderInfoAsync("/docs/", None)).Name);
			Assert.Equal(new[] { "sub" }, (await fileSystem.GetFolderInfosAsync("/docs/", None)).Folders.Select(f => f.Name));

			var moves = 0;
			// The callback only counts calls; its total and current arguments go unchecked.
			await fileSystem.MoveFolderAsync("/docs/sub/", "/docs/moved/", (total, current) => moves++, None);
			Assert.False(await fileSystem.FolderExistsAsync("/docs/sub/", None));
			Assert.Equal("x", await ReadTextAsync(fileSystem, "/docs/moved/x.txt"));

			var deletes = 0;
			await fileSystem.DeleteFolderAsync("/docs/moved/", (total, current) => deletes++, None);
			Assert.False(await fileSystem.FolderExistsAsync("/docs/moved/", None));
			Assert.False(await fileSystem.FileExistsAsync("/docs/moved/x.txt", None));
			Assert.True(await fileSystem.FolderExistsAsync("/docs/", None));
			// A back end that reports no progress keeps the default of 0 for both counts.
			Assert.Equal(new[] { ProgressCallsOfAFolderMove, ProgressCallsOfAFolderMove }, new[] { moves, deletes });
		}

		[Fact]
		public async Task FilesAreWrittenReadListedCopiedMovedAndDeleted()
		{
			await AssertFileOperationsAsync(await CreateUnderRootAsync());
		}

		protected async Task AssertFileOperationsAsync(IFileSystem fileSystem)
		{
			await WriteTextAsync(fileSystem, "/a.txt", "hello");
			Assert.Equal("hello", await ReadTextAsync(fileSystem, "/a.txt"));
			Assert.True(await fileSystem.FileExistsAsync("/a.txt", None));
			Assert.False(await fileSystem.FileExistsAsync("/unknown.txt", None));

			var info = await fileSystem.GetFileInfoAsync("/a.txt", None);
			await info.RefreshAsync(None);
			// Checked after RefreshAsync, so the reloaded values must be right: "hello" is 5 UTF-8
			// bytes.
			Assert.Equal(new object[] { "a.txt", 5L, MimeTypeOfATextFile }, new object[] { info.Name, info.Size, info.MimeType });
			// A ten-minute window either side of the current UTC time allows for clock differences
			// with the storage.
			Assert.InRange(info.UpdateDate, DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow.AddMinutes(10));

			await fileSystem.CreateFolderAsync("/f/", None);
			await WriteTextAsync(fileSystem, "/f/b.txt", "b");
			await fileSystem.CopyFileAsync("/a.txt", "/f/c.txt", None);
			await fileSystem.MoveFileAsync("/f/c.txt", "/f/d.txt", None);
			await fileSystem.DeleteFileAsync("/a.txt", None);
			Assert.False(await fileSystem.FileExistsAsync("/a.txt", None));
			Assert.False(await fileSystem.FileExistsAsync("/f/c.txt", None));
			Assert.Equal("hello", await ReadTextAsync(fileSystem, "/f/d.txt"));
			// Sorted because the order a listing returns is not asserted.
			Assert.Equal(new[] { "b.txt", "d.txt" }, (await fileSystem.GetFileInfosAsync("/f/", None)).Files.Select(f => f.Name).OrderBy(n => n));
			// Looked up through a storage rooted at "/", showing that the rooted storage put the
			// file under Root.
			Assert.True(await Create("/").FileExistsAsync(Root + "f/b.txt", None));
		}

		/// <summary>
		/// Lists a folder of more files than a page holds, page by page.
		/// </summary>
		protected async Task AssertPagedListingAsync(int count)
		{
			var fileSystem = await CreateUnderRootAsync();
			var names = Enumerable.Range(0, count).Select(i => "f" + i + ".txt").ToList();
			// At most 16 writes run at once; each slot is released in finally so a failed write
			// doesn't keep it.
			using (var slots = new SemaphoreSlim(16))
			{
				await Task.WhenAll(names.Select(async name =>
				{
					await slots.WaitAsync();
					try
					{
						await WriteTextAsync(fileSystem, "/many/" + name, "x");
					}
					finally
					{
						slots.Release();
					}
				}));
			}

			var page = await fileSystem.GetFileInfosAsync("/many/", None);
			var listed = page.Files.Select(f => f.Name).ToList();
			// The first page must carry a continuation, or the listing was not paged at all.
			Assert.NotNull(page.Continuation);
			while (page.Continuation != null)
			{
				page = await fileSystem.GetFileInfosAsync(page.Continuation, None);
				listed.AddRange(page.Files.Select(f => f.Name));
			}
			// Comparing sorted lists catches names lost or repeated across pages. With 101 files
			// and pages of 100, the first call yields 100 names, the second 1 name and a null
			// continuation.
			Assert.Equal(names.OrderBy(n => n), listed.OrderBy(n => n));
		}
	}
}
