// Stand-in per il controllore DAD (il dispositivo non è disponibile qui): legge i valori dei registri
// dalla riga di comando come REGISTRO=VALORE (registri da 1, valori a 16 bit, anche 0x...), avvia i server e aspetta.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace DAD_DEVICE
{
    class Program
    {
        static int Main(string[] args)
        {
            Dictionary<int, ushort> valori = new Dictionary<int, ushort>();
            foreach (string argomento in args)
            {
                string[] parti = argomento.Split('=');
                int registro, valore = 0;
                bool esadecimale = parti.Length == 2 && parti[1].StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (parti.Length != 2 || !int.TryParse(parti[0], out registro) || registro < 1 || registro > 65536
                    || !(esadecimale ? int.TryParse(parti[1].Substring(2), NumberStyles.HexNumber, null, out valore) : int.TryParse(parti[1], out valore))
                    || valore < -32768 || valore > 65535)
                {
                    Console.Error.WriteLine("invalid argument: " + argomento + " (REGISTER=VALUE, register 1 to 65536, 16-bit value)");
                    return 2;
                }
                valori[registro] = (ushort)valore;
            }

            new dad_device(valori).start();
            Console.WriteLine("DAD controller stand-in: web server http://127.0.0.1:80/, Modbus TCP 127.0.0.1:502");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
