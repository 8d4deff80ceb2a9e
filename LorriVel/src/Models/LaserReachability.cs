/*
 * Per-laser reachability states; LaserMatrixView shows Disabled with its grey default dot.
 */
namespace LorriVel.Models;

public enum LaserReachability
{
    Disabled,
    Checking,
    Reachable,
    Unreachable,
    InvalidAddress
}
