/* Stand-in for the modem lines (DTR, RTS, CTS, ...) of a real serial port, for the stand-in
 * reader's pseudo-terminal. Preloaded (LD_PRELOAD) into the Mono process that opens the port:
 * Mono's SerialPort.Open gets and sets the lines with TIOCMGET and TIOCMSET, which a
 * pseudo-terminal refuses with ENOTTY. Where the real call fails so, the lines are kept here. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = modem_lines;
        else
            modem_lines = *(const int *)arg;
        return 0;
    }
    return result;
}
