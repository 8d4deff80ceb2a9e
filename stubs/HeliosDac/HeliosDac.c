/* Stand-in for the HeliosLaserDAC library, for tests and development; not the real driver.
 * It offers one Helios USB DAC (index 0, standard 12-bit points). A written frame "plays" for
 * its point count divided by its rate; until then GetStatus reports busy. When the environment
 * variable HELIOS_DAC_RECORD names a file, every frame and every stop is appended to it, one line
 * each: "frame <pps> <x>,<y>,<r>,<g>,<b>,<i> ..." (high-resolution frames: "frame16 ...", no i),
 * "stop". */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef struct { uint16_t x, y; uint8_t r, g, b, i; } HeliosPoint;
typedef struct { uint16_t x, y, r, g, b; } HeliosPointHighRes;

static bool opened;
static double busy_until;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static bool valid(unsigned int dacNum) { return opened && dacNum == 0; }

static FILE *record(void)
{
    const char *path = getenv("HELIOS_DAC_RECORD");
    return path ? fopen(path, "a") : NULL;
}

static int start_frame(unsigned int dacNum, int pps, int numOfPoints)
{
    if (!valid(dacNum) || pps <= 0 || numOfPoints <= 0) return -1;
    if (now() < busy_until) return -1;
    busy_until = now() + (double)numOfPoints / pps;
    return 1;
}

int OpenDevices(void) { opened = true; return 1; }
int CloseDevices(void) { opened = false; return 1; }
int GetIsUsb(unsigned int dacNum) { return valid(dacNum) ? 1 : -1; }
int GetFirmwareVersion(unsigned int dacNum) { return valid(dacNum) ? 6 : -1; }
int GetSupportsHigherResolutions(unsigned int dacNum) { return valid(dacNum) ? 0 : -1; }
int SetShutter(unsigned int dacNum, bool shutterValue) { (void)shutterValue; return valid(dacNum) ? 1 : -1; }

int GetName(unsigned int dacNum, char *name)
{
    if (!valid(dacNum)) return -1;
    snprintf(name, 32, "Helios %u", dacNum);
    return 1;
}

int GetStatus(unsigned int dacNum)
{
    if (!valid(dacNum)) return -1;
    return now() >= busy_until ? 1 : 0;
}

int WriteFrame(unsigned int dacNum, int pps, uint8_t flags, HeliosPoint *points, int numOfPoints)
{
    (void)flags;
    if (start_frame(dacNum, pps, numOfPoints) < 0) return -1;
    FILE *file = record();
    if (!file) return 1;
    fprintf(file, "frame %d", pps);
    for (int n = 0; n < numOfPoints; n++)
        fprintf(file, " %u,%u,%u,%u,%u,%u", points[n].x, points[n].y, points[n].r, points[n].g, points[n].b, points[n].i);
    fputc('\n', file);
    fclose(file);
    return 1;
}

int WriteFrameHighResolution(unsigned int dacNum, int pps, uint8_t flags, HeliosPointHighRes *points, int numOfPoints)
{
    (void)flags;
    if (start_frame(dacNum, pps, numOfPoints) < 0) return -1;
    FILE *file = record();
    if (!file) return 1;
    fprintf(file, "frame16 %d", pps);
    for (int n = 0; n < numOfPoints; n++)
        fprintf(file, " %u,%u,%u,%u,%u", points[n].x, points[n].y, points[n].r, points[n].g, points[n].b);
    fputc('\n', file);
    fclose(file);
    return 1;
}

int Stop(unsigned int dacNum)
{
    if (!valid(dacNum)) return -1;
    busy_until = 0;
    FILE *file = record();
    if (file)
    {
        fputs("stop\n", file);
        fclose(file);
    }
    return 1;
}
