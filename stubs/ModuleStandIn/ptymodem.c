/* Stand-in for the modem-control lines (DTR, RTS, CTS, DSR, DCD) of a serial port, for the pty
 * pair that socat makes: a pty has no such lines and refuses their ioctls (ENOTTY), which makes
 * .NET's SerialPort.Open fail, as it sets DTR and RTS. Loaded with LD_PRELOAD into the test host
 * only (tests/Modules.Tests/modules.runsettings), it answers those requests on a pty as a line that
 * is always up, and passes every other ioctl on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
