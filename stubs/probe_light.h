/* Stand-in helper, shared by the C device stand-ins in stubs/: the light in front of the probe,
   read from the environment variable PROBE_LIGHT as readings "x,y,Y" separated by ';'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* A probe is attached while PROBE_LIGHT is set. */
static int light_attached(void)
{
    return NULL != getenv("PROBE_LIGHT");
}

/* The next reading as x, y, Y; after the last comes the first again. */
static void light_next(double *x, double *y, double *Y)
{
    static char seen[4096];
    static int next;
    const char *light = getenv("PROBE_LIGHT");
    const char *reading = light;
    int count = 1, i;

    if (0 != strcmp(seen, light)) {
        strncpy(seen, light, sizeof seen - 1);
        next = 0;
    }
    for (i = 0; light[i]; i++)
        count += ';' == light[i];
    for (i = next++ % count; i > 0; i--)
        reading = strchr(reading, ';') + 1;
    *x = *y = *Y = 0;
    sscanf(reading, "%lf,%lf,%lf", x, y, Y);
}

/* X, Y, Z of a reading x, y, Y; all zero where y is 0. */
static void light_xyz(double x, double y, double Y, double *X, double *Yout, double *Z)
{
    *X = 0 == y ? 0 : x * Y / y;
    *Yout = 0 == y ? 0 : Y;
    *Z = 0 == y ? 0 : (1 - x - y) * Y / y;
}
