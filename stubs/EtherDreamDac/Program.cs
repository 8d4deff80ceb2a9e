// Starts the stand-in Ether Dream DAC (see EtherDreamDacStandIn.cs) until the process is ended.
using Stubs.EtherDreamDac;

using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
Console.WriteLine("Ether-Dream-Ersatz-DAC läuft auf 127.0.0.1:7765 (Ende mit Strg+C).");
await Task.Delay(Timeout.Infinite);
