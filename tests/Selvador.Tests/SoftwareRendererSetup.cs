/*
 * Before any test makes a GL context, Mesa's software renderer (llvmpipe, under Xvfb) is set to
 * rasterize in the calling thread. With its worker threads, a game's Dispose (SDL_Quit ->
 * XCloseDisplay) on a loaded machine can hang joining a worker left waiting at its barrier.
 * An LP_NUM_THREADS set from outside wins.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Selvador.Tests;

internal static class SoftwareRendererSetup
{
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void UseOneRasterizerThread()
    {
        if (OperatingSystem.IsLinux())
            SetEnv("LP_NUM_THREADS", "0", 0);
    }
}
