/*
 * Checks Path's joining, name and parent helpers on absolute, relative, file and folder paths.
 */
using Xunit;

namespace CKSource.FileSystem.Tests
{
	public class PathTests
	{
		/// <summary>
		/// "/", "www", "a.txt" join to "//www/a.txt", which the collapse of repeated separators
		/// turns into "/www/a.txt".
		/// </summary>
		[Theory]
		[InlineData("/a/b/", "/", "/", "/a/b/")]
		[InlineData("/www/a.txt", "/", "www", "a.txt")]
		[InlineData("/www/", "/www", "/")]
		public void CombineJoinsPartsWithOneSeparator(string expected, params string[] parts)
		{
			Assert.Equal(expected, Path.Combine(parts));
		}

		[Fact]
		public void NamesAndParentsComeFromTheLastParts()
		{
			Assert.True(Path.IsFolder("/a/"));
			Assert.False(Path.IsFolder("/a"));
			Assert.Equal("b.txt", Path.GetFileName("/a/b.txt"));
			Assert.Equal("b", Path.GetFolderName("a/b/"));
			Assert.Equal("b", Path.GetFolderName("/a/b"));
			Assert.Equal("/a/", Path.GetParentPath("/a/b/"));
			Assert.Equal("/a/", Path.GetParentPath("/a/b.txt"));
			// The parent of a top-level folder is the root: "/a" has its last slash at index 0,
			// leaving "/".
			Assert.Equal("/", Path.GetParentPath("/a/"));
		}
	}
}
