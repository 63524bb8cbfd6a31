// Stand-in for the Dropbox SDK (Dropbox.Api): shared links of an account, kept in a file beside its files.
// A link is the file:// URL of the stored file or folder, ending in "?dl=0" like Dropbox's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api.Sharing
{
	public class SharingUserRoutes
	{
		private readonly FilesUserRoutes _files;

		/// <summary>
		/// One line a link: its visibility, a tab, and the path.
		/// </summary>
		private readonly string _linksPath;

		internal SharingUserRoutes(FilesUserRoutes files, string linksPath)
		{
			_files = files;
			_linksPath = linksPath;
		}

		/// <summary>
		/// Lists the links of <paramref name="path"/>, all on one page.
		/// </summary>
		public Task<ListSharedLinksResult> ListSharedLinksAsync(string path, string cursor = null)
		{
			// Only links made for exactly this path are listed, whereas Dropbox also lists links
			// of the path's parent folders that give access to it.
			var links = ReadLinks().Where(link => link[1] == path).Select(link => Link(link[1], link[0] == "public")).ToList();
			return Task.FromResult(new ListSharedLinksResult(links, false, null));
		}

		public Task<SharedLinkMetadata> CreateSharedLinkWithSettingsAsync(string path, SharedLinkSettings settings)
		{
			if (!_files.Exists(_files.LocalPath(path)))
			{
				throw new ApiException<CreateSharedLinkError>(new CreateSharedLinkError(), "path/not_found/");
			}
			if (ReadLinks().Any(link => link[1] == path))
			{
				throw new ApiException<CreateSharedLinkError>(new CreateSharedLinkError(), "shared_link_already_exists/");
			}
			var isPublic = settings.RequestedVisibility is RequestedVisibility.Public;
			File.AppendAllLines(_linksPath, new[] { (isPublic ? "public" : "team_only") + "\t" + path });
			return Task.FromResult(Link(path, isPublic));
		}

		private IEnumerable<string[]> ReadLinks()
		{
			return File.Exists(_linksPath) ? File.ReadAllLines(_linksPath).Select(line => line.Split('\t')) : new string[0][];
		}

		private SharedLinkMetadata Link(string path, bool isPublic)
		{
			var localPath = _files.LocalPath(path);
			return new SharedLinkMetadata(new Uri(localPath).AbsoluteUri + "?dl=0", Directory.Exists(localPath), isPublic);
		}
	}

	public class SharedLinkSettings
	{
		public SharedLinkSettings(RequestedVisibility requestedVisibility)
		{
			RequestedVisibility = requestedVisibility;
		}

		public RequestedVisibility RequestedVisibility { get; }
	}

	public class RequestedVisibility
	{
		public sealed class Public : RequestedVisibility
		{
			public static readonly Public Instance = new Public();
		}
	}

	public class SharedLinkMetadata
	{
		internal SharedLinkMetadata(string url, bool isFolder, bool isPublic)
		{
			Url = url;
			IsFolder = isFolder;
			LinkPermissions = new LinkPermissions(new ResolvedVisibility(isPublic));
		}

		public string Url { get; }

		public bool IsFolder { get; }

		public LinkPermissions LinkPermissions { get; }
	}

	public class LinkPermissions
	{
		internal LinkPermissions(ResolvedVisibility resolvedVisibility)
		{
			ResolvedVisibility = resolvedVisibility;
		}

		public ResolvedVisibility ResolvedVisibility { get; }
	}

	public class ResolvedVisibility
	{
		internal ResolvedVisibility(bool isPublic)
		{
			IsPublic = isPublic;
		}

		public bool IsPublic { get; }
	}

	public class ListSharedLinksResult
	{
		internal ListSharedLinksResult(IList<SharedLinkMetadata> links, bool hasMore, string cursor)
		{
			Links = links;
			HasMore = hasMore;
			Cursor = cursor;
		}

		public IList<SharedLinkMetadata> Links { get; }

		public bool HasMore { get; }

		public string Cursor { get; }
	}

	public class CreateSharedLinkError
	{
	}
}
