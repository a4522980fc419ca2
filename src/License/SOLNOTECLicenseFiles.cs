/*
 * Static helpers for the license folders. They build and parse entry file names of the form
 * "KEY~SKU[~ID[~VERSION]]", write and delete empty flag files, check SDK, Dev and development
 * flags, and read a driver version embedded in an assembly resource. Every file operation catches
 * its own exceptions, reports them through onException, and returns a neutral value such as false,
 * empty or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
  public static class SOLNOTECLicenseFiles
  {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;

    public static void ensureDirs()
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
      try
      {
        SOLNOTECFile.EnsureDirectory(SOLNOTECDirectory.License);
        SOLNOTECFile.EnsureDirectory(SOLNOTECDirectory.SDK);
        SOLNOTECFile.EnsureDirectory(SOLNOTECDirectory.Dev);
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", ex);
      }
    }

    /// <summary>
    /// Each name is passed to delete, which reports its own failures, so one file that cannot be
    /// deleted does not stop the rest.
    /// </summary>
    public static void clearFolder(string folder)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.clearFolder {folder}");
      try
      {
        foreach (var name in SOLNOTECFile.List(folder, "*"))
        {
          delete(folder, name);
        }
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", ex);
      }
    }

    /// <summary>
    /// For example, key "ab12", sku "X", id "n1" and version "1.2" give "AB12~X~n1~1.2". If a
    /// version is present but the ID is empty, the result is "AB12~X~~1.2", which keeps the version
    /// in the fourth field that parse expects.
    /// </summary>
    public static string entryName(string sku, string key, string id = "", string version = "")
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.entryName {sku}, {id}, {version}");
      string v = $"{fileKey(key)}~{sku}";
      string i = fileId(id);
      string _v = fileVersion(version);
      if (_v != string.Empty) return $"{v}~{i}~{_v}";
      if (i != string.Empty) return $"{v}~{i}";
      return v;
    }

    /// <summary>
    /// Keeps only digits and dots, up to 16 characters. For example, " v1.2.3-beta " becomes
    /// "1.2.3".
    /// </summary>
    public static string fileVersion(string version)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
      string result = string.Empty;
      string v = (version ?? string.Empty).Trim();
      for (int _ = 0; _ < v.Length; _++)
      {
        char c = v[_];
        if (result.Length == 16) break;
        if (c == '.' || (c >= '0' && c <= '9'))
        {
          result += c.ToString();
        }
      }
      return result;
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, up to 32 characters, so "ab-12_c" becomes "ab12c".
    /// </summary>
    public static string fileId(string id)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
      string result = string.Empty;
      string v = (id ?? string.Empty).Trim();
      for (int _ = 0; _ < v.Length; _++)
      {
        char c = v[_];
        if (result.Length == 32) break;
        if ((c >= '0' && c <= '9')
          || (c >= 'A' && c <= 'Z')
          || (c >= 'a' && c <= 'z'))
        {
          result += c.ToString();
        }
      }
      return result;
    }

    /// <summary>
    /// The key is trimmed and uppercased, then kept only if it is at most 64 characters of hex
    /// digits and dashes. Anything else becomes "-". For example, "abcd-12" becomes "ABCD-12" and
    /// "xyz" becomes "-", while an empty key stays empty.
    /// </summary>
    public static string fileKey(string key)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
      string v = (key ?? string.Empty).Trim().ToUpper();
      if (v.Length > 64) return "-";
      for (int _ = 0; _ < v.Length; _++)
      {
        char c = v[_];
        if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
        {
          return "-";
        }
      }
      return v;
    }

    /// <summary>
    /// With no ID or version, this produces "&lt;KEY&gt;~&lt;site SKU&gt;".
    /// </summary>
    public static string siteName(string key)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
      return entryName(SOLNOTECLicenseDigest.siteSKU, key);
    }

    public static void writeFlag(string folder, string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.writeFlag {folder}, {name}");
      writeAtomic(folder, name);
    }

    /// <summary>
    /// An existing file is left untouched. Otherwise an empty file is written through
    /// SOLNOTECFile.WriteAtomic.
    /// </summary>
    private static void writeAtomic(string folder, string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.writeAtomic {folder}, {name}");
      try
      {
        if (SOLNOTECFile.Exists(folder, name)) return;
        SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.writeAtomic", ex);
      }
    }

    public static void delete(string folder, string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.delete {folder}, {name}");
      try
      {
        SOLNOTECFile.Delete(folder, name);
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.delete", ex);
      }
    }

    /// <summary>
    /// A name with two to four "~"-separated fields is an entry. For example, "A~B" gives key A and
    /// sku B. One field, such as "plain", or five or more fields is not an entry, and the whole
    /// name is returned as sku.
    /// </summary>
    public static SkuKey parse(string name)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.parse {name}");
      string[] split = (name ?? string.Empty).Split(new char[] { '~' });
      bool isEntry = !(split.Length < 2 || split.Length > 4);
      return new SkuKey
      {
        sku = isEntry ? split[1] : name ?? string.Empty,
        key = isEntry ? split[0] : string.Empty,
        id = isEntry && split.Length >= 3 ? split[2] : string.Empty,
        version = isEntry && split.Length == 4 ? split[3] : string.Empty,
        isEntry = isEntry
      };
    }

    public static List<SkuKey> list(string folder)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.list {folder}");
      List<SkuKey> result = new List<SkuKey>();
      try
      {
        foreach (string v in SOLNOTECFile.List(folder, "*"))
        {
          result.Add(parse(v));
        }
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.list", ex);
      }
      return result;
    }

    /// <summary>
    /// Looks for an embedded resource whose name ends with "&lt;assembly name&gt;.cs" and returns
    /// the first "///###--- x ---###" marker value found. That value is 1 to 16 letters, digits or
    /// dots. Returns empty when no resource or marker matches.
    /// </summary>
    public static string driverVersion(Assembly assembly)
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
      try
      {
        string suffix = assembly.GetName().Name + ".cs";
        foreach (string resource in assembly.GetManifestResourceNames())
        {
          if (resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
          {
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream))
            {
              Match match = Regex.Match(reader.ReadToEnd(),
                @"///###---\s*([0-9A-Za-z\.]{1,16})\s*---###");
              if (match.Success) return match.Groups[1].Value;
            }
          }
        }
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.driverVersion", ex);
      }
      return string.Empty;
    }

    public static bool isDevelopment()
    {
      onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
      try
      {
        if (SOLNOTECFile.Exists(SOLNOTECDirectory.Database, SOLNOTECLicenseDigest.devFlag))
          return true;
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", ex);
      }
      return false;
    }

    /// <summary>
    /// A flag is set when the folder holds either a file named after the sku or the shared all
    /// flag.
    /// </summary>
    public static bool flagExists(string folder, string sku)
    {
      onConsole?.Invoke($"SOLNOTECLicenseFiles.flagExists {folder}, {sku}");
      try
      {
        if (SOLNOTECFile.Exists(folder, sku))
          return true;
        if (SOLNOTECFile.Exists(folder, SOLNOTECLicenseDigest.allFlag))
          return true;
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECLicenseFiles.flagExists", ex);
      }
      return false;
    }
  }
}
