/*
 * Turns any string into a usable file name. Each character the platform forbids in file names is
 * swapped for a look-alike or dropped, and strings without such characters pass through untouched.
 */
using System;
using System.Text;

namespace MelviRix.Test.Base
{
	public class FileHelper
	{
		public static string GetSafeFilename(string arbitraryString)
		{	// パスに使えない文字を全角の似ている文字に変換し元に戻せるようにする
			char[] invalids = System.IO.Path.GetInvalidFileNameChars();
			var ret = (arbitraryString.IndexOfAny(invalids, 0) == -1) ? arbitraryString : FindFirst(arbitraryString);
			return ret;
		}

		/// <summary>
		/// Call this only when str holds at least one invalid character; with n at -1, the first
		/// Append would throw.
		/// </summary>
		static string FindFirst(string str)
		{
			char[] invalids = System.IO.Path.GetInvalidFileNameChars();
			var sb = new StringBuilder();
			var n = str.IndexOfAny(invalids, 0);
			int lastPos = 0;
			do
			{
				sb.Append(str, lastPos, n - lastPos);
				switch (str[n])
				{
					case '\"': sb.Append("''"); break;
					case '<': sb.Append('˂'); break;
					case '>': sb.Append('˃'); break;
					case '|': sb.Append('∣'); break;
					case ':': sb.Append('-'); break;
					case '*': sb.Append('∗'); break;
					// These characters and '?' are dropped entirely, so "a:b?c" becomes "a-bc".
					case '\0': case '\f': break;
					case '?': break;
					case '/': case '\\': sb.Append('⁄'); break;
					case '\t': case '\n': case '\r': case '\v': sb.Append(' '); break;
					default: sb.Append('_'); break;
				}
				lastPos = n + 1;
				n = str.IndexOfAny(invalids, lastPos);
			} while (n != -1);
			// Copies the tail that follows the last replaced character.
			sb.Append(str, lastPos, str.Length - lastPos);
			var ret = sb.ToString();
			return ret;
		}

	}
}
