/* Stand-in help for the serial device stand-ins, built into libserial_pty.so and loaded with
   LD_PRELOAD: Mono's SerialPort sets its modem lines (DTR, RTS) through ioctls that a
   pseudo-terminal refuses with ENOTTY. Where the real call fails so, TIOCMGET, TIOCMSET, TIOCMBIS
   and TIOCMBIC answer success, with no lines set, so SerialPort opens the device stand-in's pty. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int ret;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret < 0 && ENOTTY == errno
        && (TIOCMGET == request || TIOCMSET == request || TIOCMBIS == request || TIOCMBIC == request)) {
        if (TIOCMGET == request)
            *(int *)arg = 0;
        return 0;
    }
    return ret;
}
