/* Stand-in helper for the tests and the board stand-in: lets Mono's SerialPort open a pty. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int _bits = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int saved = errno, r = real(fd, req, arg);
    if (r != -1 || (errno != ENOTTY && errno != EINVAL))
        return r;
    int *p = arg;
    switch (req)
    {
    case TIOCMGET: *p = _bits; break;
    case TIOCMSET: _bits = *p; break;
    case TIOCMBIS: _bits |= *p; break;
    case TIOCMBIC: _bits &= ~*p; break;
    default: return r;
    }
    errno = saved;
    return 0;
}
