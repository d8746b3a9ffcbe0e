/* Stand-in helper, shared by the serial device stand-ins in stubs/: the device's end of the line.
   It holds the master side of a pseudo-terminal, in raw mode, and links its slave at the path the
   driver opens as its port. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

static int pty_open(const char *link)
{
    struct termios raw;
    int master = posix_openpt(O_RDWR | O_NOCTTY);
    int slave;

    if (master < 0 || grantpt(master) || unlockpt(master))
        exit(1);
    /* Kept open, so that the master reads no hang-up while the driver has the port closed. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &raw);
    cfmakeraw(&raw);
    tcsetattr(slave, TCSANOW, &raw);
    unlink(link);
    if (slave < 0 || symlink(ptsname(master), link))
        exit(1);
    return master;
}
