/* Stand-in for the modem-control lines of an RS485 port, for tests on a pseudo-terminal.
 * Mono's SerialPort.Open reads and sets RTS/DTR with the TIOCM* ioctls, which a
 * pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this answers them for a
 * terminal as a port with no modem lines would: no line is up, and setting one does nothing.
 * Every other ioctl, and every one that the real ioctl takes, goes to the real ioctl.
 * Build: gcc -shared -fPIC -o stubs/ptylines.so stubs/ptylines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && isatty(fd)) {
        switch (request) {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            errno = 0;
            return 0;
        }
        errno = ENOTTY;
    }
    return ret;
}
