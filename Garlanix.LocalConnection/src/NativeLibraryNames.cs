/// <summary>
/// The core library's file name, which is also the DllImport name that the loader's resolver maps
/// to the file it loaded, and the platform folders looked in after the app base folder.
/// </summary>
internal static class NativeLibraryNames
{
  public const string CORE_LIBRARY = "GarlanixLocalConnectionNativeLibrary.dll";
  public const string PLATFORM_DIR_NAME_WINDOWS = "win-x64";
  public const string PLATFORM_DIR_NAME_LINUX = "linux-x64";
}
