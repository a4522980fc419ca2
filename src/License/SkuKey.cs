namespace SOLNOTEC.License
{
  /// <summary>
  /// A licence file name taken apart: key~sku~id~version for an entry, else the whole name as sku.
  /// </summary>
  public class SkuKey
  {
    public string sku { get; set; } = string.Empty;
    public string key { get; set; } = string.Empty;
    public string id { get; set; } = string.Empty;
    public string version { get; set; } = string.Empty;
    public bool isEntry { get; set; }
  }
}
