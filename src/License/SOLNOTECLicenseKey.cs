/*
 * Derives license keys by hashing a product name, a fixed secret and the controller's MAC address
 * with MD5 into dashed hexadecimal groups. The MAC comes from Ethernet adapter 0, uppercased. Both
 * MAC and getKey return an empty string on failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
  public static class SOLNOTECLicenseKey
  {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    public static string MAC()
    {
      onConsole?.Invoke("SOLNOTECKeyGenV2.MAC");
      try
      {
        return CrestronEthernetHelper.GetEthernetParameter(
          CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS,
          (short)0).ToUpperInvariant();
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECKeyGenV2.MAC", ex);
        return string.Empty;
      }
    }

    public static string getKey(string dll, string mac)
    {
      onConsole?.Invoke($"SOLNOTECLicenseKey.getKey {dll}");
      try
      {
        return dashify(md5(dll, mac));
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseKey.getKey", ex);
      }
      return string.Empty;
    }

    /// <summary>
    /// Both parts are uppercased, and the input is encoded as UTF-16 little-endian at two bytes per
    /// character. The 16-byte MD5 hash becomes 32 uppercase hex characters.
    /// </summary>
    private static string md5(string dll, string mac)
    {
      onConsole?.Invoke($"SOLNOTECLicenseKey.md5 {dll}");
      string input = dll.ToUpperInvariant() + SOLNOTECLicenseDigest.secret + mac.ToUpperInvariant();
      Encoder enc = Encoding.Unicode.GetEncoder();
      byte[] unicode = new byte[input.Length * 2];
      enc.GetBytes(input.ToCharArray(), 0, input.Length, unicode, 0, true);
      using (MD5 md5 = new MD5CryptoServiceProvider())
      {
        byte[] result = md5.ComputeHash(unicode);
        StringBuilder b = new StringBuilder();
        foreach (byte c in result)
        {
          b.Append(c.ToString("X2"));
        }
        return b.ToString();
      }
    }

    /// <summary>
    /// Takes only the first 28 characters, as seven groups of four joined by six dashes, so the
    /// result has 34 characters and the last four hex characters are dropped. For example,
    /// "0123456789ABCDEF…" starts "0123-4567-89AB-CDEF-".
    /// </summary>
    private static string dashify(string input)
    {
      onConsole?.Invoke($"SOLNOTECLicenseKey.dashify");
      StringBuilder b = new StringBuilder();
      for (int i = 0; i < 28; i += 4)
      {
        int j = 0;
        for (j = i; j < 4 + i; j++)
        {
          b.Append(input[j]);
        }
        if (j == 28) break;
        b.Append('-');
      }
      return b.ToString();
    }
  }
}
