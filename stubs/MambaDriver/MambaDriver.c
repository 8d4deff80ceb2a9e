/*
 * Stand-in MLD driver for tests and development; it is not the real driver and drives no hardware.
 * Written from the bridge's calls (CALDEVIK.MambaLegacyBridge/src/MambaLegacyBridge/MambaMldNativeApi.cs): it
 * offers two outputs, checks the order of the calls (register, init device, init show, params,
 * draw) and appends what it is asked to draw or halt to the file named by MAMBA_DRIVER_LOG.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CHANNELS 2

#pragma pack(push, 1)
typedef struct
{
    uint16_t x, y, z;
    uint8_t r, g, b, reserved1, reserved2, reserved3, intensity, reserved4, repeat_point, padding;
} MldPoint;
#pragma pack(pop)
_Static_assert(sizeof(MldPoint) == 16, "the bridge passes 16-byte points");

static uint16_t registered_handle = 0xFFFF;
static int device_initialized;
static int show_running[CHANNELS];
static int32_t points_per_second[CHANNELS];

static FILE *open_log(void)
{
    const char *path = getenv("MAMBA_DRIVER_LOG");
    return path && *path ? fopen(path, "a") : NULL;
}

static int valid(uint16_t handle, uint16_t channel)
{
    return handle == registered_handle && channel < CHANNELS;
}

uint16_t MLRegisterDriver(char *name)
{
    strncpy(name, "Stand-in MLD driver", 255);
    registered_handle = 1;
    return registered_handle;
}

uint8_t MLDevicePresent(void) { return 1; }

int32_t MLNumDevices(uint16_t handle) { return handle == registered_handle ? CHANNELS : 0; }

uint16_t MLInitDevice(uint16_t handle)
{
    if (handle != registered_handle) return 0xFFFF;
    device_initialized = 1;
    return 0;
}

uint8_t MLInitShow(uint16_t handle, uint16_t channel)
{
    if (!valid(handle, channel) || !device_initialized) return 0;
    show_running[channel] = 1;
    return 1;
}

/* The block is a uint16 length (7) followed by an int32 point rate. */
uint8_t MLParams(uint16_t handle, uint16_t channel, const uint8_t *parameters)
{
    uint16_t length;
    if (!valid(handle, channel) || !show_running[channel]) return 0;
    memcpy(&length, parameters, 2);
    if (length != 7) return 0;
    memcpy(&points_per_second[channel], parameters + 2, 4);
    return 1;
}

/* One line per frame: "draw <channel> <pps> <count>:" then "x,y,r,g,b,i" for each point. */
uint8_t MLDraw(uint16_t handle, uint16_t channel, const MldPoint *points, int32_t count)
{
    FILE *log;
    if (!valid(handle, channel) || !show_running[channel] || count < 0) return 0;
    if ((log = open_log()) == NULL) return 1;
    fprintf(log, "draw %u %d %d:", channel, points_per_second[channel], count);
    for (int32_t index = 0; index < count; index++)
        fprintf(log, " %u,%u,%u,%u,%u,%u", points[index].x, points[index].y, points[index].r, points[index].g, points[index].b, points[index].intensity);
    fputc('\n', log);
    fclose(log);
    return 1;
}

uint8_t MLHaltShow(uint16_t handle, uint16_t channel)
{
    FILE *log;
    if (!valid(handle, channel)) return 0;
    show_running[channel] = 0;
    if ((log = open_log()) != NULL) { fprintf(log, "halt %u\n", channel); fclose(log); }
    return 1;
}

uint8_t MLHalt(void)
{
    FILE *log;
    memset(show_running, 0, sizeof show_running);
    if ((log = open_log()) != NULL) { fputs("halt all\n", log); fclose(log); }
    return 1;
}
