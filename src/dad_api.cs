/*
 * Loads a description of a controller's variables and Modbus register zones from two XML texts,
 * read from disk or downloaded from the device's web server, then polls the device over Modbus TCP
 * and decodes each variable from a shared byte buffer. Both loaders count entries, size the arrays
 * in DadVariables and ModbusZones, parse zones and variables, give each variable a type from the
 * zone holding its register, and allocate ModBusData. full_data_refresh connects if needed, sends
 * one read request per zone and reads each reply into ModBusData before elabora turns the bytes
 * into text and logged doubles. A static semaphore shared by every instance serialises the
 * connect, disconnect, send and receive steps on the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Net.Sockets;
using System.Threading;
using System.Net;

namespace DAD_CLIENT
{
    class dad_api
    {
        #region variabili per dialogo socket
        /// <summary>
        /// Static, so every dad_api instance shares it; it starts with no free slot and each
        /// constructor releases one, and a Release that would raise the count above two throws
        /// SemaphoreFullException.
        /// </summary>
        private static Semaphore semaforoSocket = new Semaphore(0, 2);      //dimensione 2 semafori per dialogo socket
        /// <summary>
        /// Address used by ConnectToMosbus; the web server loader takes its own address argument
        /// instead.
        /// </summary>
        public string device_ip;
        /// <summary>
        /// Samples kept per variable in the circular log; it sizes var_double_value when a
        /// configuration loads and is the wrap point in elabora, so it should not change after
        /// loading.
        /// </summary>
        public int max_log = 100;
        /// <summary>
        /// Created non-blocking here; ConnectToMosbus replaces it with a fresh socket whenever it
        /// is not connected, and send and receive switch it to blocking only around each call.
        /// </summary>
        public Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        /// <summary>
        /// Applied as ReceiveTimeout at every connect, so a reply that has not started arriving
        /// within this many milliseconds makes the socket receive throw and Receive return -1.
        /// </summary>
        public int socket_timeout = 200; // No. of ms to wait before timeout
        #endregion

        #region struct DAD_VARIABLES
        /// <summary>
        /// Per-variable data as parallel arrays indexed by variable number, all sized to var_count
        /// by the loaders.
        /// </summary>
        public struct DAD_VARIABLES
        {
            public int var_count;
            /// <summary>
            /// One of INT16, UINT16, INT32, UINT32 or FLOAT from the zone mapping, empty when the
            /// zone's Format and RegUsed pair matches none, and null when no zone contains the
            /// variable.
            /// </summary>
            public string[] var_name;
            public string[] var_type;
            public string[] var_value;
            /// <summary>
            /// Rows are variables and columns are log slots 0 to max_log - 1, written at log_pos by
            /// elabora.
            /// </summary>
            public double[,] var_double_value;
            /// <summary>
            /// Slot elabora writes next; it wraps to 0 at max_log.
            /// </summary>
            public int log_pos;
            /// <summary>
            /// Oldest slot still holding a sample; once the log has wrapped it stays one slot ahead
            /// of log_pos.
            /// </summary>
            public int log_start_pos;
            /// <summary>
            /// One-based register address taken from the last dot-separated part of the SVidx
            /// value; its bytes sit in ModBusData at offset (position - 1) * 2.
            /// </summary>
            public int[] var_position;
        }
        public DAD_VARIABLES DadVariables;
        #endregion

        #region struct ModbusZones
        /// <summary>
        /// Register zones from the register table as parallel arrays; each zone is polled with one
        /// read request.
        /// </summary>
        public struct MODBUS_ZONES
        {
            public int zone_count;
            /// <summary>
            /// Inclusive one-based first and last register addresses of each zone.
            /// </summary>
            public int[] zone_start;
            public int[] zone_end;
            /// <summary>
            /// Format text with apostrophes removed; INT, UINT and REAL are the values the type
            /// mapping recognises.
            /// </summary>
            public string[] zone_type;
            /// <summary>
            /// Registers per value: 1 maps to a 16-bit type, 2 to a 32-bit one.
            /// </summary>
            public int[] zone_regused;
        }
        public MODBUS_ZONES ModbusZones;
        #endregion

        public int modbus_array_size;
        /// <summary>
        /// Static, so one buffer is shared by every instance and replaced by whichever instance
        /// loads a configuration last; register r occupies the two bytes at (r - 1) * 2, high byte
        /// first.
        /// </summary>
        public static Byte[] ModBusData; //buffer di modbus

        //costruttore
        public dad_api(string ip)
        {
            // The semaphore starts with no free slot, so this release is what lets the socket
            // methods pass WaitOne at all.
            device_ip = ip;
            client.Blocking = false;
            semaforoSocket.Release(1);
        }

        //Carica configuration file
        public bool get_dad_configuration(string path)
        {
            string register_table;
            string dictionary;
            string toFind, temp;

            int i;
            int registers_n;


            // path is joined to the file names by plain concatenation, so it must end with a
            // directory separator; a missing file returns false before any state changes.
            if ((File.Exists(path + "RegisterTable.xml") == false))
            {
                return false;
            }

            if ((File.Exists(path + "Dictionary.xml") == false))
            {
                return false;
            }

            // Counts are reset only after both files are known to exist, so a failed check leaves
            // the previous configuration in place.
            ModbusZones.zone_count = 0;
            DadVariables.var_count = 0;

            // Both files are read whole into strings so the counting scans and the XML readers
            // work from the same text.
            StreamReader myDictionary = new StreamReader(path + "RegisterTable.xml");
            register_table = myDictionary.ReadToEnd();
            myDictionary.Close();

            myDictionary = new StreamReader(path + "Dictionary.xml");
            dictionary = myDictionary.ReadToEnd();
            myDictionary.Close();

            StringReader dictionary_string_reader;
            StringReader registro_string_reader;
            try
            {
                dictionary_string_reader = new StringReader(dictionary);
                registro_string_reader = new StringReader(register_table);
            }
            catch
            {
                return false;
            }




            //conta quante variabili ci sono
            for (i = 0; i < dictionary.Length; i++)
            {
                // Counts every occurrence of the text SVidx anywhere in the dictionary, attribute
                // value or not; this count sizes the variable arrays the parse below fills.
                if (dictionary[i].ToString() == "S")
                {
                    if (dictionary[i + 1].ToString() == "V")
                    {
                        if (dictionary[i + 2].ToString() == "i")
                        {
                            if (dictionary[i + 3].ToString() == "d")
                            {
                                if (dictionary[i + 4].ToString() == "x")
                                {
                                    DadVariables.var_count++;
                                }
                            }
                        }
                    }
                }
            }

            //conta quante zone ci sono
            for (i = 0; i < register_table.Length; i++)
            {
                // Counts each occurrence of IDMin, which appears inside every Range_IDMin name, to
                // size the zone arrays.
                if (register_table[i].ToString() == "I")
                {
                    if (register_table[i + 1].ToString() == "D")
                    {
                        if (register_table[i + 2].ToString() == "M")
                        {
                            if (register_table[i + 3].ToString() == "i")
                            {
                                if (register_table[i + 4].ToString() == "n")
                                {

                                    ModbusZones.zone_count++;
                                }
                            }
                        }
                    }
                }
            }


            DadVariables.var_name = new string[DadVariables.var_count];
            DadVariables.var_type = new string[DadVariables.var_count];
            DadVariables.var_value = new string[DadVariables.var_count];
            DadVariables.var_position = new int[DadVariables.var_count];
            // One row per variable and max_log columns; both log positions restart at slot 0, so
            // earlier samples are discarded.
            DadVariables.var_double_value = new double[DadVariables.var_count, max_log];
            DadVariables.log_pos = 0;
            DadVariables.log_start_pos = 0;

            ModbusZones.zone_start = new int[ModbusZones.zone_count];      //inizio di ogni zona di memoria
            ModbusZones.zone_end = new int[ModbusZones.zone_count];        //fine di ogni zona di memoria
            ModbusZones.zone_type = new string[ModbusZones.zone_count];    //tipo di zona di memoria
            ModbusZones.zone_regused = new int[ModbusZones.zone_count];    //registri usati


            //riempimento della struttura che contiene le zone
            XmlTextReader textReader = new XmlTextReader(registro_string_reader);
            // A DOCTYPE in the table is skipped rather than processed.
            textReader.DtdProcessing = DtdProcessing.Ignore;

            registers_n = 0;       //conta se ci sono tutti i campi MIN,MAX,FORMAT,REGUSED per creare la variabile
            i = 0;                //contatore per le tabelle modbus
            toFind = "";
            temp = "";
            String RangeIDMin = "";
            String RangeIDMax = "";
            String Format = "";
            String RegUsed = "";

            // Walks every node; a node whose name attribute matches a field gets one extra Read so
            // that Value holds the text node inside it, such as the content of the element named
            // Range_IDMin.
            while (textReader.Read())
            {
                // Nodes without a name attribute, such as text and end-element nodes, give null
                // and fall to default.
                switch (textReader.GetAttribute("name"))
                {

                    case "Range_IDMin":
                        //trovato ID
                        registers_n++;
                        textReader.Read();
                        RangeIDMin = textReader.Value;
                        break;

                    case "Range_IDMax":
                        //trovato ValueType
                        registers_n++;
                        textReader.Read();
                        RangeIDMax = textReader.Value;
                        break;

                    case "Format":
                        // trovato ValueRefType
                        registers_n++;
                        textReader.Read();
                        Format = textReader.Value;
                        break;

                    case "RegUsed":
                        // trovato ValueRefType
                        registers_n++;
                        textReader.Read();
                        RegUsed = textReader.Value;

                        // A zone is stored only when RegUsed arrives as the fourth field since the
                        // last reset, so the four fields must appear with RegUsed last. Example:
                        // Range_IDMin '1', Range_IDMax '100', Format 'INT', RegUsed '1' give start
                        // 1, end 100, type INT, one register.
                        if (registers_n == 4)
                        {
                            // A non-numeric value makes Convert.ToInt32 throw out of this method,
                            // since this loop has no try around it.
                            ModbusZones.zone_start[i] = Convert.ToInt32(RangeIDMin.Replace("'", ""));
                            ModbusZones.zone_end[i] = Convert.ToInt32(RangeIDMax.Replace("'", ""));
                            ModbusZones.zone_regused[i] = Convert.ToInt32(RegUsed.Replace("'", ""));
                            ModbusZones.zone_type[i] = Format.Replace("'", "");
                            registers_n = 0;
                            RangeIDMin = "";
                            RangeIDMax = "";
                            Format = "";
                            RegUsed = "";
                            i++;
                        }
                        else
                        {
                            // Any count other than four discards the gathered fields so they
                            // cannot combine with the next zone's.
                            registers_n = 0;
                            RangeIDMin = "";
                            RangeIDMax = "";
                            Format = "";
                            RegUsed = "";
                        }
                        break;

                    default:
                        break;
                }
            }




            //riempimento delle variabili Dad, riadatto il parser con i dati che ho
            String name = "";
            String idx = "";

            i = 0;
            registers_n = 0;
            // A new reader over the dictionary text, and the variable index i restarts at 0.
            textReader = new XmlTextReader(dictionary_string_reader);
            textReader.DtdProcessing = DtdProcessing.Ignore;
            try
            {
                while (textReader.Read())
                {
                    switch (textReader.GetAttribute("name"))
                    {

                        // A Script node counts only when its type attribute is string; its
                        // following text node becomes the candidate name.
                        case "Script":
                            // riconosco una variabile
                            if (textReader.GetAttribute("type") != "string")
                                break;
                            registers_n++;
                            textReader.Read();
                            name = textReader.Value;
                            break;

                        case "SVidx":
                            // individuo l'indirzzo della variabile
                            registers_n++;
                            textReader.Read();
                            idx = textReader.Value;

                            // A variable is stored only when exactly one Script was seen since the
                            // last SVidx, so each Script element must come before its SVidx.
                            if (registers_n == 2)
                            {
                                DadVariables.var_name[i] = name.Replace("'", "");
                                toFind = "";
                                int x = 0;
                                // Keeps the characters after the last dot and drops apostrophes.
                                // Example: '3.120' yields 120, the register position.
                                while (x < idx.Length)
                                {
                                    if (idx[x].ToString() == ".")
                                        toFind = "";
                                    else if (idx[x].ToString() != "'")
                                        toFind += idx[x].ToString();
                                    x++;
                                }
                                // Empty or non-numeric text makes Convert.ToInt32 throw; the catch
                                // below then ends parsing, leaving later variables with null names
                                // and position 0, which elabora skips through HasModbusBytes.
                                DadVariables.var_position[i] = Convert.ToInt32(toFind);
                                name = "";
                                idx = "";
                                i++;
                                registers_n = 0;
                            }
                            else
                            {
                                registers_n = 0;
                                name = "";
                                idx = "";
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex) { };






            //mappatura del tipo di variabile DAD in base alle informazioni presenti nella table modbus
            for (i = 0; i < DadVariables.var_count; i++)
            {
                // Every zone whose inclusive range holds the position sets the type, so with
                // overlapping zones the last in table order wins. Example: position 120 in zone
                // 101 to 150 with Format REAL and RegUsed 2 gets FLOAT.
                for (int k = 0; k < ModbusZones.zone_count; k++)
                {
                    if (DadVariables.var_position[i] >= ModbusZones.zone_start[k] && DadVariables.var_position[i] <= ModbusZones.zone_end[k])    //se la variabile è nelle ranges di una delle variabili di tabella
                    {
                        // Any other pair, such as REAL with one register, stores an empty type
                        // that elabora never decodes.
                        temp = "";
                        if (ModbusZones.zone_type[k] == "INT" && ModbusZones.zone_regused[k] == 1)
                            temp = "INT16";
                        if (ModbusZones.zone_type[k] == "INT" && ModbusZones.zone_regused[k] == 2)
                            temp = "INT32";

                        if (ModbusZones.zone_type[k] == "UINT" && ModbusZones.zone_regused[k] == 1)
                            temp = "UINT16";
                        if (ModbusZones.zone_type[k] == "UINT" && ModbusZones.zone_regused[k] == 2)
                            temp = "UINT32";

                        if (ModbusZones.zone_type[k] == "REAL" && ModbusZones.zone_regused[k] == 2)
                            temp = "FLOAT";

                        DadVariables.var_type[i] = temp;
                    }
                }//for per le zone
            } // for per le variabili


            //calcolo i campi di modbus da leggere
            modbus_array_size = 0;
            int data_size;
            // An out-of-range size returns false after the arrays above were already rebuilt.
            if (!TryGetModbusDataSize(out data_size))
                return false;
            // Replaces the shared buffer, dropping any data read under the previous configuration.
            ModBusData = new Byte[data_size];


            return true;
        }

        //dimensione del buffer modbus in base all'ultima zona, entro lo spazio indirizzi modbus
        private bool TryGetModbusDataSize(out int size)
        {
            size = 0;
            // Uses the zone listed last, not the largest end, and expects at least one zone.
            // Example: a last zone ending at register 120 gives 240 bytes, covering registers 1 to
            // 120.
            int last = ModbusZones.zone_end[ModbusZones.zone_end.Length - 1];
            // 65536 is the size of the Modbus register address space.
            if (last < 0 || last > 65536)
                return false;
            size = last * 2;
            return true;
        }

        //verifica che i byte della variabile siano dentro il buffer modbus
        private static bool HasModbusBytes(int position, int width)
        {
            // Computed in long so a large position cannot overflow before the check. Example:
            // position 120, width 2 gives offset 238 and needs 240 bytes; width 4 needs 242 and is
            // refused against a 240-byte buffer.
            long offset = ((long)position - 1) * 2;
            return ModBusData != null && offset >= 0 && offset + width <= ModBusData.Length;
        }

        //carica configuration da webserver
        public bool get_dad_configuration_bywebserver(String dev_ip, String base_path)
        {
            //questo metodo è molto simile a quello per trovare le configuration dall'applicazione

            ModbusZones.zone_count = 0;
            // With zone_count zeroed above, a failed download leaves full_data_refresh and elabora
            // with no zones or variables until a load succeeds.
            DadVariables.var_count = 0;

            WebClient wc = new WebClient();

            // Plain HTTP to the device; both files are fetched from its root.
            String web_root_adress = "http://" + dev_ip + "/";


            //scarico da webserver dictionary and registertable
            String register_table;
            String dictionary;
            String toFind, temp;

            int i;
            int registers_n;

            StringReader dictionary_string_reader;
            StringReader registro_string_reader;
            try
            {
                // Each download is stored in its string inside the reader constructor call; any
                // download failure returns false.
                dictionary_string_reader = new StringReader(dictionary = wc.DownloadString(web_root_adress + "dictionary.sic"));
                registro_string_reader = new StringReader(register_table = wc.DownloadString(web_root_adress + "registertable.sic"));
            }
            catch
            {
                return false;
            }






            //conta quante variabili ci sono
            for (i = 0; i < dictionary.Length; i++)
            {
                if (dictionary[i].ToString() == "S")
                {
                    if (dictionary[i + 1].ToString() == "V")
                    {
                        if (dictionary[i + 2].ToString() == "i")
                        {
                            if (dictionary[i + 3].ToString() == "d")
                            {
                                if (dictionary[i + 4].ToString() == "x")
                                {
                                    DadVariables.var_count++;
                                }
                            }
                        }
                    }
                }
            }

            //conta quante zone ci sono
            for (i = 0; i < register_table.Length; i++)
            {
                if (register_table[i].ToString() == "I")
                {
                    if (register_table[i + 1].ToString() == "D")
                    {
                        if (register_table[i + 2].ToString() == "M")
                        {
                            if (register_table[i + 3].ToString() == "i")
                            {
                                if (register_table[i + 4].ToString() == "n")
                                {

                                    ModbusZones.zone_count++;
                                }
                            }
                        }
                    }
                }
            }

            //salvo i file in locale
            StreamWriter writeRegistro = new StreamWriter(base_path + "RegisterTable.xml");
            // Saved under the names get_dad_configuration reads, so a later local load can reuse
            // this download; base_path needs a trailing separator.
            writeRegistro.Write(register_table);
            writeRegistro.Close();

            writeRegistro = new StreamWriter(base_path + "Dictionary.xml");
            writeRegistro.Write(dictionary);
            writeRegistro.Close();



            // Arrays are rebuilt exactly as in the file loader.
            DadVariables.var_name = new string[DadVariables.var_count];
            DadVariables.var_type = new string[DadVariables.var_count];
            DadVariables.var_value = new string[DadVariables.var_count];
            DadVariables.var_position = new int[DadVariables.var_count];
            DadVariables.var_double_value = new double[DadVariables.var_count, max_log];
            DadVariables.log_pos = 0;
            DadVariables.log_start_pos = 0;
            ModbusZones.zone_start = new int[ModbusZones.zone_count];      //inizio di ogni zona di memoria
            ModbusZones.zone_end = new int[ModbusZones.zone_count];        //fine di ogni zona di memoria
            ModbusZones.zone_type = new string[ModbusZones.zone_count];    //tipo di zona di memoria
            ModbusZones.zone_regused = new int[ModbusZones.zone_count];    //registri usati


            //riempimento della struttura che contiene le zone
            XmlTextReader textReader = new XmlTextReader(registro_string_reader);
            textReader.DtdProcessing = DtdProcessing.Ignore;
            registers_n = 0;       //conta se ci sono tutti i campi MIN,MAX,FORMAT,REGUSED per creare la variabile
            i = 0;                //contatore per le tabelle modbus
            toFind = "";
            temp = "";
            String RangeIDMin = "";
            String RangeIDMax = "";
            String Format = "";
            String RegUsed = "";
            // Same zone parse as get_dad_configuration: a zone is stored when RegUsed arrives as
            // the fourth field.
            while (textReader.Read())
            {
                switch (textReader.GetAttribute("name"))
                {

                    case "Range_IDMin":
                        //trovato ID
                        registers_n++;
                        textReader.Read();
                        RangeIDMin = textReader.Value;
                        break;

                    case "Range_IDMax":
                        //trovato ValueType
                        registers_n++;
                        textReader.Read();
                        RangeIDMax = textReader.Value;
                        break;

                    case "Format":
                        // trovato ValueRefType
                        registers_n++;
                        textReader.Read();
                        Format = textReader.Value;
                        break;

                    case "RegUsed":
                        // trovato ValueRefType
                        registers_n++;
                        textReader.Read();
                        RegUsed = textReader.Value;

                        if (registers_n == 4)
                        {
                            ModbusZones.zone_start[i] = Convert.ToInt32(RangeIDMin.Replace("'", ""));
                            ModbusZones.zone_end[i] = Convert.ToInt32(RangeIDMax.Replace("'", ""));
                            ModbusZones.zone_regused[i] = Convert.ToInt32(RegUsed.Replace("'", ""));
                            ModbusZones.zone_type[i] = Format.Replace("'", "");
                            registers_n = 0;
                            RangeIDMin = "";
                            RangeIDMax = "";
                            Format = "";
                            RegUsed = "";
                            i++;
                        }
                        else
                        {
                            registers_n = 0;
                            RangeIDMin = "";
                            RangeIDMax = "";
                            Format = "";
                            RegUsed = "";
                        }
                        break;

                    default:
                        break;
                }
            }



            //riempimento delle variabili Dad, riadatto il parser con i dati che ho
            String name = "";
            String idx = "";

            i = 0;
            registers_n = 0;
            textReader = new XmlTextReader(dictionary_string_reader);
            textReader.DtdProcessing = DtdProcessing.Ignore;
            try
            {
                // Same dictionary parse as the file loader; any exception, such as a non-numeric
                // SVidx, silently ends it.
                while (textReader.Read())
                {
                    switch (textReader.GetAttribute("name"))
                    {

                        case "Script":
                            // riconosco una variabile
                            if (textReader.GetAttribute("type") != "string")
                                break;
                            registers_n++;
                            textReader.Read();
                            name = textReader.Value;
                            break;

                        case "SVidx":
                            // individuo l'indirzzo della variabile
                            registers_n++;
                            textReader.Read();
                            idx = textReader.Value;

                            if (registers_n == 2)
                            {
                                DadVariables.var_name[i] = name.Replace("'", "");
                                toFind = "";
                                int x = 0;
                                while (x < idx.Length)
                                {
                                    if (idx[x].ToString() == ".")
                                        toFind = "";
                                    else if (idx[x].ToString() != "'")
                                        toFind += idx[x].ToString();
                                    x++;
                                }
                                DadVariables.var_position[i] = Convert.ToInt32(toFind);
                                name = "";
                                idx = "";
                                i++;
                                registers_n = 0;
                            }
                            else
                            {
                                registers_n = 0;
                                name = "";
                                idx = "";
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex) { };




            //mappatura del tipo di variabile DAD in base alle informazioni presenti nella table modbus
            for (i = 0; i < DadVariables.var_count; i++)
            {
                // Same zone-to-type mapping as get_dad_configuration; the last matching zone wins.
                for (int k = 0; k < ModbusZones.zone_count; k++)
                {
                    if (DadVariables.var_position[i] >= ModbusZones.zone_start[k] && DadVariables.var_position[i] <= ModbusZones.zone_end[k])    //se la variabile è nelle ranges di una delle variabili di tabella
                    {
                        temp = "";
                        if (ModbusZones.zone_type[k] == "INT" && ModbusZones.zone_regused[k] == 1)
                            temp = "INT16";
                        if (ModbusZones.zone_type[k] == "INT" && ModbusZones.zone_regused[k] == 2)
                            temp = "INT32";

                        if (ModbusZones.zone_type[k] == "UINT" && ModbusZones.zone_regused[k] == 1)
                            temp = "UINT16";
                        if (ModbusZones.zone_type[k] == "UINT" && ModbusZones.zone_regused[k] == 2)
                            temp = "UINT32";

                        if (ModbusZones.zone_type[k] == "REAL" && ModbusZones.zone_regused[k] == 2)
                            temp = "FLOAT";

                        DadVariables.var_type[i] = temp;
                    }
                }//for per le zone
            } // for per le variabili


            //calcolo i campi di modbus da leggere
            modbus_array_size = 0;
            int data_size;
            // A last zone end outside 0 to 65536 fails the load after the copies were saved and
            // the arrays rebuilt.
            if (!TryGetModbusDataSize(out data_size))
                return false;
            ModBusData = new Byte[data_size];


            return true;
        }





        #region funzioni di gestione modbus
        //ConntectToModbus
        public void ConnectToMosbus()
        {
            try
            {
                semaforoSocket.WaitOne();
                if (!client.Connected)
                    client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);    //socket nuovo: quello del costruttore non è bloccante, quello disconnesso non si riconnette
                // Set on every call, so a changed socket_timeout takes effect at the next connect.
                client.ReceiveTimeout = socket_timeout;
                // Port 502 is the standard Modbus TCP port; Connect on the new blocking socket
                // returns once connected or throws.
                if (!client.Connected)
                    client.Connect(device_ip, 502);

                semaforoSocket.Release();
            }
            catch (Exception ex)
            {
                // The slot is given back and a fresh unconnected socket replaces the failed one,
                // so callers check client.Connected to learn the result.
                semaforoSocket.Release();
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
        }

        //DisconnectFromServer
        public void DisconnectFromServer()
        {
            try
            {
                semaforoSocket.WaitOne();
                // Disconnect(true) keeps the socket reusable, though ConnectToMosbus builds a new
                // one anyway once Connected is false.
                if (client.Connected)
                    client.Disconnect(true);
                semaforoSocket.Release();
            }
            catch (Exception ex)
            {
                semaforoSocket.Release();
            }
        }





        //SendModbusRequest
        public void SendModbusRequest(UInt32 start, UInt32 count)
        {
            try
            {
                // The second argument is the zone's last register, turned here into a register
                // count. Example: start 101, end 150 gives 50 registers.
                count = count - start + 1;
                Byte[] buff = new Byte[12];           //tolgo 1 in quanto modbus viene standardizzato con tabelle che cominciano da 1 ma nel campo indirizzo ho bisogno del valore dello spot di memoria
                // Twelve bytes: a seven-byte header (transaction id, protocol id 0, length 6, unit
                // id 0), then function code 4, read input registers, then big-endian start address
                // and quantity.
                buff[0] = 0;
                buff[1] = 2;
                buff[2] = 0;
                buff[3] = 0;
                buff[4] = 0;
                buff[5] = 6;
                buff[6] = 0;
                buff[7] = 4;

                //rimetto start a 1 universale
                buff[8] = (Byte)((start - 1) / 256);
                buff[9] = (Byte)((start - 1) % 256);
                // The transaction id is overwritten with the zero-based start address; the device
                // echoes it and Receive uses it to place the reply in ModBusData. Example: start
                // 101 gives address 100, bytes 0x00 0x64.
                buff[0] = buff[8];
                buff[1] = buff[9];


                // Quantity goes high byte first; each byte cast keeps only the low eight bits.
                buff[10] = (Byte)(count / 256);
                buff[11] = (Byte)(count % 256);

                // Blocking mode makes Send hand over the whole frame before the socket returns to
                // non-blocking.
                client.Blocking = true;
                semaforoSocket.WaitOne();
                client.Send(buff);
                client.Blocking = false;
                semaforoSocket.Release(1);
            }
            catch (Exception ex)
            {
                // Errors are dropped after the slot is returned; the caller gets no signal here
                // and relies on Receive's result.
                semaforoSocket.Release(1);
            }
        }

        //Receive
        private int Receive()
        {
            try
            {
                // The slot is held for the whole wait and read, so other socket calls needing a
                // slot wait until this receive ends.
                semaforoSocket.WaitOne();

                int resp = 0;
                int size = 0;

                //not available frames are an issue on threading async data (send request and then get async response with timeout) need to use thread blocking semaphore
                while (size == 0)
                {
                    // Available is sampled before waiting, so the first pass usually sees 0 and
                    // the loop runs again once data has arrived.
                    size = client.Available;
                    Byte[] buff2 = new Byte[1];

                    // A zero-byte blocking Receive waits until data is readable, the peer closes
                    // or ReceiveTimeout expires; the timeout throws and ends in the catch.
                    client.Blocking = true;
                    resp = client.Receive(buff2, 0, 0, SocketFlags.None);
                    client.Blocking = false;
                    // When data did arrive, Available is nonzero here and the next pass records it
                    // in size.
                    if (size == 0 && client.Available == 0)          //pronto in lettura senza dati: il controllore ha chiuso la connessione
                    {
                        resp = -1;
                        break;
                    }

                }


                if (resp == -1)
                {
                    semaforoSocket.Release(1);
                    return -1;
                }

                if (size > 0)
                {
                    // Everything available now is read in one call; the reply holds transaction id
                    // in bytes 0-1, protocol id, length in 4-5, unit id, function code, byte count
                    // in 8 and register data from byte 9.
                    Byte[] buff = new Byte[size];
                    client.Blocking = true;
                    client.Receive(buff);           //modbus messages are longer than 64 bytes, fragmented messages
                    client.Blocking = false;
                    // The echoed id is the zero-based start address set by SendModbusRequest, so
                    // doubling it gives the byte offset. Example: id 100 gives offset 200, which
                    // is register 101.
                    int start_register = buff[0] * 256 + buff[1];
                    int start = start_register * 2;

                    //aggiorniamo la modbus data e le variabili in base a ricezione
                    int length;
                    length = buff[4] * 256 + buff[5];          //prendo la lunghezza in byte della stringa
                    if (length > 3)                                        //se la lunghezza è 2 ho solo 1 registro è lo 0 no status integrity
                    {

                        // Length covers unit id, function code and byte count plus data, so length
                        // - 3 data bytes are copied. Example: 50 registers give length 103 and 100
                        // bytes at offsets 200 to 299. A length of 3, as in a Modbus exception
                        // reply, copies nothing.
                        int posizione = 9;

                        for (int i = start, count = start + length - 3; i < count; i++)
                        {
                            // Bytes that would land past the end of ModBusData are dropped.
                            if (i >= ModBusData.Length)
                                break;
                            ModBusData[i] = buff[posizione];
                            posizione++;
                        }
                    }

                }
                semaforoSocket.Release(1);
                // Returns 1 even when nothing was copied; only the closed-connection path and
                // exceptions give -1.
                return 1;
            }

            catch (Exception ex)
            {
                semaforoSocket.Release(1);
                return -1;
            }

        }


        //full data refresh dell array modbus
        public void full_data_refresh()
        {

            if (!client.Connected)
            {
                ConnectToMosbus();                                                     //try to reconnect
                if (!client.Connected)
                    return;                                                             //aborto operazione
            }

            // Each request is followed by its own Receive before the next is sent, so one reply at
            // a time is pending and its transaction id identifies its zone.
            for (int i = 0; i < ModbusZones.zone_count; i++)                           //trovo tutte le zone modbus                   
            {
                if (!client.Connected)
                    return;
                SendModbusRequest((UInt32)ModbusZones.zone_start[i], (UInt32)ModbusZones.zone_end[i]);
                // A dropped connection or failed receive returns before elabora, so the log does
                // not advance for an incomplete pass, while zones already read stay in ModBusData.
                if (this.Receive() == -1)                                                 //mi metto in attesa delle risposte invertito request/answers
                    return;                                                             //aborto l'operazione
            }



            // Reached only after every zone was read in this pass.
            elabora();
        }




        //elaborazione dati ricevuti
        public void elabora()
        {

            //elabora variabili
            for (int i = 0; i < DadVariables.var_count; i++)            //parso array delle informazioni
            {
                // 16-bit types need 2 bytes and every other type 4; variables whose bytes lie
                // outside the buffer, including position 0 or a buffer never allocated, are
                // skipped and keep their last text value and current log slot.
                int width = (DadVariables.var_type[i] == "INT16" || DadVariables.var_type[i] == "UINT16") ? 2 : 4;
                if (!HasModbusBytes(DadVariables.var_position[i], width))
                    continue;


                //ricordatevi che i valori del contollore sono invertiti a coppie(comodo per me non posso cambiare fw) copio a coppie per ottenere valori giusti!!!!!
                if (DadVariables.var_type[i] == "INT16")
                {
                    // The two bytes are swapped so BitConverter, on a little-endian host, reads
                    // the register's first byte as the high one. Example: bytes 0x01 0x2C give
                    // 300.
                    Byte[] myBytes = new byte[2];
                    myBytes[0] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 1];
                    myBytes[1] = ModBusData[(DadVariables.var_position[i] - 1) * 2];
                    DadVariables.var_value[i] = BitConverter.ToInt16(myBytes, 0).ToString();
                    // The text is parsed back with the current culture, the one ToString used, so
                    // the logged double matches the shown number.
                    DadVariables.var_double_value[i, DadVariables.log_pos] = Convert.ToDouble(DadVariables.var_value[i]);

                }
                if (DadVariables.var_type[i] == "UINT16")
                {
                    Byte[] myBytes = new byte[2];
                    myBytes[0] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 1];
                    myBytes[1] = ModBusData[(DadVariables.var_position[i] - 1) * 2];
                    DadVariables.var_value[i] = BitConverter.ToUInt16(myBytes, 0).ToString();
                    DadVariables.var_double_value[i, DadVariables.log_pos] = Convert.ToDouble(DadVariables.var_value[i]);

                }

                if (DadVariables.var_type[i] == "INT32")
                {
                    // The first register is the high word: bytes d0 d1 d2 d3 are placed as d3 d2
                    // d1 d0. Example: registers 0x0001 and 0x0002 give 65538.
                    Byte[] myBytes = new byte[4];
                    myBytes[2] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 1];
                    myBytes[3] = ModBusData[(DadVariables.var_position[i] - 1) * 2];

                    myBytes[0] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 3];
                    myBytes[1] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 2];
                    DadVariables.var_value[i] = BitConverter.ToInt32(myBytes, 0).ToString();
                    DadVariables.var_double_value[i, DadVariables.log_pos] = Convert.ToDouble(DadVariables.var_value[i]);

                }

                if (DadVariables.var_type[i] == "FLOAT")                                                //in questo caso è reversed il dato IEEE
                {
                    // Unlike INT32, the first register is the low word: each register's bytes are
                    // swapped but the words keep their order. Example: registers 0x0000 and 0x3F80
                    // give 1.0.
                    Byte[] myBytes = new byte[4];

                    myBytes[0] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 1];
                    myBytes[1] = ModBusData[(DadVariables.var_position[i] - 1) * 2];

                    myBytes[2] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 3];
                    myBytes[3] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 2];

                    DadVariables.var_value[i] = BitConverter.ToSingle(myBytes, 0).ToString();
                    DadVariables.var_double_value[i, DadVariables.log_pos] = Convert.ToDouble(DadVariables.var_value[i]);

                }

                if (DadVariables.var_type[i] == "UINT32")
                {
                    // Same byte order as INT32, read as unsigned.
                    Byte[] myBytes = new byte[4];
                    myBytes[2] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 1];
                    myBytes[3] = ModBusData[(DadVariables.var_position[i] - 1) * 2];

                    myBytes[0] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 3];
                    myBytes[1] = ModBusData[((DadVariables.var_position[i] - 1) * 2) + 2];
                    DadVariables.var_value[i] = BitConverter.ToUInt32(myBytes, 0).ToString();
                    DadVariables.var_double_value[i, DadVariables.log_pos] = Convert.ToDouble(DadVariables.var_value[i]);
                }

            }// for var_count

            //gestione dlog per grafica


            DadVariables.log_pos++;
            // log_pos moves to the next slot and wraps at max_log; when it reaches log_start_pos
            // the oldest sample is next to be overwritten, so the start moves one slot on. Example
            // with max_log 100: the hundredth call wraps log_pos to 0, equal to start 0, so the
            // start becomes 1.
            if (DadVariables.log_pos == max_log)
            {
                DadVariables.log_pos = 0;
            }

            if (DadVariables.log_pos == DadVariables.log_start_pos)
            {
                DadVariables.log_start_pos++;
            }

            // The start reaches max_log when log_pos lands on slot 99 while the start is there, so
            // it wraps as well.
            if (DadVariables.log_start_pos == max_log)
            {
                DadVariables.log_start_pos = 0;
            }



        }//function




        #endregion


    }//class
}//namespace
