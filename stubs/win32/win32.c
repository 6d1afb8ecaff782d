/*
 * Stand-in for the Win32 functions that Setup.cs imports from ntdll.dll and kernel32.dll, built by
 * the Setup build into libwin32.so beside Setup.exe; Setup.exe.config maps the DLL names to it with
 * <dllmap>. Handles are file descriptors. Strings from Mono arrive as UTF-16, as the imports declare
 * CharSet.Unicode. A failing call leaves errno for Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

/* The layout of Setup.cs's OSINFO: five 32-bit fields, then a 128-character UTF-16 buffer. */
typedef struct { uint32_t size, major, minor, build, platform; uint16_t servicePack[128]; } OSINFO;

/* Reports the Windows version that this machine stands in for: 10.0, on the NT platform. */
int RtlGetVersion(OSINFO *info)
{
    memset(info->servicePack, 0, sizeof info->servicePack);
    info->major = 10; info->minor = 0; info->build = 19045; info->platform = 2;
    return 0;
}

/* The Win32 layouts of Setup.cs's TEST_STARTUPINFO and TEST_PROCESSINFO. */
typedef struct
{
    uint32_t cb; uint16_t *lpReserved, *lpDesktop, *lpTitle;
    uint32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    uint16_t wShowWindow, cbReserved2; void *lpReserved2; intptr_t hStdInput, hStdOutput, hStdError;
} STARTUPINFO;
typedef struct { intptr_t hProcess, hThread; uint32_t processId, threadId; } PROCESSINFO;

/* Converts a UTF-16 string to UTF-8, cut to fit `size` bytes. */
static void utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 5 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* -10, -11 and -12 are standard input, output and error. */
intptr_t GetStdHandle(int which) { return which <= -10 && which >= -12 ? -10 - which : -1; }

/* 3 for a pipe or socket, 1 for a regular file, 2 for a character device, else 0. */
uint32_t GetFileType(intptr_t handle)
{
    struct stat st;
    if (fstat(handle, &st) != 0) return 0;
    return S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode) ? 3 : S_ISREG(st.st_mode) ? 1 : S_ISCHR(st.st_mode) ? 2 : 0;
}

/* The inherit bit (1) is the descriptor's close-on-exec flag, inverted. */
int GetHandleInformation(intptr_t handle, uint32_t *flags)
{
    int bits = fcntl(handle, F_GETFD);
    if (bits < 0) return 0;
    *flags = bits & FD_CLOEXEC ? 0 : 1;
    return 1;
}

int SetHandleInformation(intptr_t handle, uint32_t mask, uint32_t flags)
{
    int bits = fcntl(handle, F_GETFD);
    if (bits < 0) return 0;
    if (mask & 1) bits = flags & 1 ? bits & ~FD_CLOEXEC : bits | FD_CLOEXEC;
    return fcntl(handle, F_SETFD, bits) == 0;
}

/* "NUL" is /dev/null. Like a Windows handle, the new descriptor is not inherited until made so. */
intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template)
{
    char path[4096];
    utf8(name, path, sizeof path);
    int mode = (access & 0xC0000000) == 0xC0000000 ? O_RDWR : access & 0x40000000 ? O_WRONLY : O_RDONLY;
    return open(strcmp(path, "NUL") ? path : "/dev/null", mode | O_CLOEXEC);
}

int CloseHandle(intptr_t handle) { return close(handle) == 0; }

/*
 * Splits a command line by Windows' rules into `argv`, copying the arguments to `out`: 2n
 * backslashes before a quote give n and the quote opens or closes quoting, 2n+1 give n and a
 * literal quote, "" inside quotes gives a quote, and other backslashes stay as they are.
 */
static int split(const char *p, char *out, char **argv, int max)
{
    int argc = 0;
    while (argc < max)
    {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[argc++] = out;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t')))
        {
            size_t slashes = 0;
            while (*p == '\\') { p++; slashes++; }
            if (*p == '"')
            {
                for (; slashes >= 2; slashes -= 2) *out++ = '\\';
                if (slashes) *out++ = '"';
                else if (quoted && p[1] == '"') { *out++ = '"'; p++; }
                else quoted = !quoted;
                p++;
            }
            else
            {
                for (; slashes > 0; slashes--) *out++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[argc] = NULL;
    return argc;
}

/*
 * Starts `app` (or the command line's first word) with the command line's arguments, in
 * `directory`, with this environment; descriptors without close-on-exec are inherited, and with
 * STARTF_USESTDHANDLES (0x100) the child's 0, 1 and 2 are the given handles. A managed .exe (an MZ
 * file) is started through the Mono running this process, as Mono itself does. The no-window flag
 * means nothing here. The returned process and thread handles are /dev/null descriptors, safe to
 * close. A failed start, in the child too, returns false with errno.
 */
int CreateProcessW(const uint16_t *app, uint16_t *commandLine, void *processSecurity, void *threadSecurity, int inheritHandles, uint32_t flags, void *environment, const uint16_t *directory, STARTUPINFO *startup, PROCESSINFO *info)
{
    char line[32768], words[32768], program[4096], folder[4096], mono[4096];
    char *argv[1026], magic[2] = { 0 };
    int report[2], failure;
    /* argv[2] on are the command line's words; argv[1] is left for Mono. */
    utf8(commandLine, line, sizeof line);
    if (split(line, words, argv + 2, 1023) == 0) argv[3] = NULL;
    utf8(app, program, sizeof program);
    if (!*program && argv[2]) strcpy(program, argv[2]);
    if (!argv[2]) argv[2] = program;
    utf8(directory, folder, sizeof folder);
    int file = open(program, O_RDONLY | O_CLOEXEC);
    if (file >= 0) { if (read(file, magic, 2) != 2) magic[0] = 0; close(file); }
    int managed = magic[0] == 'M' && magic[1] == 'Z';
    if (managed)
    {
        ssize_t length = readlink("/proc/self/exe", mono, sizeof mono - 1);
        if (length < 0) return 0;
        mono[length] = 0; argv[1] = mono; argv[2] = program;
    }
    if (pipe2(report, O_CLOEXEC) != 0) return 0;
    pid_t pid = fork();
    if (pid == 0)
    {
        /* Only async-signal-safe calls from here: the child has only the forking thread. */
        if (startup->dwFlags & 0x100)
        {
            if (dup2(startup->hStdInput, 0) < 0 || dup2(startup->hStdOutput, 1) < 0 || dup2(startup->hStdError, 2) < 0) goto fail;
            for (int fd = 0; fd < 3; fd++) fcntl(fd, F_SETFD, 0);
        }
        if (*folder && chdir(folder) != 0) goto fail;
        if (managed) execv(mono, argv + 1); else execv(program, argv + 2);
    fail:
        failure = errno;
        write(report[1], &failure, sizeof failure);
        _exit(127);
    }
    failure = pid < 0 ? errno : 0;
    close(report[1]);
    ssize_t got;
    while ((got = read(report[0], &failure, sizeof failure)) < 0 && errno == EINTR) { }
    close(report[0]);
    if (pid > 0 && got == sizeof failure) while (waitpid(pid, NULL, 0) < 0 && errno == EINTR) { }
    if (pid < 0 || got == sizeof failure) { errno = failure; return 0; }
    info->processId = pid; info->threadId = pid;
    info->hProcess = open("/dev/null", O_RDONLY | O_CLOEXEC); info->hThread = open("/dev/null", O_RDONLY | O_CLOEXEC);
    return 1;
}
