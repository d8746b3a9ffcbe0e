/* Stand-in for Kmsecs200.dll, the Konica Minolta CS-200's USB driver, built into libKmsecs200.so:
   a plain device. While PROBE_LIGHT is set there is one probe; with it unset there is none. Each
   reply answers the last command written: OK00 for a setting, for MES the measuring time in seconds
   at characters 6 and 7, and for MDR Lv, x and y of the reading that MES took in fields 9, 10 and 11,
   after one ER while that measurement is not ready yet. */
#include "probe_light.h"

static char command[4];
static int not_ready;
static double x, y, Y;

int int_usb(int index)
{
    return light_attached() && 0 == index ? 0 : -2;
}

int end_usb(int index)
{
    return 0;
}

int get_num(void)
{
    return light_attached() ? 1 : 0;
}

/* Cmd arrives as WriteLen single-byte characters with no terminating zero. */
int write64_usb(int index, const char *cmd, int timeout, int write_len)
{
    if (!light_attached() || write_len < 3)
        return -3;
    memcpy(command, cmd, 3);
    if (0 == strcmp(command, "MES")) {
        light_next(&x, &y, &Y);
        not_ready = 1;
    }
    return write_len;
}

int read64_usb(int index, char *dat, int timeout, int read_len)
{
    if (!light_attached())
        return -3;
    if (0 == strcmp(command, "MES")) {
        snprintf(dat, read_len, "OK00,001\r\n");
    } else if (0 == strcmp(command, "MDR") && not_ready) {
        snprintf(dat, read_len, "ER10\r\n");
        not_ready = 0;
    } else if (0 == strcmp(command, "MDR")) {
        snprintf(dat, read_len, "OK00,0,0,0,0,0,0,0,0,%.2f,%.4f,%.4f\r\n", Y, x, y);
    } else {
        snprintf(dat, read_len, "OK00\r\n");
    }
    return (int)strlen(dat);
}
