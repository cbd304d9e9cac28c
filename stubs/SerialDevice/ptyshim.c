/* Stand-in for a serial port's modem lines on Linux pseudo-terminals. Mono's SerialPort sets and reads DTR/RTS
 * (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC), which a pty rejects, so it can't open one. Preloaded into the process that
 * opens the port (LD_PRELOAD=.../ptyshim.so), this lets those four ioctls succeed where the device rejects them,
 * reporting DTR, RTS, CTS, DSR and CD as set; every other call goes to the C library unchanged.
 * Build: gcc -shared -fPIC -O2 -o ptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET) *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return result;
}
