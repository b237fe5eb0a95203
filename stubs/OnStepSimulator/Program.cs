// Starts the stand-in mount (see MountSimulator.cs): OnStepSimulator.exe [port], default 4030.
using System;
using System.Threading;

namespace OnStepSimulator
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var mount = new MountSimulator(args.Length > 0 ? int.Parse(args[0]) : 4030);
            Console.WriteLine($"stand-in mount listening on 127.0.0.1:{mount.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
