/*
 * Lists the six calibration patterns, with default values 0 through 5.
 */
using CALDEVIK.LumaxBridge.Protocol;

namespace LorriVel.Hardware;

internal enum CalibrationPattern
{
    Frame,
    Grid,
    Circle,
    Cross,
    NetworkStress,
    SafetyContour
}
