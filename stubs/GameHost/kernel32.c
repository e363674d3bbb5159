/* Stand-in for the few kernel32.dll calls the plug-ins make (Windows, or Wine/Proton on Linux),
 * built as a native library that .NET loads for DllImport("kernel32.dll") on this machine. */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>

/* The calling thread's OS id, the same id .NET's runtime events report. */
uint32_t GetCurrentThreadId(void) { return (uint32_t)gettid(); }

/* The game's native modules (GameAssembly.dll, UnityPlayer.dll) are never loaded here. */
intptr_t GetModuleHandleW(const uint16_t *name) { (void)name; return 0; }

/* Windows' pseudo handle for the current process. */
intptr_t GetCurrentProcess(void) { return -1; }

/* No module is loaded, so there is no module information: FALSE. */
int K32GetModuleInformation(intptr_t process, intptr_t module, void *info, uint32_t cb)
{
    (void)process; (void)module; (void)info; (void)cb;
    return 0;
}
