/*
 * Stand-in for the Win32 functions that Setup.cs imports from ntdll.dll, built by the Setup build
 * into libwin32.so beside Setup.exe; Setup.exe.config maps the DLL names to it with <dllmap>.
 * Strings from Mono arrive as UTF-16, as the imports declare CharSet.Unicode.
 */
#include <stdint.h>
#include <string.h>

/* The layout of Setup.cs's OSINFO: five 32-bit fields, then a 128-character UTF-16 buffer. */
typedef struct { uint32_t size, major, minor, build, platform; uint16_t servicePack[128]; } OSINFO;

/* Reports the Windows version that this machine stands in for: 10.0, on the NT platform. */
int RtlGetVersion(OSINFO *info)
{
    memset(info->servicePack, 0, sizeof info->servicePack);
    info->major = 10; info->minor = 0; info->build = 19045; info->platform = 2;
    return 0;
}
