using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Teldevia.BusPro.SyncData
{
	/// <summary>
	/// Checksum over the data fields of a record (SHA1, Base64): any changed field changes it.
	/// </summary>
	internal class ssChecksum
	{
		public static string Calculate(params object[] arrValues)
		{
			StringBuilder sb = new StringBuilder();
			appendValues(sb, arrValues);
			SHA1 sha = new SHA1CryptoServiceProvider();
			return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
		}

		// Each value with its length, so that no two records give the same text; arrays value by value
		private static void appendValues(StringBuilder sb, Array arrValues)
		{
			foreach (object oValue in arrValues)
			{
				if (oValue is Array)
				{
					appendValues(sb, (Array)oValue);
					continue;
				}
				string sValue = Convert.ToString(oValue, CultureInfo.InvariantCulture);
				sb.Append(sValue.Length).Append(':').Append(sValue).Append(';');
			}
		}
	}
}
