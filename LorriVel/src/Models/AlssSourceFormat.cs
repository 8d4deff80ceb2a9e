/*
 * Two ALSS source formats, StandardPlayback being the zero default value.
 */
namespace LorriVel.Models;

public enum AlssSourceFormat
{
    StandardPlayback,
    UltimateProject
}
