using System.Security.Cryptography;
using System.Text;

namespace QuaraTro.Helpers
{
	public static class Hashing
	{
		public static string GetHash(string input)
		{
			using (var md5 = MD5.Create())
			{
				// ASCII encoding turns non-ASCII characters into '?', so inputs differing only in
				// those characters hash the same. The result is 32 uppercase hex characters.
				var bytes = ASCIIEncoding.ASCII.GetBytes(input);
				var output = md5.ComputeHash(bytes);
				var sb = new StringBuilder();
				foreach (var item in output)
				{
					sb.Append(item.ToString("X2"));
				}
				return sb.ToString();
			}
		}
	}
}
