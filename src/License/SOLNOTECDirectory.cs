using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
  /// <summary>
  /// The licence folders, each ending in '/'. License, SDK and Dev sit inside Database, which LicenseKey watches
  /// with its subfolders.
  /// </summary>
  public static class SOLNOTECDirectory
  {
    public const string Database = SOLNOTECFile.getSOLNOTECDirectory + "Database/";
    public const string License = Database + "License/";
    public const string SDK = Database + "SDK/";
    public const string Dev = Database + "Dev/";
  }
}
