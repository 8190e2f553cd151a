/*
 * Stand-in for a serial port's modem-control lines (DTR, RTS, CTS, DSR, CD). A pseudo-terminal has
 * none, so SerialPort.Open fails on it with "Inappropriate ioctl for device". Loaded with
 * LD_PRELOAD by stubs/serial-room: where the real ioctl() fails with ENOTTY for TIOCMGET, TIOCMSET,
 * TIOCMBIS or TIOCMBIC, it returns 0 instead, and TIOCMGET answers with all those lines raised.
 * Every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
