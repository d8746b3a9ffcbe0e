/* Stand-in for a Philips PM5639 colour analyser on its serial port: a plain device program.
   Usage: pm5639_device LINK. It links its pseudo-terminal at LINK and, once the remote-mode command
   XY;MC has come, sends every tenth of a second a line "X,Y,Z\r" of the next PROBE_LIGHT reading.
   With PROBE_LIGHT unset no PM5639 is attached, and it ends at once. */
#include "pty_device.h"
#include <sys/select.h>
#include "probe_light.h"

int main(int argc, char **argv)
{
    char received[6] = "";
    int remote = 0;
    int fd;

    if (argc < 2 || !light_attached()) {
        fprintf(stderr, "pm5639_device: no PM5639 attached (usage: PROBE_LIGHT=x,y,Y pm5639_device LINK)\n");
        return 1;
    }
    fd = pty_open(argv[1]);
    /* Lines the driver does not read are dropped, not waited on. */
    fcntl(fd, F_SETFL, O_NONBLOCK);
    while (1) {
        struct timeval tenth = { 0, 100000 };
        fd_set readable;
        char c;

        FD_ZERO(&readable);
        FD_SET(fd, &readable);
        if (select(fd + 1, &readable, NULL, NULL, &tenth) > 0) {
            while (1 == read(fd, &c, 1)) {
                memmove(received, received + 1, 4);
                received[4] = c;
                remote = remote || 0 == strcmp(received, "XY;MC");
            }
        } else if (remote) {
            double x, y, Y, X, Yxyz, Z;
            light_next(&x, &y, &Y);
            light_xyz(x, y, Y, &X, &Yxyz, &Z);
            dprintf(fd, "%.4f,%.4f,%.4f\r", X, Yxyz, Z);
        }
    }
}
