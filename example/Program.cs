/*
 * Prints the plug's state and readings, after first switching it if a fourth argument is given
 * (any word but "on" means off); exits 2 on bad usage and 1 on a failed request.
 */
using System;
using KasaLib;

// Usage: dotnet run --project example -- IP USERNAME PASSWORD [on|off]
if (args.Length < 3)
{
    Console.WriteLine("usage: IP USERNAME PASSWORD [on|off]");
    return 2;
}

var kasa = new Kasa(args[0], args[1], args[2]);
if (args.Length > 3 && !kasa.SetState(args[3] == "on"))
{
    Console.WriteLine("Request failed.");
    return 1;
}
if (!kasa.GetStatus())
{
    Console.WriteLine("Request failed.");
    return 1;
}
Console.WriteLine($"On: {kasa.isOn}, power: {kasa.Power} W, voltage: {kasa.Voltage} V, current: {kasa.Current} A");
return 0;
