/* Stand-in for a serial port's driver on a pseudo-terminal: loaded with LD_PRELOAD by
   serial-line, it answers the two calls that a pty refuses as a serial port would and passes
   every other call through. The modem-line ioctls succeed, TIOCMGET reporting no lines; a
   setting with parity is accepted (the pty keeps the rest of it). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET
            || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        r = 0;
    }
    return r;
}

int tcsetattr(int fd, int action, const struct termios *t) {
    static int (*real)(int, int, const struct termios *);
    if (!real)
        real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int r = real(fd, action, t);
    if (r == -1 && errno == EINVAL && (t->c_cflag & PARENB)) {
        struct termios plain = *t;
        plain.c_cflag &= ~(PARENB | PARODD);
        r = real(fd, action, &plain);
    }
    return r;
}
