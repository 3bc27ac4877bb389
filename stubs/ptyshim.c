/* Stand-in helper, not part of the program: an LD_PRELOAD library that lets Mono's SerialPort use
 * a pseudo-terminal as the module stand-in's USB port.
 * - Mono sets DTR and RTS on open, which a pty refuses with ENOTTY; for those modem-line requests
 *   this keeps the bits itself and reports success.
 * - When the stand-in takes its port away, the pty is hung up and reads return 0 forever; here such
 *   a read fails with EIO, as reading a USB serial port that was pulled out does. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <unistd.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>

static int lines = TIOCM_DTR | TIOCM_RTS;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int r;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, request, arg);
    if (r == 0 || errno != ENOTTY || !arg) return r;
    switch (request) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    }
    return r;
}

ssize_t read(int fd, void *buf, size_t count)
{
    static ssize_t (*real)(int, void *, size_t);
    struct pollfd p = { fd, POLLIN, 0 };
    struct stat st;
    ssize_t r;
    if (!real) real = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    r = real(fd, buf, count);
    if (r == 0 && count > 0 && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && poll(&p, 1, 0) == 1 && (p.revents & POLLHUP)) {
        errno = EIO;
        return -1;
    }
    return r;
}
