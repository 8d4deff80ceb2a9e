// Starts the stand-in Ether Dream DAC (see EtherDreamDacStandIn.cs) until the process is ended and
// shows, at most once a second, what has arrived.
using Stubs.EtherDreamDac;

using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
Console.WriteLine("Ether-Dream-Ersatz-DAC läuft auf 127.0.0.1:7765 (Ende mit Strg+C).");
long shownPoints = 0;
int shownStops = 0;
while (true)
{
    await Task.Delay(1000);
    long received = dac.ReceivedPoints;
    if (received != shownPoints)
    {
        shownPoints = received;
        Console.WriteLine($"{received} Punkte empfangen, zuletzt {dac.Points[^1]}");
    }
    for (; shownStops < dac.StopCount; shownStops++)
        Console.WriteLine("Stopp empfangen.");
}
