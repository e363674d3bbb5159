// Stand-in for the box shim, which patches il2cpp_runtime_invoke inside the game's native
// GameAssembly.dll so that value-type results land in reused per-thread buffers. Nothing here
// hosts that native runtime, so Prepare always fails and says why in Status; BoxShimSetup then
// keeps the shim off.
using System;

namespace Alderel5Warmup;

internal static class BoxShim
{
    internal static bool Installed { get; private set; }
    internal static bool Enabled { get; private set; }
    internal static string Status { get; private set; } = "not prepared";
    internal static long FakeBoxes { get; private set; }

    internal static bool Prepare(nint gameAssembly, nint unityPlayer, ulong gameAssemblySize, ulong unityPlayerSize, Action<string>? log)
    {
        Status = gameAssembly == nint.Zero
            ? "GameAssembly.dll is not loaded in this process"
            : "patching il2cpp_runtime_invoke is not supported by this stand-in";
        return false;
    }

    internal static void SetEnabled(bool enabled) => Enabled = enabled && Installed;
}
