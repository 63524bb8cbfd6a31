// Stand-in for the Dropbox SDK (Dropbox.Api), which is not served here and whose servers can't be reached:
// only the members that DropboxStorage calls, doing their work on this machine. Each access token is an account
// of its own, a folder under the system temp folder ("/" is its root); a new token is a new, empty account.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;

namespace Dropbox.Api
{
	/// <summary>
	/// A client of the account that <c>oauth2AccessToken</c> names.
	/// </summary>
	public class DropboxClient
	{
		public DropboxClient(string oauth2AccessToken)
		{
			var account = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(oauth2AccessToken))).Replace("-", "");
			var accountPath = Path.Combine(Path.GetTempPath(), "dropbox-stand-in", account);
			Files = new FilesUserRoutes(Path.Combine(accountPath, "files"));
			Sharing = new SharingUserRoutes(Files, Path.Combine(accountPath, "links.txt"));
		}

		public FilesUserRoutes Files { get; }

		public SharingUserRoutes Sharing { get; }
	}

	/// <summary>
	/// A call that Dropbox refused, with the reason in <see cref="ErrorResponse"/>.
	/// </summary>
	public class ApiException<TError> : Exception
	{
		public ApiException(TError errorResponse, string message)
			: base(message)
		{
			ErrorResponse = errorResponse;
		}

		public TError ErrorResponse { get; }
	}
}
