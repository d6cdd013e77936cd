/*
 * Loads the core native library once per process and sends this assembly's DllImport lookups for
 * that library to the handle it loaded. Instance is lazy, so the first access runs the
 * constructor, which does the load. IsLoaded then reports a readonly result that never changes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal class NativeLibraryLoader
{
  public static NativeLibraryLoader Instance => _instance.Value;

  public bool IsLoaded => _coreLibraryLoaded;

  private IntPtr _coreLibraryPtr = IntPtr.Zero;
  private readonly bool _coreLibraryLoaded = false;

  private NativeLibraryLoader()
  {
    _coreLibraryLoaded = LoadCoreLibrary();
  }

  private bool LoadCoreLibrary()
  {
    try
    {
      // Looks beside the application first. If the file is not there, it falls back to a
      // subdirectory chosen by OS: the Windows name on Windows, and the Linux name on any other
      // platform.
      string coreLibraryName = Path.Combine(AppContext.BaseDirectory, NativeLibraryNames.CORE_LIBRARY);
      if (!File.Exists(coreLibraryName))
      {
        string platformDirName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? NativeLibraryNames.PLATFORM_DIR_NAME_WINDOWS : NativeLibraryNames.PLATFORM_DIR_NAME_LINUX;
        coreLibraryName = Path.Combine(AppContext.BaseDirectory, platformDirName, NativeLibraryNames.CORE_LIBRARY);
      }

      try
      {
        // NativeLibrary.Load throws when the load fails, so failure is caught and reported as
        // false.
        _coreLibraryPtr = NativeLibrary.Load(coreLibraryName);
      }
      catch (Exception ex)
      {
        TraceLog.TraceError(ex, $"Failed to load core library: {coreLibraryName}");
        return false;
      }


      try
      {
        // The resolver is registered only after a successful load. The runtime allows one resolver
        // per assembly and throws if a second is set.
        NativeLibrary.SetDllImportResolver(typeof(NativeLibraryLoader).Assembly, DllImportResolver);
      }
      catch (Exception ex)
      {
        TraceLog.TraceError(ex, "Failed to set DLL import resolver");
        return false;
      }

      return _coreLibraryPtr != IntPtr.Zero;
    }
    catch (Exception ex)
    {
      TraceLog.TraceError(ex, "Failed to load core library");
    }

    return false;

  }

  private IntPtr DllImportResolver(String libraryName, Assembly assembly, DllImportSearchPath? dllImportSearchPath)
  {
    // Only the core library name is mapped to the preloaded handle.
    if(libraryName.EqualsNoCase(NativeLibraryNames.CORE_LIBRARY))
    {
      return _coreLibraryPtr;
    }

    TraceLog.TraceError("NativeLibraryLoader::DllImportResolver was used for unrecognized library: " + libraryName);
    // Returning Zero makes the runtime fall back to its default library search for this name.
    return IntPtr.Zero;
  }

  /// <summary>
  /// Lazy's default thread-safe mode makes sure the constructor, and so the load, runs once even if
  /// several threads reach Instance at the same time.
  /// </summary>
  private static readonly Lazy<NativeLibraryLoader> _instance = new(() => new NativeLibraryLoader());
}
