/*
 * Immutable hardware output status with configured and submitted counts; IsError defaults false.
 */
namespace LorriVel.Hardware;

internal sealed record HardwareOutputStatus(
    bool Active,
    int ConfiguredOutputs,
    int SubmittedOutputs,
    string Message,
    bool IsError = false);
