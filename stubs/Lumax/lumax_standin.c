/*
 * Stand-in for lumax.dll, for tests and development only: it is not the real driver and drives no
 * hardware. It exports just the functions LumaxDeviceManager binds and simulates one card (physical
 * device 1) that plays each frame at its scan speed, repeats the last frame, and takes a new frame
 * over at the end of the current pass (the buffer change). Each open, frame, stop and close is
 * appended as one line to the file named by LUMAX_STANDIN_RECORD, if that variable is set:
 *   open <device> | frame <pps> <count>: x,y,r,g,b,ch8 ... | stop | close
 */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef struct { unsigned short Ch1, Ch2, Ch3, Ch4, Ch5, Ch6, Ch7, Ch8, TTL; } TLumax_Point;

enum { HANDLE = 1 };
static int is_open;
static int playing;      /* the card outputs a frame */
static double switch_at; /* ms: when the last sent frame took or takes over */
static double frame_ms;  /* ms one pass of the last sent frame takes */

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static FILE *record(void)
{
    const char *path = getenv("LUMAX_STANDIN_RECORD");
    return path ? fopen(path, "a") : NULL;
}

static void record_line(const char *text, int value)
{
    FILE *file = record();
    if (!file) return;
    fprintf(file, value >= 0 ? "%s %d\n" : "%s\n", text, value);
    fclose(file);
}

int Lumax_GetPhysicalDevices(void) { return 1; }

int Lumax_OpenDevice(int physicalDevice, int channel)
{
    (void)channel;
    if (physicalDevice != 1 || is_open) return 0;
    is_open = 1;
    playing = 0;
    record_line("open", physicalDevice);
    return HANDLE;
}

/* When a frame sent now takes over: at once on an idle card, else when the pass of the frame it
 * plays (looping since switch_at) ends. */
static double end_of_pass(double now)
{
    if (!playing) return now;
    long passes = (long)((now - switch_at) / frame_ms);
    double end = switch_at + passes * frame_ms;
    return end < now ? end + frame_ms : end;
}

int Lumax_SendFrame(int handle, TLumax_Point *points, int count, int scanSpeed, int updateMode, int *timeToWait)
{
    (void)updateMode;
    double now = now_ms();
    if (handle != HANDLE || !is_open || count <= 0 || scanSpeed <= 0) return 1;
    /* The card holds one frame besides the one it plays: it takes none before the buffer change. */
    if (playing && now < switch_at) return 1;
    FILE *file = record();
    if (file)
    {
        fprintf(file, "frame %d %d:", scanSpeed, count);
        for (int i = 0; i < count; i++)
            fprintf(file, " %u,%u,%u,%u,%u,%u", points[i].Ch1, points[i].Ch2, points[i].Ch3, points[i].Ch4, points[i].Ch5, points[i].Ch8);
        fputc('\n', file);
        fclose(file);
    }
    switch_at = end_of_pass(now);
    frame_ms = count * 1000.0 / scanSpeed;
    playing = 1;
    if (timeToWait) *timeToWait = (int)(switch_at - now);
    return 0;
}

int Lumax_WaitForBuffer(int handle, int timeout, int *timeToWait, int *bufferChanged)
{
    if (handle != HANDLE || !is_open) return 1;
    double remaining = playing ? switch_at - now_ms() : 0;
    /* A positive timeout waits for the change, at most that long. */
    if (remaining > 0 && timeout > 0)
    {
        usleep((useconds_t)((remaining < timeout ? remaining : timeout) * 1000));
        remaining = switch_at - now_ms();
    }
    *timeToWait = remaining > 0 ? (int)remaining + 1 : 0;
    *bufferChanged = remaining <= 0;
    return 0;
}

int Lumax_StopFrame(int handle)
{
    if (handle != HANDLE || !is_open) return 1;
    playing = 0;
    record_line("stop", -1);
    return 0;
}

int Lumax_CloseDevice(int handle)
{
    if (handle != HANDLE || !is_open) return 1;
    is_open = 0;
    playing = 0;
    record_line("close", -1);
    return 0;
}
