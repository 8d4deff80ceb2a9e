/*
 * Three-level verdict from Stable to Overloaded, with Stable as the zero default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriVel.Services;

internal enum NetworkSimulationVerdict
{
    Stable,
    Tight,
    Overloaded
}
