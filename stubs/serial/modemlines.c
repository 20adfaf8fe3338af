/* Stand-in for a UART's modem control lines (DTR/RTS out, CTS/DSR/CD in) on a pseudo-terminal.
 * A socat pty pair has no modem lines, so the TIOCM* ioctls fail with ENOTTY and Mono's
 * SerialPort.Open (which sets RTS, and DTR when enabled) throws. Loaded with LD_PRELOAD, this
 * library passes every ioctl to the C library and, only when a TIOCM* request fails with ENOTTY,
 * keeps the line state itself: the lines set are remembered, CTS/DSR/CD read as on (the
 * analyzer is connected). A pty also carries only 8-bit bytes without parity: when tcsetattr is
 * refused for another character size or parity, the settings are applied as 8 bits, no parity
 * (glibc reports the pty's silent change as EINVAL). Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == 0 || errno != ENOTTY)
        return rc;
    int *bits = arg;
    switch (request) {
    case TIOCMGET: *bits = lines; return 0;
    case TIOCMSET: lines = *bits; return 0;
    case TIOCMBIS: lines |= *bits; return 0;
    case TIOCMBIC: lines &= ~*bits; return 0;
    }
    return rc;
}

int tcsetattr(int fd, int actions, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int rc = real_tcsetattr(fd, actions, t);
    if (rc == 0 || errno != EINVAL)
        return rc;
    struct termios as_pty = *t;
    as_pty.c_cflag = (as_pty.c_cflag & ~(CSIZE | PARENB)) | CS8;
    return real_tcsetattr(fd, actions, &as_pty);
}
