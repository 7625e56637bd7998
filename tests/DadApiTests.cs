using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DAD_CLIENT;
using DAD_DEVICE;
using Xunit;

namespace DAD_CLIENT.Tests
{
    //una sola classe: il semaforo statico di dad_api ammette al massimo due oggetti nel processo
    public class DadApiTests
    {
        //registri di esempio: INT16 -123, INT32 -100000 e UINT32 70000 con la parola alta per prima, UINT16 48879, FLOAT 12.5 (0x41480000) con la parola bassa per prima
        static readonly Dictionary<int, ushort> registri_esempio = new Dictionary<int, ushort> { { 1, 0xFF85 }, { 5, 0xFFFE }, { 6, 0x7960 }, { 9, 0xBEEF }, { 13, 0x0001 }, { 14, 0x1170 }, { 17, 0x0000 }, { 18, 0x4148 } };
        /// <summary>
        /// The float is formatted with the current culture, so the expected text uses the same
        /// decimal separator as the run's locale.
        /// </summary>
        static readonly string[] valori_esempio = { "-123", "-100000", "48879", "70000", 12.5f.ToString() };

        static readonly dad_api api = new dad_api("127.0.0.1");
        /// <summary>
        /// Static fields initialize in textual order, so the controller starts once per test run,
        /// after api is created and before any test body runs.
        /// </summary>
        static readonly dad_device controllore = AvviaControllore();

        //il controllore (stand-in) con i registri di esempio
        static dad_device AvviaControllore()
        {
            dad_device device = new dad_device(registri_esempio);
            //l'host di test occupa i pochi thread del pool all'avvio: .NET vi consegna le risposte del socket, che arriverebbero dopo socket_timeout
            ThreadPool.SetMinThreads(8, 8);
            device.start();
            return device;
        }

        static readonly string[] nomi = { "TEMP_OFFSET", "POSITION", "STATUS_WORD", "PULSE_COUNT", "TEMPERATURE" };
        static readonly string[] tipi = { "INT16", "INT32", "UINT16", "UINT32", "FLOAT" };
        /// <summary>
        /// These are the first registers of each variable's four-register zone. The zones end at 4,
        /// 8, 12, 16 and 20, so ModBusData holds 20 registers × 2 bytes = 40 bytes.
        /// </summary>
        static readonly int[] posizioni = { 1, 5, 9, 13, 17 };

