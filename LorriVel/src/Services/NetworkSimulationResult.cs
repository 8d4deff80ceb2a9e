using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using LorriVel.Models;

namespace LorriVel.Services;

/// <summary>
/// Ergebnis einer bewusst nicht sendenden Netzwerk-Testrechnung.
/// Es wird nichts an reale DACs gesendet.
/// </summary>
/// <param name="Verdict">Gesamturteil für die Zielzahl.</param>
/// <param name="LaserCount">Geprüfte virtuelle Laserzahl.</param>
/// <param name="DurationSeconds">Simulierte Testdauer in Sekunden.</param>
/// <param name="FrameRate">Angenommene Zyklusrate des Scanners.</param>
/// <param name="SourceProfileCount">Anzahl der bewerteten Laserprofile.</param>
/// <param name="UsedConnectedProfiles">True, wenn die einzelnen angeschlossenen Profile verwendet wurden.</param>
/// <param name="IndividualProfileCount">Anzahl der einzelnen angeschlossenen Profile im Testaufbau.</param>
/// <param name="AveragedVirtualProfileCount">Anzahl der zusätzlichen Mittelwert-Proxy-Profile im Testaufbau.</param>
/// <param name="AverageScannerPps">Mittlere Scanner-PPS der verwendeten Profile.</param>
/// <param name="ScannerPointsPerCycle">Punkte je Laserzyklus bei der Zielzahl.</param>
/// <param name="TargetPointsPerLaser">Zielpunktewert je Laser für den Dauerlast-Test.</param>
/// <param name="CalibratedPointsPerLaser">Kalibrierte Punkte je Laser.</param>
/// <param name="RealisticContourCount">Geprüfte Konturzahl des realistischen Speicherbildes.</param>
/// <param name="MinimumPointsPerLaser">Kleinste gemessene Punktzahl innerhalb der realistischen Kalibrierung.</param>
/// <param name="MaximumPointsPerLaser">Größte gemessene Punktzahl innerhalb der realistischen Kalibrierung.</param>
/// <param name="AveragePointsPerLaser">Mittelwert der realistischen Punktzahlen je virtuellem Laser.</param>
/// <param name="AverageCycleMilliseconds">Mittlere Bearbeitungsdauer eines Testzyklus.</param>
/// <param name="P95CycleMilliseconds">95-Perzentil der Zyklusdauer.</param>
/// <param name="MaximumCycleMilliseconds">Längste gemessene Bearbeitung eines Testzyklus.</param>
/// <param name="MissedCyclePercent">Anteil verspäteter Zyklen unter realistischer Dauerlast.</param>
/// <param name="MeasuredBridgePayloadMegabitsPerSecond">Gemessener lokaler Player→Bridge-Strom.</param>
/// <param name="TheoreticalBridgePayloadMegabitsPerSecond">Auf Soll-FPS hochgerechneter Bridge-Strom.</param>
/// <param name="EstimatedEthernetMegabitsPerSecond">Konservativ geschätzter Ethernet-Strom.</param>
/// <param name="LinkMegabitsPerSecond">Linkkapazität in Mbit/s.</param>
/// <param name="NetworkUtilizationPercent">Anteil des konservativ geschätzten Streams an der Linkkapazität.</param>
/// <param name="AverageBufferMilliseconds">Mittlere DAC-Pufferlaufzeit der Dauerlast.</param>
/// <param name="BufferReserveMilliseconds">Rechnerische Pufferreserve; negativ bedeutet Überschreitung.</param>
/// <param name="CpuCapacity">Grobe Laserzahl-Obergrenze des lokalen Testsystems.</param>
/// <param name="NetworkCapacity">Grobe Obergrenze aus dem Netzwerk.</param>
/// <param name="EstimatedCapacity">Konservative Gesamtobergrenze.</param>
/// <param name="ExtremePointsPerLaser">Separat gemessener Stress-Extrem-Punktewert.</param>
/// <param name="ExtremeCycleMilliseconds">Separate Dauer des Extremstoßes; begrenzt nicht die Dauerlast-Schätzung.</param>
/// <param name="LatencyMilliseconds">Eingestellte Latenz.</param>
/// <param name="JitterMilliseconds">Eingestellter Jitter.</param>
/// <param name="PacketLossPercent">Eingestellter Paketverlust.</param>
internal sealed record NetworkSimulationResult(
    NetworkSimulationVerdict Verdict,
    int LaserCount,
    int DurationSeconds,
    int FrameRate,
    int SourceProfileCount,
    bool UsedConnectedProfiles,
    int IndividualProfileCount,
    int AveragedVirtualProfileCount,
    int AverageScannerPps,
    double ScannerPointsPerCycle,
    int TargetPointsPerLaser,
    int CalibratedPointsPerLaser,
    int RealisticContourCount,
    int MinimumPointsPerLaser,
    int MaximumPointsPerLaser,
    double AveragePointsPerLaser,
    double AverageCycleMilliseconds,
    double P95CycleMilliseconds,
    double MaximumCycleMilliseconds,
    double MissedCyclePercent,
    double MeasuredBridgePayloadMegabitsPerSecond,
    double TheoreticalBridgePayloadMegabitsPerSecond,
    double EstimatedEthernetMegabitsPerSecond,
    double LinkMegabitsPerSecond,
    double NetworkUtilizationPercent,
    double AverageBufferMilliseconds,
    double BufferReserveMilliseconds,
    int CpuCapacity,
    int NetworkCapacity,
    int EstimatedCapacity,
    double ExtremePointsPerLaser,
    double ExtremeCycleMilliseconds,
    double LatencyMilliseconds,
    double JitterMilliseconds,
    double PacketLossPercent)
{
    /// <summary>
    /// Every verdict other than Stable and Tight falls to "NICHT STABIL", so a value added to the
    /// enum later would also read as not stable unless it gets its own branch here.
    /// </summary>
    internal string VerdictTitle => Verdict switch
    {
        NetworkSimulationVerdict.Stable => "STABIL",
        NetworkSimulationVerdict.Tight => "KNAPP",
        _ => "NICHT STABIL"
    };

    /// <summary>
    /// Builds the German multi-line report from the stored fields alone, with no calculation beyond
    /// formatting. The N0 and N1 formats follow the current culture, so separators change with the
    /// UI language.
    /// </summary>
    internal string BuildReport()
    {
        // The basis line depends on whether the connected profiles were used; otherwise it states
        // that the stored active profiles were used because no matching DAC was detected.
        string profileBasis = UsedConnectedProfiles
            ? $"{SourceProfileCount} aktuell angeschlossene(s) Laserprofil(e)"
            : $"{SourceProfileCount} aktive(s) gespeicherte(s) Laserprofil(e) – kein passender DAC erkannt";
        // With connected profiles the individual count and the averaged copies are listed
        // separately; without them the setup consists only of averaged virtual copies, and
        // IndividualProfileCount is not shown.
        string testSetup = UsedConnectedProfiles
            ? $"{IndividualProfileCount} angeschlossene(s) Profil(e) einzeln + {AveragedVirtualProfileCount} zusätzliche Mittelwert-Kopie(n)"
            : $"{AveragedVirtualProfileCount} virtuelle Mittelwert-Kopie(n)";
        // A negative reserve means the buffer is exceeded, so the text flips to an overrun message
        // and negates the value to print a positive amount, e.g. -3.2 becomes "um 3,2 ms
        // überschritten".
        string reserveText = BufferReserveMilliseconds >= 0
            ? $"Pufferreserve etwa {BufferReserveMilliseconds:N1} ms"
            : $"Puffer rechnerisch um {-BufferReserveMilliseconds:N1} ms überschritten";
        // Any estimate of 50 or more is reported only as "at least 50 lasers", so 50 and 500 read
        // alike; below 50 the exact count is printed.
        string capacityText = EstimatedCapacity >= 50 ? "mindestens 50 Laser" : $"etwa {EstimatedCapacity} Laser";

        // The report lists verdict, basis, sustained-load timings, the burst test, network and
        // buffer figures, then the overall estimate. The sentences about the 10,000-point burst
        // and the 20 % reserve are fixed text and do not follow ExtremePointsPerLaser or how
        // EstimatedCapacity was derived, so they must be kept in line by hand.
        return
            $"Ergebnis für {LaserCount} virtuelle Laser: {VerdictTitle}\n\n" +
            $"Grundlage: {profileBasis}\n" +
            $"Testaufbau: {testSetup}\n" +
            $"Mittelwert für zusätzliche virtuelle Laser: {AverageScannerPps:N0} PPS · bei {FrameRate} FPS verbraucht ein DAC etwa {ScannerPointsPerCycle:N0} Punkte je Zyklus\n" +
            $"Dauerlast-Test: Ziel {TargetPointsPerLaser:N0}, kalibriert {CalibratedPointsPerLaser:N0} Punkte/Laser " +
            $"({RealisticContourCount} Konturen, gemessen {MinimumPointsPerLaser:N0}–{MaximumPointsPerLaser:N0})\n\n" +
            $"Player/CPU bei realistischer Dauerlast:\n" +
            $"  Zyklus Ø {AverageCycleMilliseconds:N1} ms · 95 % {P95CycleMilliseconds:N1} ms · Maximum {MaximumCycleMilliseconds:N1} ms\n" +
            $"  Verspätete Zyklen {MissedCyclePercent:N1} % · geschätzte CPU-Reserve bis {CpuCapacity} Laser\n" +
            $"  Lokaler Player→Bridge-Strom gemessen {MeasuredBridgePayloadMegabitsPerSecond:N1} Mbit/s, " +
            $"auf Soll-FPS hochgerechnet {TheoreticalBridgePayloadMegabitsPerSecond:N1} Mbit/s\n\n" +
            $"Separater Extremstoß:\n" +
            $"  {ExtremePointsPerLaser:N0} Punkte/Laser für alle {LaserCount} virtuellen Laser einmalig in {ExtremeCycleMilliseconds:N1} ms\n" +
            $"  Dieser 10.000-Punkte-Test ist nur ein Burst-Stresstest und begrenzt nicht mehr die Dauerlast-Schätzung.\n\n" +
            $"Netzwerk/DAC:\n" +
            $"  Konservativ geschätzter Ethernet-Strom {EstimatedEthernetMegabitsPerSecond:N1} Mbit/s von {LinkMegabitsPerSecond:N0} Mbit/s " +
            $"({NetworkUtilizationPercent:N1} %)\n" +
            $"  Eingestellt: {LatencyMilliseconds:N0} ms Latenz · {JitterMilliseconds:N0} ms Jitter · {PacketLossPercent:N1} % Verlust\n" +
            $"  DAC-Puffer der Dauerlast Ø {AverageBufferMilliseconds:N1} ms · {reserveText}\n" +
            $"  Geschätzte Netzwerkreserve bis {NetworkCapacity} Laser\n\n" +
            $"Gesamtschätzung mit 20 % Reserve: {capacityText}.\n" +
            "Der Dauerlast-Test verwendet den vollständigen Geometrie-, 8°-, SSP-, Safety-, DAC-Konvertierungs- und Bridge-Serialisierungspfad, sendet aber ausdrücklich nichts an reale DACs.";
    }
}
