namespace SOLNOTEC.Support
{
	using System.Text;

	/// <summary>
	/// Debug/hex-dump helpers.
	/// </summary>
	public static class SOLNOTECDump
	{
		/// <summary>
		/// Two-hex-digits-per-byte dump of a string, prefixed by a lead string.  Embeds a newline every 20 bytes.
		/// </summary>
		/// <param name="lead">The string to prepend.</param>
		/// <param name="data">The string to convert to bytes and dump.</param>
		/// <returns>(<paramref name="lead"/> joined with each <paramref name="data"/> byte in hex, e.g. "Hex 0d 0a").</returns>
		public static string Hex(string lead, string data)
		{
			return Hex(lead, SOLNOTECCopy.StringToBytes(data));
		}

		/// <summary>
		/// Two-hex-digits-per-byte dump, prefixed by a lead string.  Embeds a newline every 20 bytes.
		/// </summary>
		/// <param name="lead">The string to prepend.</param>
		/// <param name="data">The bytes to dump.</param>
		/// <returns>(<paramref name="lead"/> joined with each <paramref name="data"/> byte in hex, e.g. "Hex 0d 0a").</returns>
		public static string Hex(string lead, byte[] data)
		{
			if (lead == null)
			{
				lead = string.Empty;
			}

			if (data == null || data.Length == 0)
			{
				return lead; // empty byte array returns the leading string
			}

			// A newline every 20 bytes
			int breakCount = (data.Length + 20 -1) / 20;

			// 3 characters for each byte, plus the lead string, plus room for the newlines.
			StringBuilder sb = new StringBuilder(lead.Length + (data.Length * 3) + (breakCount * 2));
			sb.Append(lead);

			for (int i = 0; i < data.Length; ++i)
			{
				if (i > 0)
				{
					// A newline replaces the separator space, so each line holds 20 bytes.
					if (i % 20 == 0) // Add a newline every 20 bytes.
					{
						sb.Append("\n");
					}
					else
					{
						sb.Append(' ');
					}
				}

				sb.Append(data[i].ToString("x2")); // Two hex digits per byte
			}

			return sb.ToString();
		}
	}
}
