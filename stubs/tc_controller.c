/*
 * Stand-in for the legacy temperature controller DLLs and the controllers behind them: a plain simulated
 * heater, not the instruments' protocol. Built from this one source as
 *   Eurothrm.dll      (-DTC_VERSION=2: TC_Initialise(InitFile, InstError, MaxErrorLength),
 *                                      TC_Terminate(HeaterOff, InstError, MaxErrorLength))
 *   Lakeshore331s.dll (-DTC_VERSION=1: TC_Initialise(vbInfo*, InstError, InitFile),
 *                                      TC_Terminate(vbInfo*, HeaterOff, InstError))
 * TC_Initialise reads the tolerances and the two check flags from the generated setting file's Name=value
 * lines; each TC_TemperatureIs moves Control, then Sample, half way towards the set point and returns
 * VB_TRUE when the checked temperatures are within their tolerances.
 * The real DLLs export stdcall functions; on x86-64 and arm64 that is the C convention, as here.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VB_TRUE  (-1)
#define VB_FALSE 0

#if TC_VERSION == 2
#define IDENTITY  "Eurotherm 2000 Series"
#define RANGE_MIN 73
#define RANGE_MAX 1273
#else
#define IDENTITY  "Lakeshore 331"
#define RANGE_MIN 2
#define RANGE_MAX 800
#endif
#define AMBIENT 300.0f  /* the heater's temperature when it starts */

typedef struct
{
    short Address;
    short GpibHandle;
    short Rs232;
    short CommsError;
    short IBERR;
    short InstError;
    short MaxMsgSiz;
} vbInfo;

static const char *keywords[] = { "TStabSampleTarget", "TStabControlTarget", "TStabSampleTolerance", "TStabControlTolerance" };
static double settings[4];
static int initialised;
static float setPoint, control, sample;

short TC_Identify(const char *identity, char *iam, short iamSize, short *rangeMin, short *rangeMax)
{
    snprintf(iam, iamSize, "%s", IDENTITY);
    *rangeMin = RANGE_MIN;
    *rangeMax = RANGE_MAX;
    return strcmp(identity, IDENTITY) == 0 ? VB_TRUE : VB_FALSE;
}

static void initialise(const char *initFile, char *instError, int maxErrorLength)
{
    char line[1024];
    int found = 0;
    FILE *file = fopen(initFile, "r");

    initialised = 0;
    if (file == NULL)
    {
        snprintf(instError, maxErrorLength, "Cannot open the setting file %s", initFile);
        return;
    }
    while (fgets(line, sizeof line, file) != NULL)
    {
        char *value = strchr(line, '=');
        if (value == NULL)
            continue;
        *value++ = '\0';
        for (int k = 0; k < 4; k++)
        {
            if (strcmp(line, keywords[k]) == 0)
            {
                settings[k] = strtod(value, NULL);
                found |= 1 << k;
            }
        }
    }
    fclose(file);
    for (int k = 0; k < 4; k++)
    {
        if (!(found & (1 << k)))
        {
            snprintf(instError, maxErrorLength, "%s is missing from the setting file", keywords[k]);
            return;
        }
    }
    setPoint = control = sample = AMBIENT;
    initialised = 1;
}

static int notInitialised(vbInfo *info, char *instError)
{
    if (!initialised)
        snprintf(instError, info->MaxMsgSiz, "%s is not initialised", IDENTITY);
    return !initialised;
}

void TC_SetPointTemperature(vbInfo *info, char *instError, float newSetPoint)
{
    if (!notInitialised(info, instError))
        setPoint = newSetPoint;
}

short TC_TemperatureIs(vbInfo *info, char *instError, float *ctlTemp, float *smplTemp)
{
    if (notInitialised(info, instError))
        return VB_FALSE;
    control += (setPoint - control) / 2;
    sample += (control - sample) / 2;
    *ctlTemp = control;
    *smplTemp = sample;
    if (settings[0] != 0 && fabs(sample - setPoint) > settings[2])
        return VB_FALSE;
    if (settings[1] != 0 && fabs(control - setPoint) > settings[3])
        return VB_FALSE;
    return VB_TRUE;
}

#if TC_VERSION == 2
void TC_Initialise(const char *initFile, char *instError, short maxErrorLength)
{
    initialise(initFile, instError, maxErrorLength);
}

void TC_Terminate(short heaterOff, char *instError, short maxErrorLength)
{
    initialised = 0;
}
#else
void TC_Initialise(vbInfo *info, char *instError, const char *initFile)
{
    initialise(initFile, instError, info->MaxMsgSiz);
}

void TC_Terminate(vbInfo *info, short heaterOff, char *instError)
{
    initialised = 0;
}
#endif
