using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Selvador.Input;

/// <summary>
/// Points SDL2 at <c>gamecontrollerdb.txt</c> via the official <c>SDL_GAMECONTROLLERCONFIG_FILE</c> hint.
/// Uses <see cref="DllImportAttribute"/> when the CLR can link; otherwise resolves <c>SDL2</c> explicitly and
/// calls <c>SDL_SetHint</c> via <see cref="NativeLibrary.GetExport"/> (e.g. macOS bundles that only ship <c>libSDL2-2.0</c>).
/// </summary>
public static class SdlGameControllerMapping
{
    private const string HintName = "SDL_GAMECONTROLLERCONFIG_FILE";
    private const string SdlLib = "SDL2";

    [DllImport(SdlLib, EntryPoint = "SDL_SetHint", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool SdlSetHintDllImport(byte[] name, byte[] value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SdlSetHintDelegate(IntPtr name, IntPtr value);

    /// <summary>
    /// Sets the SDL gamecontroller config database path. Must run before <see cref="Microsoft.Xna.Framework.Input.GamePad.GetState(Microsoft.Xna.Framework.PlayerIndex)"/>
    /// (SDL only reads the hint while initializing the gamepad subsystem).
    /// </summary>
    public static unsafe bool SetConfigFile(string dbFilePath)
    {
        if (string.IsNullOrEmpty(dbFilePath) || !File.Exists(dbFilePath))
        {
            return false;
        }

        var name = Encoding.UTF8.GetBytes(HintName + '\0');
        var value = Encoding.UTF8.GetBytes(dbFilePath + '\0');

        try
        {
            if (SdlSetHintDllImport(name, value))
            {
                return true;
            }
        }
        catch (DllNotFoundException)
        {
            // Fall through to explicit resolution.
        }

        try
        {
            var lib = TryLoadSdl2();
            if (lib == IntPtr.Zero)
            {
                return false;
            }

            var fp = NativeLibrary.GetExport(lib, "SDL_SetHint");
            if (fp == IntPtr.Zero)
            {
                return false;
            }

            var setHint = Marshal.GetDelegateForFunctionPointer<SdlSetHintDelegate>(fp);
            fixed (byte* pName = name)
            fixed (byte* pValue = value)
            {
                return setHint((IntPtr)pName, (IntPtr)pValue) != 0;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static IntPtr TryLoadSdl2()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (NativeLibrary.TryLoad(SdlLib, out var w))
            {
                return w;
            }

            return NativeLibrary.TryLoad("SDL2.dll", out w) ? w : IntPtr.Zero;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Prefer MonoGame-shipped dylibs (app bundle / tests). Plain "SDL2" can resolve to a
            // Homebrew SDL2 tap without the same hint symbol contract or to an unrelated install first.
            if (NativeLibrary.TryLoad("libSDL2-2.0", typeof(SdlGameControllerMapping).Assembly, DllImportSearchPath.ApplicationDirectory, out var a))
            {
                return a;
            }

            if (NativeLibrary.TryLoad(SdlLib, typeof(SdlGameControllerMapping).Assembly, DllImportSearchPath.ApplicationDirectory, out a))
            {
                return a;
            }

            return NativeLibrary.TryLoad("libSDL2.dylib", out a) ? a : IntPtr.Zero;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if (NativeLibrary.TryLoad("libSDL2-2.0.so.0", typeof(SdlGameControllerMapping).Assembly, DllImportSearchPath.ApplicationDirectory, out var a))
            {
                return a;
            }

            if (NativeLibrary.TryLoad("libSDL2-2.0.so", typeof(SdlGameControllerMapping).Assembly, DllImportSearchPath.ApplicationDirectory, out a))
            {
                return a;
            }

            if (NativeLibrary.TryLoad(SdlLib, typeof(SdlGameControllerMapping).Assembly, DllImportSearchPath.ApplicationDirectory, out a))
            {
                return a;
            }

            return NativeLibrary.TryLoad("libSDL2.so", out a) ? a : IntPtr.Zero;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Call once at startup (before <see cref="Microsoft.Xna.Framework.Input.GamePad.GetState(Microsoft.Xna.Framework.PlayerIndex)"/>): prefers
    /// <c>gamecontrollerdb.txt</c> next to the executable, else the <c>Data/</c> copy shipped with content.
    /// </summary>
    public static void TrySetDefaultConfigFile()
    {
        var baseDir = AppContext.BaseDirectory ?? "";
        var nextToBinary = Path.Combine(baseDir, "gamecontrollerdb.txt");
        var under = Path.Combine(baseDir, "Data", "gamecontrollerdb.txt");
        if (SetConfigFile(nextToBinary))
        {
            return;
        }

        SetConfigFile(under);
    }
}
