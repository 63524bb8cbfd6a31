using System.Linq;
using System.Text.RegularExpressions;

namespace CKSource.FileSystem
{
	/// <summary>
	/// Paths of a file system: parts separated by "/", a folder's path ending with "/".
	/// </summary>
	public static class Path
	{
		public const string SeparatorString = "/";

		/// <summary>
		/// Joins the parts with one separator, keeping the first part's leading and the last part's trailing separator.
		/// </summary>
		public static string Combine(params string[] parts)
		{
			// Null and empty parts are dropped before joining. A null array throws.
			var joined = string.Join(SeparatorString, parts.Where(part => !string.IsNullOrEmpty(part)));
			// Collapses the doubled separators the join leaves, e.g. "/", "www", "a.txt" gives
			// "//www/a.txt", then "/www/a.txt".
			return Regex.Replace(joined, "/{2,}", SeparatorString);
		}

		public static bool IsFolder(string path)
		{
			return path.EndsWith(SeparatorString);
		}

		public static string GetFileName(string path)
		{
			// With no "/" LastIndexOf gives -1, so the whole string comes back. A folder path
			// ending in "/" gives an empty name.
			return path.Substring(path.LastIndexOf('/') + 1);
		}

		public static string GetFolderName(string path)
		{
			// Trailing separators are trimmed first, so "a/b/" gives "b".
			return GetFileName(path.TrimEnd('/'));
		}

		/// <summary>
		/// Gets the path of the folder that holds the file or folder at <paramref name="path"/>.
		/// </summary>
		public static string GetParentPath(string path)
		{
			var trimmed = path.TrimEnd('/');
			// Keeps the separator: "/a/b/" gives "/a/". A path without "/", or "/" itself, gives
			// an empty string.
			return trimmed.Substring(0, trimmed.LastIndexOf('/') + 1);
		}
	}
}
