/*
 * Decides whether one assembly, identified by its name, is licensed on this controller. The
 * constructor starts a file flag that drives isTesting, a recursive watcher on the Database
 * directory and a grace timer, then runs evaluate. evaluate runs again whenever the ID or key
 * changes, a relevant file event arrives, or the watcher is lost. Under the sync lock it updates
 * debugging from the Dev flag, accepts a matching product or site key, or otherwise stays licensed
 * only until the grace period ends. It also keeps an entry file in the License folder that names
 * the current key, and Dispose deletes that file. onLicensed and onDebugging fire only on
 * transitions.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
  public class LicenseKey : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action onLicensed;
    public Action onDebugging;
    public Action<string> onCommand;
    public Action onDispose;

    /// <summary>
    /// Starts true, so the assembly runs licensed during the grace period until evaluate or the
    /// timer says otherwise.
    /// </summary>
    private bool licensed = true;
    private bool debugging = false;
    private bool testing = false;
    private bool unlicensed = false;

    private readonly object sync = new object();
    private SOLNOTECFileWatcher watcher;
    private SOLNOTECFileFlag flag;
    private SOLNOTECTimer graceTimer;

    private string key = string.Empty;
    private string id = string.Empty;
    private string version = string.Empty;
    private string mac = string.Empty;
    /// <summary>
    /// Name of the entry file this instance last wrote in the License folder; empty means none is
    /// owned.
    /// </summary>
    private string entry = string.Empty;

    private bool graceEnded = false;
    /// <summary>
    /// Once set, accepted is never cleared, so a later invalid key still leaves the assembly
    /// licensed.
    /// </summary>
    private bool accepted = false;
    private bool ignoring = false;
    private readonly string dll;
    private bool devFlagged = false;
    private bool disposed = false;

    public bool isLicensed { get { return licensed; } set { licensed = value; } }
    public bool isDebugging { get { return debugging; } set { debugging = value; } }
    public bool isTesting { get { return testing; } set { testing = value; } }
    public bool noLicense { get { return unlicensed; } set { unlicensed = value; } }

    /// <summary>
    /// graceSeconds defaults to 7200, which is two hours. A value of zero or less marks the grace
    /// period as already ended, so a missing key makes the assembly unlicensed on the first
    /// evaluate.
    /// </summary>
    public LicenseKey(Assembly sender, int graceSeconds = 7200)
    {
      try
      {
        dll = sender.GetName().Name;
        version = SOLNOTECLicenseFiles.driverVersion(sender);
        mac = SOLNOTECLicenseKey.MAC();
        SOLNOTECLicenseFiles.ensureDirs();

        flag = new SOLNOTECFileFlag(SOLNOTECDirectory.Database,
          dll + SOLNOTECLicenseDigest.extension);
        flag.onConsole = flagConsole;
        flag.onException = flagException;
        flag.onChanged = flagChanged;
        flag.Start();

        watcher = new SOLNOTECFileWatcher(SOLNOTECDirectory.Database, "*", true);
        watcher.onConsole = watcherConsole;
        watcher.onException = watcherException;
        watcher.onEvent = onFileEvent;
        watcher.onLost = evaluate;
        watcher.Start();

        graceEnded = graceSeconds <= 0;
        graceTimer = new SOLNOTECTimer(onGraceElapsed, graceSeconds, false, false);

        evaluate();
      }
      catch (Exception ex)
      {
        onException?.Invoke("LicenseKey.ctor", ex);
      }
    }

    /// <summary>
    /// The disposed check and set happen under the lock, so only the first call tears down. Later
    /// evaluate, writeEntry and grace callbacks then see disposed and do nothing.
    /// </summary>
    public void Dispose()
    {
      onConsole?.Invoke($"LicenseKey.Dispose {dll}");
      lock (sync)
      {
        if (disposed) return;
        disposed = true;
      }
      try
      {
        onDispose?.Invoke();
        watcher?.Dispose();
        flag?.Dispose();
        graceTimer?.Dispose();

        if (!string.IsNullOrEmpty(entry)) SOLNOTECLicenseFiles.delete(SOLNOTECDirectory.License, entry);
      }
      catch (Exception ex)
      {
        onException?.Invoke("LicenseKey.Dispose", ex);
      }
    }

    /// <summary>
    /// The ID is reduced by fileId, for example " ab-12 " becomes "ab12". evaluate runs only when
    /// the reduced value differs from the stored one.
    /// </summary>
    public void setID(string id)
    {
      onConsole?.Invoke($"LicenseKey.setID {id} {dll}");
      lock (sync)
      {
        string result = SOLNOTECLicenseFiles.fileId(id);
        if (result == this.id) return;
        this.id = result;
      }
      evaluate();
    }

    /// <summary>
    /// Unlike setID, this re-evaluates even when the key is unchanged.
    /// </summary>
    public void Changed(string key)
    {
      onConsole?.Invoke($"LicenseKey.Changed {dll}");
      lock (sync)
      {
        this.key = key ?? string.Empty;
      }
      evaluate();
    }

    /// <summary>
    /// Ignoring is permanent for this instance. The entry file is removed, because
    /// writeEntry(false) targets an empty name, and the assembly is forced licensed.
    /// </summary>
    public void ignoreLicense()
    {
      onConsole?.Invoke($"LicenseKey.ignoreLicense {dll}");
      lock (sync)
      {
        ignoring = noLicense = true;
        graceTimer?.Dispose();
        writeEntry(false, string.Empty);
        setLicensed(true);
      }
    }

    /// <summary>
    /// The target name is empty when write is false or the instance is disposed. Nothing happens
    /// when the target equals the current entry and is either empty or still on disk. An entry
    /// deleted from outside is therefore written again, and a changed key deletes the old file
    /// before writing the new name.
    /// </summary>
    private void writeEntry(bool write, string entryKey)
    {
      onConsole?.Invoke($"LicenseKey.writeEntry {dll} {write}");
      string result = write && !disposed ? SOLNOTECLicenseFiles.entryName(dll, entryKey, id, version) : string.Empty;
      if (result == entry && (result == string.Empty /* removing nothing */
        || SOLNOTECFile.Exists(SOLNOTECDirectory.License, result) /* still exists */)) return;

      if (!string.IsNullOrEmpty(entry) && entry != result) SOLNOTECLicenseFiles.delete(SOLNOTECDirectory.License, entry);
      entry = result;

      if (result == string.Empty) return;
      SOLNOTECLicenseFiles.ensureDirs();
      SOLNOTECLicenseFiles.writeFlag(SOLNOTECDirectory.License, result);
    }

    /// <summary>
    /// The only events ignored are non-directory events in the License folder where neither the new
    /// nor the old name has entry form. Other folders, directories and entry-named files all
    /// trigger evaluate.
    /// </summary>
    private void onFileEvent(SOLNOTECFileEvent e)
    {
      onConsole?.Invoke($"LicenseKey.onFileEvent {e}");
      if (!e.isDirectory && e.folder == SOLNOTECDirectory.License
        && !isEntryName(e.name) && !isEntryName(e.oldName)) return;
      evaluate();
    }

    private bool isEntryName(string name)
    {
      onConsole?.Invoke($"LicenseKey.isEntryName {name}");
      return !string.IsNullOrEmpty(name) && SOLNOTECLicenseFiles.parse(name).isEntry;
    }

    /// <summary>
    /// graceEnded is recorded even when the license is ignored or accepted, so later evaluate calls
    /// also treat the grace period as over.
    /// </summary>
    private void onGraceElapsed()
    {
      onConsole?.Invoke($"LicenseKey.onGraceElapsed {dll}");
      lock (sync)
      {
        graceEnded = true;
        if (ignoring || accepted || disposed) return;
        setLicensed(false);
      }
    }

    private void evaluate()
    {
      onConsole?.Invoke($"LicenseKey.evaluate {dll}");
      lock (sync)
      {
        if (disposed) return;
        try
        {
          bool result = SOLNOTECLicenseFiles.flagExists(SOLNOTECDirectory.Dev, dll);
          // Comparing against devFlagged makes onDebugging fire only when the Dev flag for this
          // assembly, or the all flag, appears or disappears.
          if (result != devFlagged)
          {
            devFlagged = result;
            isDebugging = result;
            onDebugging?.Invoke();
          }

          if (ignoring) return; /* ignoring licenses */
          // On a development system with an SDK flag for this assembly, an entry is written with
          // an empty key and the assembly is reported unlicensed, regardless of the key or grace
          // state.
          if (SOLNOTECLicenseFiles.isDevelopment()
            && SOLNOTECLicenseFiles.flagExists(SOLNOTECDirectory.SDK, dll))
          {
            writeEntry(true, string.Empty);
            setLicensed(false);
            return;
          }
          // The stored key wins if it is valid. Otherwise a site entry in the License folder can
          // supply the key. The entry file records the stored key even when it is invalid.
          string keyToAccept = isKeyValid()
            ? key
            : findSiteKey();
          writeEntry(true, string.IsNullOrEmpty(keyToAccept) ? key : keyToAccept);
          if (!string.IsNullOrEmpty(keyToAccept))
          {
            accept();
          }
          else
          {
            // Without an acceptable key, the assembly stays licensed if a key was accepted earlier
            // or the grace period is still running.
            setLicensed(accepted || !graceEnded);
          }
        }
        catch (Exception ex)
        {
          onException?.Invoke("LicenseKey.evaluate", ex);
        }
      }
    }

    /// <summary>
    /// A key is valid when it matches, ignoring case, the key derived from this MAC for either the
    /// assembly name or the site SKU.
    /// </summary>
    private bool isKeyValid()
    {
      onConsole?.Invoke($"LicenseKey.isKeyValid {dll}");
      if (string.IsNullOrEmpty(key))
        return false;

      if (string.Equals(SOLNOTECLicenseKey.getKey(dll, mac), key, StringComparison.OrdinalIgnoreCase))
        return true;
      if (string.Equals(SOLNOTECLicenseKey.getKey(SOLNOTECLicenseDigest.siteSKU, mac), key, StringComparison.OrdinalIgnoreCase))
        return true;
      return false;
    }

    /// <summary>
    /// Accepts a site license written by any other entry in the License folder, as long as that
    /// entry carries the site SKU and the site key computed for this MAC.
    /// </summary>
    private string findSiteKey()
    {
      onConsole?.Invoke($"LicenseKey.findSiteKey {dll}");
      string k = SOLNOTECLicenseKey.getKey(SOLNOTECLicenseDigest.siteSKU, mac);
      foreach (SkuKey item in SOLNOTECLicenseFiles.list(SOLNOTECDirectory.License))
      {
        if (!item.isEntry) continue;
        if (!string.Equals(item.sku, SOLNOTECLicenseDigest.siteSKU, StringComparison.Ordinal)) continue;
        if (!string.Equals(item.key, k, StringComparison.OrdinalIgnoreCase)) continue;
        return k;
      }
      return string.Empty;
    }

    /// <summary>
    /// The grace timer is disposed here, and onGraceElapsed also checks accepted, so an accepted
    /// key is not revoked when the grace period ends.
    /// </summary>
    private void accept()
    {
      onConsole?.Invoke($"LicenseKey.accept {dll}");
      accepted = true;
      graceTimer?.Dispose();
      setLicensed(true);
    }

    private void setLicensed(bool b)
    {
      onConsole?.Invoke($"LicenseKey.setLicensed {dll} {b}");
      if (isLicensed == b) return;
      isLicensed = b;
      onLicensed?.Invoke();
    }

    private void flagConsole(string x)
    {
      onConsole?.Invoke(x);
    }

    private void flagException(string x, Exception y)
    {
      onException?.Invoke(x, y);
    }

    /// <summary>
    /// The Database flag file named after the assembly with the digest extension drives isTesting.
    /// </summary>
    private void flagChanged(bool x)
    {
      isTesting = x;
    }

    private void watcherConsole(string x)
    {
      onConsole?.Invoke(x);
    }

    private void watcherException(string x, Exception y)
    {
      onException?.Invoke(x, y);
    }
  }
}
