// Stands in for kernel32.dll's AttachConsole on the Windows host. A process here starts on its
// parent's terminal already, which is Windows' "already attached" case; one that has none (all
// three standard streams elsewhere) attaches to the terminal of the given process (-1: its parent)
// by taking that terminal as its standard streams.
#include <cerrno>
#include <climits>
#include <cstdio>
#include <fcntl.h>
#include <unistd.h>

namespace {
constexpr int ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87;
constexpr int ATTACH_PARENT_PROCESS = -1;
}

extern "C" int AttachConsole(int pid)
{
    if (isatty(0) || isatty(1) || isatty(2)) { errno = ERROR_ACCESS_DENIED; return 0; }
    long target = pid == ATTACH_PARENT_PROCESS ? (long)getppid() : (long)pid;
    char link[64], terminal[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%ld", target);
    if (target <= 0 || access(link, F_OK) != 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    for (int fd = 0; fd <= 2; fd++) {
        snprintf(link, sizeof link, "/proc/%ld/fd/%d", target, fd);
        ssize_t n = readlink(link, terminal, sizeof terminal - 1);
        if (n <= 0) continue;
        terminal[n] = 0;
        int tty = open(terminal, O_RDWR | O_NOCTTY);
        if (tty < 0) continue;
        if (!isatty(tty)) { close(tty); continue; }
        for (int own = 0; own <= 2; own++) dup2(tty, own);
        if (tty > 2) close(tty);
        return 1;
    }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}
