/*
 * Runs each ComPort operation once and prints the results: modem detection, the port, SIM status
 * and the SIM read, with a PIN step when at least one argument is given and a PUK step when at
 * least three are given.
 */
using System;

namespace JalvaZo
{
    /// <summary>
    /// Calls every job of ComPort once: Example [PIN [PUK NEWPIN]].
    /// </summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            ComPort comPort = new ComPort();
            Console.WriteLine("DetectModem: " + comPort.DetectModem());
            String port = comPort.GetPort();
            Console.WriteLine("GetPort: " + port);
            Console.WriteLine("DetectSIM: " + comPort.DetectSIM());
            if (args.Length > 0)
            {
                Console.WriteLine("SupplyPIN: " + comPort.SupplyPIN(args[0], port));
            }
            // With exactly two arguments only the PIN step runs, because the PUK step needs both
            // args[1] and args[2].
            if (args.Length > 2)
            {
                Console.WriteLine("SupplyPUK: " + comPort.SupplyPUK(args[1], args[2], port));
            }
            Console.WriteLine("ReadSIM: " + comPort.ReadSIM());
        }
    }
}
