/* Stand-in for a real serial port's modem lines: an LD_PRELOAD library for Mono's SerialPort on a
 * pseudo-terminal. Mono sets DTR and RTS with ioctl TIOCMGET/TIOCMSET, which a pty refuses with
 * ENOTTY; where that happens, the lines are kept in one int of this process instead.
 * Mono's SerialPort.ReadExisting also waits, with no time limit, in poll for at least one byte, where
 * .NET returns "" at once: a poll for input on such a pty with nothing to read answers at once here,
 * so that the read of those 0 bytes follows and returns "".
 * Build: gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines;
static int (*real_ioctl)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        int *lines = arg;
        switch (request)
        {
            case TIOCMGET: *lines = modem_lines; return 0;
            case TIOCMSET: modem_lines = *lines; return 0;
            case TIOCMBIS: modem_lines |= *lines; return 0;
            case TIOCMBIC: modem_lines &= ~*lines; return 0;
        }
    }
    return result;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    int lines, pending;
    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (nfds == 1 && (fds[0].events & POLLIN) && isatty(fds[0].fd)
        && real_ioctl(fds[0].fd, TIOCMGET, &lines) == -1 && errno == ENOTTY
        && real_ioctl(fds[0].fd, FIONREAD, &pending) == 0 && pending == 0)
    {
        fds[0].revents = POLLIN;
        return 1;
    }
    return real_poll(fds, nfds, timeout);
}
