namespace SOLNOTEC.Support
{
	using System.Text;

	/// <summary>
	/// Copy data from one string or byte array to another.
	/// </summary>
	public static class SOLNOTECCopy
	{
		/// <summary>
		/// Converts a byte array into a string.
		/// </summary>
		/// <param name="data">The byte array to convert.</param>
		/// <returns>A string representation of the byte array.</returns>
		public static string BytesToString(byte[] data)
		{
			if (data == null)
			{
				return string.Empty;
			}

			char[] buffer = new char[data.Length];

			for (int i = 0; i < data.Length; ++i)
			{
				// Each byte maps to the char with the same code (Latin-1 style), with no text
				// decoding.
				buffer[i] = (char)data[i];
			}

			return new string(buffer);
		}

		/// <summary>
		/// Converts a string to a byte array.
		/// </summary>
		/// <param name="data">The string to convert.</param>
		/// <returns>A byte array representation of the string.</returns>
		public static byte[] StringToBytes(string data)
		{
			if (data == null)
			{
				return new byte[0];
			}

			byte[] buffer = new byte[data.Length];

			for (int i = 0; i < data.Length; ++i)
			{
				// Chars above 255 are truncated to their low byte.
				buffer[i] = (byte)data[i];
			}

			return buffer;
		}

		/// <summary>
		/// Converts a string containing \x hex escape sequences into a string of the values they represent.
		/// </summary>
		/// <param name="input">The string to convert.</param>
		/// <returns>A string representation of the values defined by the hex values in the input string.</returns>
		public static string ToBinaryString(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}

			StringBuilder sb = new StringBuilder(input.Length);
			for (int i = 0; i < input.Length; ++i)
			{
				// Needs the full four-character escape; an escape near the end or with bad hex
				// digits is copied literally.
				if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
				{
					int high = HexValue(input[i + 2]);
					int low = HexValue(input[i + 3]);
					if (high >= 0 && low >= 0)
					{
						// For example the escape with digits 4 and 1 becomes the char with code
						// 0x41.
						sb.Append((char)((high << 4) | low));
						i += 3;
						continue;
					}
				}

				sb.Append(input[i]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Converts a hex character to its numeric value.
		/// </summary>
		/// <param name="c">A hex character.</param>
		/// <returns>The numeric value of the hex character, or -1 if the character is not a valid hex digit.</returns>
		private static int HexValue(char c)
		{
			if (c >= '0' && c <= '9')
			{
				return c - '0';
			}

			if (c >= 'a' && c <= 'f')
			{
				return c - 'a' + 0xA;
			}

			if (c >= 'A' && c <= 'F')
			{
				return c - 'A' + 0xA;
			}

			return -1;
		}
	}
}