        //copia la configurazione di esempio del controllore in una cartella nuova, come la salva get_dad_configuration_bywebserver
        static string CartellaConfigurazione(string register_table = null)
        {
            // The trailing "/" is needed because dad_api joins file names directly onto the folder
            // path. A fresh temporary folder keeps each test's files apart.
            string cartella = Directory.CreateTempSubdirectory("dad").FullName + "/";
            // Passing register_table replaces the sample table's text, so a test can load a
            // modified table alongside the unchanged dictionary.
            File.WriteAllText(cartella + "RegisterTable.xml", register_table ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registertable.sic")));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "dictionary.sic"), cartella + "Dictionary.xml");
            return cartella;
        }

        //registri come li manda il controllore: byte alto per primo
        static void ScriviRegistro(int registro, int valore)
        {
            // For example, register 13 = 0x0001 becomes ModBusData[24] = 0x00 and ModBusData[25] =
            // 0x01. Callers load the sample configuration first, so the 40-byte buffer covers
            // registers 1 to 20.
            dad_api.ModBusData[(registro - 1) * 2] = (byte)(valore >> 8);
            dad_api.ModBusData[(registro - 1) * 2 + 1] = (byte)valore;
        }

        static void ScriviRegistriEsempio()
        {
            foreach (KeyValuePair<int, ushort> registro in registri_esempio)
                ScriviRegistro(registro.Key, registro.Value);
        }

        [Fact]
        public void get_dad_configuration_carica_variabili_e_zone()
        {
            Assert.True(api.get_dad_configuration(CartellaConfigurazione()));

            Assert.Equal(5, api.DadVariables.var_count);
            Assert.Equal(nomi, api.DadVariables.var_name);
            Assert.Equal(posizioni, api.DadVariables.var_position);
            Assert.Equal(tipi, api.DadVariables.var_type);
            // Zone types are coarser than variable types, and zone_regused is 1 for the 16-bit
            // types and 2 for the 32-bit ones and FLOAT.
            Assert.Equal(5, api.ModbusZones.zone_count);
            Assert.Equal(new[] { 1, 5, 9, 13, 17 }, api.ModbusZones.zone_start);
            Assert.Equal(new[] { 4, 8, 12, 16, 20 }, api.ModbusZones.zone_end);
            Assert.Equal(new[] { "INT", "INT", "UINT", "UINT", "REAL" }, api.ModbusZones.zone_type);
            Assert.Equal(new[] { 1, 2, 1, 2, 2 }, api.ModbusZones.zone_regused);
            Assert.Equal(40, dad_api.ModBusData.Length);
        }

        [Fact]
        public void get_dad_configuration_rifiuta_file_mancanti_e_zone_fuori_modbus()
        {
            // The new empty folder has neither file, so loading must return false.
            Assert.False(api.get_dad_configuration(Directory.CreateTempSubdirectory("dad").FullName + "/"));

            // This turns the quoted '20' of the sample table into '65537', one past the highest
            // Modbus register, so the load must be rejected.
            string fuori = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registertable.sic")).Replace("'20'", "'65537'");
            Assert.False(api.get_dad_configuration(CartellaConfigurazione(fuori)));
        }

        [Fact]
        public void get_dad_configuration_bywebserver_carica_e_salva_la_configurazione()
        {
            string cartella = Directory.CreateTempSubdirectory("dad").FullName + "/";

            Assert.True(api.get_dad_configuration_bywebserver("127.0.0.1", cartella));

            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registertable.sic")), File.ReadAllText(cartella + "RegisterTable.xml"));
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dictionary.sic")), File.ReadAllText(cartella + "Dictionary.xml"));
            Assert.Equal(nomi, api.DadVariables.var_name);
            Assert.Equal(posizioni, api.DadVariables.var_position);
            Assert.Equal(tipi, api.DadVariables.var_type);
            Assert.Equal(40, dad_api.ModBusData.Length);

            Assert.False(api.get_dad_configuration_bywebserver("127.0.0.2", cartella));   //nessun web server a questo indirizzo
        }

        [Fact]
        public void ConnectToMosbus_si_connette_alla_prima_chiamata_anche_dopo_DisconnectFromServer()
        {
            dad_api nuovo = new dad_api("127.0.0.1");                   //il secondo e ultimo oggetto ammesso dal semaforo

            // Connecting, disconnecting and connecting again on the same object must leave client
            // connected each time.
            nuovo.ConnectToMosbus();
            Assert.True(nuovo.client.Connected);
            nuovo.DisconnectFromServer();
            Assert.False(nuovo.client.Connected);
            nuovo.ConnectToMosbus();
            Assert.True(nuovo.client.Connected);
            nuovo.DisconnectFromServer();
        }

        [Fact]
        public void full_data_refresh_legge_i_valori_del_controllore()
        {
            Assert.True(api.get_dad_configuration(CartellaConfigurazione()));

            api.full_data_refresh();

            Assert.Equal(valori_esempio, api.DadVariables.var_value);
        }

        [Fact]
        public void full_data_refresh_senza_controllore_lascia_i_valori()
        {
            Assert.True(api.get_dad_configuration(CartellaConfigurazione()));
            // A single elabora fills the values and sets log_pos to 1. Clone takes a separate copy
            // so that any overwrite by the failed refresh would show up.
            ScriviRegistriEsempio();
            api.elabora();
            string[] prima = (string[])api.DadVariables.var_value.Clone();
            api.DisconnectFromServer();
            api.device_ip = "127.0.0.2";                                 //nessun controllore a questo indirizzo
            try
            {
                api.full_data_refresh();
            }
            finally
            {
                api.device_ip = "127.0.0.1";
            }

            Assert.False(api.client.Connected);
            Assert.Equal(prima, api.DadVariables.var_value);
            // log_pos is still 1, so a refresh that cannot connect adds nothing to the history.
            Assert.Equal(1, api.DadVariables.log_pos);

            //un controllore che chiude la connessione invece di rispondere: full_data_refresh ritorna e lascia i valori
            TcpListener chiude = new TcpListener(IPAddress.Parse("127.0.0.3"), 502);
            chiude.Start();
            // This fake controller reads one 12-byte request and closes without replying.
            Task.Run(() => { using (TcpClient connessione = chiude.AcceptTcpClient()) connessione.GetStream().ReadExactly(new byte[12]); });
            api.device_ip = "127.0.0.3";
            try
            {
                // The 5-second wait makes a hang fail the test instead of blocking the run.
                Assert.True(Task.Run(api.full_data_refresh).Wait(5000));
                api.DisconnectFromServer();
            }
            finally
            {
                api.device_ip = "127.0.0.1";
                chiude.Stop();
            }

            Assert.Equal(prima, api.DadVariables.var_value);
            Assert.Equal(1, api.DadVariables.log_pos);
        }

        [Fact]
        public void elabora_decodifica_ogni_tipo()
        {
            Assert.True(api.get_dad_configuration(CartellaConfigurazione()));
            ScriviRegistriEsempio();

            api.elabora();

            Assert.Equal(valori_esempio, api.DadVariables.var_value);
            double[] attesi = { -123, -100000, 48879, 70000, 12.5 };
            for (int i = 0; i < attesi.Length; i++)
                Assert.Equal(attesi[i], api.DadVariables.var_double_value[i, 0]);
            Assert.Equal(1, api.DadVariables.log_pos);
        }

        [Fact]
        public void elabora_storico_ricomincia_dopo_max_log()
        {
            Assert.True(api.get_dad_configuration(CartellaConfigurazione()));
            ScriviRegistriEsempio();
            for (int n = 0; n < api.max_log; n++)
                api.elabora();
            // After max_log calls, log_pos has wrapped to 0 and log_start_pos is 1.
            Assert.Equal(0, api.DadVariables.log_pos);
            Assert.Equal(1, api.DadVariables.log_start_pos);

            ScriviRegistro(9, 7);
            api.elabora();

            Assert.Equal(1, api.DadVariables.log_pos);
            Assert.Equal(2, api.DadVariables.log_start_pos);
            // The extra call writes register 9's new value 7 into slot 0 and advances log_pos to 1
            // and log_start_pos to 2. The last slot still holds 48879 from before the wrap.
            Assert.Equal(7, api.DadVariables.var_double_value[2, 0]);
            Assert.Equal(48879, api.DadVariables.var_double_value[2, api.max_log - 1]);
        }
    }
}
