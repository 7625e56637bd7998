// Esempio: un programma che usa dad_api. dotnet run --project example -- DEVICE_IP FOLDER
using System;
using System.IO;
using DAD_CLIENT;

namespace DAD_EXAMPLE
{
    class Program
    {
        static int Main(string[] args)
        {
            // Anything other than exactly two arguments prints the usage and exits with 2, which
            // keeps it apart from the 1 returned when no configuration can be loaded.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- DEVICE_IP FOLDER");
                return 2;
            }

            //dad_api aggiunge i nomi dei file alla cartella così com'è
            string cartella = args[1];
            // For example, "data" becomes "data/" on Linux, so file names joined later land inside
            // the folder and not beside it.
            if (!cartella.EndsWith(Path.DirectorySeparatorChar))
                cartella += Path.DirectorySeparatorChar;
            Directory.CreateDirectory(cartella);

            dad_api dad = new dad_api(args[0]);
            // The controller's web server is tried first. Only when that returns false is a copy
            // already saved in the folder loaded instead.
            if (!dad.get_dad_configuration_bywebserver(args[0], cartella))
            {
                Console.WriteLine("configuration not loaded from the controller's web server: loading the copy in " + cartella);
                if (!dad.get_dad_configuration(cartella))
                {
                    Console.Error.WriteLine("no configuration in " + cartella);
                    return 1;
                }
            }

            // Connect, read every variable once, print it, then disconnect.
            dad.ConnectToMosbus();
            dad.full_data_refresh();
            for (int i = 0; i < dad.DadVariables.var_count; i++)
                Console.WriteLine(dad.DadVariables.var_name[i] + " " + dad.DadVariables.var_type[i] + " " + dad.DadVariables.var_value[i]);
            dad.DisconnectFromServer();
            return 0;
        }
    }
}
