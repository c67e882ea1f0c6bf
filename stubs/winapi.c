/* Stand-in for the four Windows imports of InstallerRunner (shell32.dll ShellExecuteExW, kernel32.dll
 * WaitForSingleObject, GetExitCodeProcess, CloseHandle) on hosts without Windows. Built by
 * src/RuntimeTool.csproj as a shared object named shell32.dll and kernel32.dll beside the program.
 * A process handle is the child's pid. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    int cbSize;
    unsigned int fMask;
    void *hwnd;
    const uint16_t *lpVerb, *lpFile, *lpParameters, *lpDirectory;
    int nShow;
    void *hInstApp, *lpIDList;
    const uint16_t *lpClass;
    void *hkeyClass;
    unsigned int dwHotKey;
    void *hIcon, *hProcess;
} ShellExecuteInfo;

/* UTF-16 to a malloc'ed UTF-8 string; NULL stays NULL. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    if (!s)
        return NULL;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Runs lpFile with sh, the shell parsing lpParameters, in lpDirectory. */
int ShellExecuteExW(ShellExecuteInfo *info)
{
    char *file = utf8(info->lpFile), *params = utf8(info->lpParameters), *dir = utf8(info->lpDirectory);
    int ok = 0;
    pid_t pid;
    if (!file || access(file, R_OK) != 0 || (dir && *dir && access(dir, X_OK) != 0)) {
        if (!file)
            errno = ENOENT;
    } else if ((pid = fork()) == 0) {
        if (dir && *dir && chdir(dir) != 0)
            _exit(127);
        execl("/bin/sh", "sh", "-c", "eval \"exec /bin/sh \\\"\\$0\\\" $1\"", file, params ? params : "", (char *)NULL);
        _exit(127);
    } else if (pid > 0) {
        info->hProcess = (void *)(intptr_t)pid;
        ok = 1;
    }
    int saved = errno;
    free(file);
    free(params);
    free(dir);
    errno = saved;
    return ok;
}

/* 0 once the child has ended (it stays unreaped), 258 (WAIT_TIMEOUT) otherwise. */
unsigned int WaitForSingleObject(void *handle, unsigned int milliseconds)
{
    struct timespec slice = {0, 10 * 1000 * 1000};
    for (unsigned int waited = 0;; waited += 10) {
        siginfo_t si = {0};
        if (waitid(P_PID, (id_t)(intptr_t)handle, &si, WEXITED | WNOHANG | WNOWAIT) != 0 || si.si_pid != 0)
            return 0;
        if (waited >= milliseconds)
            return 258;
        nanosleep(&slice, NULL);
    }
}

/* The exit status, 128 + signal for a killed child, 259 (STILL_ACTIVE) while it runs. */
int GetExitCodeProcess(void *handle, int *exitCode)
{
    siginfo_t si = {0};
    if (waitid(P_PID, (id_t)(intptr_t)handle, &si, WEXITED | WNOHANG | WNOWAIT) != 0)
        return 0;
    *exitCode = si.si_pid == 0 ? 259 : si.si_code == CLD_EXITED ? si.si_status : 128 + si.si_status;
    return 1;
}

/* Reaps the child when it has ended. */
int CloseHandle(void *handle)
{
    waitpid((pid_t)(intptr_t)handle, NULL, WNOHANG);
    return 1;
}
