/* Stand-in for jeti_radio_ex.dll, the JETI specbos 1211's measuring driver, built into
   libjeti_radio_ex.so: a plain device, with only the functions that JETI_DLLWrapper calls. While
   PROBE_LIGHT is set a measurement takes the next reading and reports itself busy once before it is
   done; with it unset there is no device and a measurement fails. A reading with a negative Y has
   chromaticity but no photometric value: JETI_PhotoEx fails for it. */
#include "probe_light.h"

#define SUCCESS 0x0
#define NOT_CONNECTED 0x14
#define NO_PHOTO_VALUE 0x11

static double x, y, Y;
static int busy;

unsigned int JETI_MeasureEx(unsigned int device, unsigned int tint, unsigned short aver, unsigned int step)
{
    if (!light_attached())
        return NOT_CONNECTED;
    light_next(&x, &y, &Y);
    busy = 1;
    return SUCCESS;
}

/* bool out-parameters are 4-byte ints. */
unsigned int JETI_MeasureStatusEx(unsigned int device, int *status)
{
    *status = busy;
    busy = 0;
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}

unsigned int JETI_MeasureBreakEx(unsigned int device)
{
    busy = 0;
    return SUCCESS;
}

unsigned int JETI_PhotoEx(unsigned int device, unsigned int beg, unsigned int end, float *photo)
{
    *photo = (float)Y;
    return Y < 0 ? NO_PHOTO_VALUE : SUCCESS;
}

unsigned int JETI_ChromxyEx(unsigned int device, unsigned int beg, unsigned int end, float *chrom_x, float *chrom_y)
{
    *chrom_x = (float)x;
    *chrom_y = (float)y;
    return SUCCESS;
}

unsigned int JETI_ChromXYZEx(unsigned int device, unsigned int beg, unsigned int end, float *X, float *Yout, float *Z)
{
    double cx, cy, cz;
    light_xyz(x, y, Y, &cx, &cy, &cz);
    *X = (float)cx;
    *Yout = (float)cy;
    *Z = (float)cz;
    return SUCCESS;
}
