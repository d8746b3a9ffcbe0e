/* Stand-in for EyeOne.dll, the Eye-One probe's native driver, built into libEyeOne.so: a plain
   device. While PROBE_LIGHT is set the probe is connected, triggers succeed and I1_GetTriStimulus
   gives x, y, Y of the reading taken; with it unset the probe is not connected and a trigger fails.
   Return codes: 0 no error, 2 device not connected, 4 key not pressed. */
#include "probe_light.h"

static double measured[3];

int I1_IsConnected(void)
{
    return light_attached() ? 0 : 2;
}

int I1_SetOption(const char *key, const char *value)
{
    return I1_IsConnected();
}

int I1_Calibrate(void)
{
    return I1_IsConnected();
}

int I1_KeyPressed(void)
{
    return 4;
}

int I1_TriggerMeasurement(void)
{
    if (!light_attached())
        return 2;
    light_next(&measured[0], &measured[1], &measured[2]);
    return 0;
}

int I1_GetTriStimulus(float *data, int key)
{
    int i;
    for (i = 0; i < 3; i++)
        data[i] = (float)measured[i];
    return 0;
}
