/*
 * Reads and writes the system clipboard as text through SDL2, the library MonoGame DesktopGL
 * already runs on (shipped as libSDL2-2.0.so.0 for Linux). Every failure, including a missing
 * library, returns false.
 */
using System;
using System.Runtime.InteropServices;

namespace Selvador.UI
{
    /// <summary>
    /// Each call crosses into native SDL2 through the P/Invoke stubs below. A DllNotFoundException
    /// or EntryPointNotFoundException from a missing library is caught inside the Try methods, not
    /// thrown to the caller.
    /// </summary>
    public static class ClipboardHelper
    {
        private const string SdlLib = "libSDL2-2.0.so.0";

        [DllImport(SdlLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SDL_GetClipboardText();

        [DllImport(SdlLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

        [DllImport(SdlLib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void SDL_free(IntPtr memory);

        public static bool TryGetText(out string text)
        {
            text = string.Empty;
            try
            {
                // SDL hands back a newly allocated UTF-8 buffer that the caller owns, so it is
                // copied into a managed string and then released with SDL_free.
                IntPtr ptr = SDL_GetClipboardText();
                if (ptr == IntPtr.Zero)
                {
                    // With a null pointer, text stays empty.
                    return false;
                }
                text = Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
                SDL_free(ptr);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TrySetText(string text)
        {
            try
            {
                // The string is marshalled as UTF-8; SDL reports success as 0 and failure as a
                // negative value.
                return SDL_SetClipboardText(text ?? string.Empty) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
