/* Stand-in for a PhotoResearch PR-650/655 on its serial port: a plain device program.
   Usage: pr_device LINK [MODEL]. It links its pseudo-terminal at LINK, and answers as the PR does:
   "PHOTO" starts remote mode; then each command line gets 0000, "D111" the model name (PR-650 when
   not given), "M2" 00000 and X, Y, Z of the next PROBE_LIGHT reading, and "Q" leaves remote mode.
   Replies end in "\n". With PROBE_LIGHT unset no PR is attached, and it ends at once. */
#include "pty_device.h"
#include "probe_light.h"

int main(int argc, char **argv)
{
    const char *model = argc > 2 ? argv[2] : "PR-650";
    char line[64];
    size_t len = 0;
    int remote = 0;
    int fd;
    char c;

    if (argc < 2 || !light_attached()) {
        fprintf(stderr, "pr_device: no PR attached (usage: PROBE_LIGHT=x,y,Y pr_device LINK [MODEL])\n");
        return 1;
    }
    fd = pty_open(argv[1]);
    while (1 == read(fd, &c, 1)) {
        if ('\n' != c) {
            if ('\r' != c && len < sizeof line - 1)
                line[len++] = c;
            line[len] = 0;
            /* PHOTO takes effect as it is typed, with no end of line. */
            if (!remote && 0 == strcmp(line, "PHOTO")) {
                remote = 1;
                len = 0;
            }
            continue;
        }
        line[len] = 0;
        len = 0;
        if (!remote)
            continue;
        if (0 == strcmp(line, "M2")) {
            double x, y, Y, X, Yxyz, Z;
            light_next(&x, &y, &Y);
            light_xyz(x, y, Y, &X, &Yxyz, &Z);
            dprintf(fd, "00000,0,%.3e,%.3e,%.3e\n", X, Yxyz, Z);
        } else if (0 == strcmp(line, "D111")) {
            dprintf(fd, "0000,%s\n", model);
        } else if (0 == strcmp(line, "Q")) {
            remote = 0;
        } else {
            dprintf(fd, "0000\n");
        }
    }
    return 0;
}
