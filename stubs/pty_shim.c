/*
 * Stand-in for a serial port's modem lines, loaded with LD_PRELOAD in the tests only.
 * Mono's SerialPort.Open sets RTS and DTR through TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC,
 * which a pseudo-terminal refuses with ENOTTY. This shim answers those calls on a
 * terminal that refuses them, keeping the line bits in memory, so a socat pty pair can
 * play the module's serial line. Every other call goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    int *bits;
    int result;

    va_start(args, request);
    bits = va_arg(args, int *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, bits);
    if (result == 0 || errno != ENOTTY || !isatty(fd))
        return result;

    switch (request)
    {
    case TIOCMGET:
        *bits = modem_lines;
        return 0;
    case TIOCMSET:
        modem_lines = *bits;
        return 0;
    case TIOCMBIS:
        modem_lines |= *bits;
        return 0;
    case TIOCMBIC:
        modem_lines &= ~*bits;
        return 0;
    default:
        return result;
    }
}
