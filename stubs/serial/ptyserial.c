/*
 * Stand-in for a serial port's modem lines and custom speeds (stubs/serial), loaded with LD_PRELOAD.
 * Mono's SerialPort sets and reads DTR and RTS through ioctl, which a pty refuses, so it
 * cannot open one; for a speed without a termios constant (14.4k, 28.8k, 76.8k, 250k, 0.5M)
 * it sets a custom divisor through TIOCGSERIAL and TIOCSSERIAL, which a pty refuses too.
 * On a terminal that refuses them these calls now succeed (all lines up, TIOCGSERIAL hands
 * back a zeroed serial_struct), and Connection's own serial code runs unchanged over the
 * pty that socat links to a /dev/ttyS name.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <linux/serial.h>
#include <string.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r != 0 && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC ||
         request == TIOCGSERIAL || request == TIOCSSERIAL)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        if (request == TIOCGSERIAL)
            memset(arg, 0, sizeof(struct serial_struct));
        return 0;
    }
    return r;
}
