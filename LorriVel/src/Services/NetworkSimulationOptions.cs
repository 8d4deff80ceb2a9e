/*
 * Two positional records with init-only properties: one holds network simulation settings, the
 * other a progress percent and message.
 */
namespace LorriVel.Services;

internal sealed record NetworkSimulationOptions(
    int LaserCount,
    int DurationSeconds,
    double LinkMegabitsPerSecond,
    double LatencyMilliseconds,
    double JitterMilliseconds,
    double PacketLossPercent);

internal sealed record NetworkSimulationProgress(
    int Percent,
    string Message);
