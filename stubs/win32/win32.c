/*
 * Stand-in for what Windows gives the program through kernel32, and for the serial cable's
 * modem-control lines. Built into win32.so and loaded with LD_PRELOAD, so that Mono finds these
 * functions for the program's [DllImport("kernel32.dll")] declarations.
 *
 * kernel32: GetStdHandle, GetConsoleMode, SetConsoleMode, SetThreadExecutionState.
 * ioctl: the module's AT port here is a pseudo-terminal, which has no DTR/RTS lines. Where the
 * real call fails with ENOTTY for TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, the line bits are kept here
 * and the call succeeds.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define STD_INPUT_HANDLE ((uint32_t)-10)
#define STD_OUTPUT_HANDLE ((uint32_t)-11)
#define STD_ERROR_HANDLE ((uint32_t)-12)

static uint32_t console_mode;
static uint32_t execution_state;
static int modem_lines;

/* A handle is the file descriptor behind the standard handle, -1 for an unknown one. */
intptr_t GetStdHandle(int32_t std_handle)
{
    switch ((uint32_t)std_handle) {
    case STD_INPUT_HANDLE: return 0;
    case STD_OUTPUT_HANDLE: return 1;
    case STD_ERROR_HANDLE: return 2;
    default: return -1;
    }
}

/* False when the handle is not a terminal, as Windows answers for a redirected handle. */
int32_t GetConsoleMode(intptr_t handle, uint32_t *mode)
{
    if (handle < 0 || !isatty((int)handle))
        return 0;
    *mode = console_mode;
    return 1;
}

int32_t SetConsoleMode(intptr_t handle, uint32_t mode)
{
    if (handle < 0 || !isatty((int)handle))
        return 0;
    console_mode = mode;
    return 1;
}

/* Keeps the state and returns the previous one. */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = execution_state;
    execution_state = flags;
    return previous;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == 0 || errno != ENOTTY)
        return result;

    switch (request) {
    case TIOCMGET: *(int *)arg = modem_lines; return 0;
    case TIOCMSET: modem_lines = *(int *)arg; return 0;
    case TIOCMBIS: modem_lines |= *(int *)arg; return 0;
    case TIOCMBIC: modem_lines &= ~*(int *)arg; return 0;
    default: return result;
    }
}
