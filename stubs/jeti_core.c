/* Stand-in for jeti_core.dll, the JETI specbos 1211's native driver, built into libjeti_core.so:
   a plain device, with only the functions that JETI_DLLWrapper calls. While PROBE_LIGHT is set there
   is one device, of type 2 (specbos 1211), with an optical trigger; with it unset there is none. */
#include "probe_light.h"

#define SUCCESS 0x0
#define NOT_CONNECTED 0x14

static unsigned int cyc_time_conf;

unsigned int JETI_GetNumDevices(unsigned int *num)
{
    *num = light_attached() ? 1 : 0;
    return SUCCESS;
}

unsigned int JETI_OpenCOMDevice(unsigned int com, unsigned int baud, unsigned int *device)
{
    *device = 1;
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}

unsigned int JETI_OpenDevice(unsigned int num, unsigned int *device)
{
    *device = 1;
    return light_attached() && 0 == num ? SUCCESS : NOT_CONNECTED;
}

unsigned int JETI_CloseDevice(unsigned int device)
{
    return SUCCESS;
}

unsigned int JETI_GetDeviceType(unsigned int device, unsigned char *type)
{
    *type = 2;
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}

/* bool out-parameters are 4-byte ints. */
unsigned int JETI_GetOptTrigg(unsigned int device, int *opt_trigg)
{
    *opt_trigg = light_attached();
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}

/* The display's refresh period, in microseconds. */
unsigned int JETI_GetCycTime(unsigned int device, unsigned int *cyc_time)
{
    *cyc_time = 16667;
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}

unsigned int JETI_SetCycModeConf(unsigned int device, unsigned char cyc_mode)
{
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}

unsigned int JETI_SetCycTimeConf(unsigned int device, unsigned int cyc_time)
{
    if (!light_attached())
        return NOT_CONNECTED;
    cyc_time_conf = cyc_time;
    return SUCCESS;
}

unsigned int JETI_GetCycTimeConf(unsigned int device, unsigned int *cyc_time)
{
    *cyc_time = cyc_time_conf;
    return light_attached() ? SUCCESS : NOT_CONNECTED;
}
