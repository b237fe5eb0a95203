/*
 * Stand-in for a serial adapter's modem lines, for pseudo-terminals (this machine has no
 * USB-serial adapter). Loaded with LD_PRELOAD: Mono's SerialPort opens a port only when the
 * modem-line ioctls answer, and a pty's don't. When TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail
 * with ENOTTY, they are answered from one int kept here; every other call is left untouched.
 */
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/syscall.h>
#include <unistd.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    long result = syscall(SYS_ioctl, fd, request, arg);
    if (result != -1 || errno != ENOTTY)
        return (int)result;

    int *bits = arg;
    switch (request) {
    case TIOCMGET: *bits = modem_lines; return 0;
    case TIOCMSET: modem_lines = *bits; return 0;
    case TIOCMBIS: modem_lines |= *bits; return 0;
    case TIOCMBIC: modem_lines &= ~*bits; return 0;
    default: return -1;
    }
}
