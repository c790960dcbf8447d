using Newtonsoft.Json;
using Silver.Models.Authorizations;
using Silver.Security;
using System.Security.Cryptography;
using System.Text;

namespace Silver.Services.Authorizations
{
	public sealed class StoredAuthorization
	{
		public string Fingerprint { get; set; }
		public string ProfileId { get; set; }
		public OAuth2TokenSet Tokens { get; set; }
	}

	public sealed class AuthorizationTokenStore : IAuthorizationTokenStore
	{
		readonly string directory;

		public AuthorizationTokenStore(string directory)
		{
			this.directory = Path.GetFullPath(directory);
		}

		public async Task<StoredAuthorization?> ReadAsync(string solutionId, string key)
		{
			string path = GetPath(key);
			// A missing file means nothing is stored for this key, so the caller gets null instead
			// of an exception.
			if (!File.Exists(path))
			{
				return null;
			}
			string encrypted = await File.ReadAllTextAsync(path);
			string json = new Decryptor(SecurityUtils.GenerateKey(solutionId, 1)).Decrypt(encrypted);
			return JsonConvert.DeserializeObject<StoredAuthorization>(json);
		}

		public async Task WriteAsync(string solutionId, string key, StoredAuthorization value)
		{
			Directory.CreateDirectory(directory);
			string path = GetPath(key);
			// The temporary file sits next to the target under a unique name, so concurrent writes
			// never share one. The target is replaced only after the new content is fully written.
			string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				string json = JsonConvert.SerializeObject(value);
				string encrypted = new Encryptor(SecurityUtils.GenerateKey(solutionId, 1)).Encrypt(json);
				await File.WriteAllTextAsync(temporary, encrypted);
				File.Move(temporary, path, true);
			}
			finally
			{
				// After a successful move the temporary file is gone, so this only removes what a
				// failed write left behind.
				if (File.Exists(temporary))
				{
					File.Delete(temporary);
				}
			}
		}

		public async Task ClearProfileAsync(string solutionId, string profileId, string fingerprint)
		{
			if (!Directory.Exists(directory))
				return;

			var files = Directory.EnumerateFiles(directory, "*.tokens");

			foreach (var path in files)
			{
				StoredAuthorization? stored;

				try
				{
					var encrypted = await File.ReadAllTextAsync(path);
					var json = new Decryptor(SecurityUtils.GenerateKey(solutionId, 1)).Decrypt(encrypted);
					stored = JsonConvert.DeserializeObject<StoredAuthorization>(json);
				}
				catch (Exception)
				{
					// Files this solution's key cannot decrypt, or that do not parse, are left on
					// disk and never deleted here.
					continue;
				}

				// A record matches on its profile id. A record without a profile id falls back to
				// matching on the fingerprint. When profileId is null, the first test matches
				// every record without a profile id, whatever its fingerprint.
				bool matchesProfile =
					stored?.ProfileId == profileId ||
					(stored?.ProfileId is null && stored?.Fingerprint == fingerprint);

				if (matchesProfile)
				{
					File.Delete(path);
				}
			}
		}

		string GetPath(string key)
		{
			// The file name is the SHA-256 hex of the key, so any key becomes a fixed 64-character
			// name and no key text reaches the path.
			return Path.Combine(directory, Hash(key) + ".tokens");
		}

		internal static string Hash(string text)
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
		}
	}
}
