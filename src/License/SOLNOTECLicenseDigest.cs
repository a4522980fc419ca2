namespace SOLNOTEC.License
{
  /// <summary>
  /// The constants the licence key and the licence files are made from.
  /// </summary>
  public static class SOLNOTECLicenseDigest
  {
    /// <summary>
    /// Mixed into every key's digest.
    /// </summary>
    public const string secret = "SOLNOTEC.License.Digest";

    /// <summary>
    /// The sku of the site-wide key that unlocks every driver on a controller.
    /// </summary>
    public const string siteSKU = "SOLNOTEC.Site";

    /// <summary>
    /// The file in the Database folder that marks a development database.
    /// </summary>
    public const string devFlag = "development";

    /// <summary>
    /// The flag file that counts for every sku in its folder.
    /// </summary>
    public const string allFlag = "all";

    /// <summary>
    /// The extension of a driver's test flag file in the Database folder.
    /// </summary>
    public const string extension = ".test";
  }
}
