// Stand-in per il controllore DAD (il dispositivo non è disponibile qui), non il suo firmware.
// Su 127.0.0.1 serve la configurazione di esempio sul web server (porta 80: dictionary.sic, registertable.sic)
// e i registri di ingresso su Modbus TCP (porta 502, solo funzione 4). Tutto quello che serve viene dai suoi file e dai valori dati.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DAD_DEVICE
{
    public class dad_device
    {
        private readonly Dictionary<int, ushort> registri;      //valori dei registri, numerati da 1 come nella register table; gli altri valgono 0
        private readonly HttpListener web = new HttpListener();
        private readonly TcpListener modbus = new TcpListener(IPAddress.Loopback, 502);

        public dad_device(Dictionary<int, ushort> valori)
        {
            registri = valori;
            web.Prefixes.Add("http://127.0.0.1:80/");
        }

        //avvia web server e server modbus
        public void start()
        {
            web.Start();
            modbus.Start();
            avvia_thread(web_server);                             //thread propri: il controllore non dipende dal thread pool di chi lo chiama
            avvia_thread(modbus_server);
        }

        private static void avvia_thread(ThreadStart lavoro)
        {
            new Thread(lavoro) { IsBackground = true }.Start();
        }

        //web server: solo GET dei due file di configurazione
        private void web_server()
        {
            while (true)
            {
                HttpListenerContext richiesta = web.GetContext();
                string file = richiesta.Request.Url.AbsolutePath.TrimStart('/');
                if (richiesta.Request.HttpMethod == "GET" && (file == "dictionary.sic" || file == "registertable.sic"))
                {
                    byte[] contenuto = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file));
                    richiesta.Response.ContentType = "text/xml";
                    richiesta.Response.OutputStream.Write(contenuto);
                }
                else
                    richiesta.Response.StatusCode = 404;
                richiesta.Response.Close();
            }
        }

        private void modbus_server()
        {
            while (true)
            {
                TcpClient connessione = modbus.AcceptTcpClient();
                avvia_thread(() => modbus_connessione(connessione));
            }
        }

        //risponde richiesta dopo richiesta finché il client chiude la connessione
        private void modbus_connessione(TcpClient connessione)
        {
            using (connessione)
            {
                NetworkStream stream = connessione.GetStream();
                byte[] richiesta = new byte[12];                        //MBAP (transaction id, protocollo, lunghezza, unit id), funzione, indirizzo di partenza, numero registri
                // Any function other than 4 ends the connection without a reply; under the Modbus
                // standard the server answers with an exception response instead.
                while (leggi(stream, richiesta) && richiesta[7] == 4)
                {
                    int start = richiesta[8] << 8 | richiesta[9];
                    // There is no check on the count; under the Modbus standard, more than 125
                    // registers gets an exception response rather than data.
                    int count = richiesta[10] << 8 | richiesta[11];
                    byte[] risposta = new byte[9 + count * 2];
                    risposta[0] = richiesta[0];
                    risposta[1] = richiesta[1];
                    risposta[4] = (byte)((3 + count * 2) >> 8);
                    risposta[5] = (byte)(3 + count * 2);
                    risposta[6] = richiesta[6];
                    risposta[7] = 4;
                    risposta[8] = (byte)(count * 2);
                    for (int k = 0; k < count; k++)
                    {
                        ushort valore = registri.GetValueOrDefault(start + 1 + k);     //l'indirizzo modbus parte da 0, il registro da 1
                        risposta[9 + k * 2] = (byte)(valore >> 8);
                        risposta[10 + k * 2] = (byte)valore;
                    }
                    stream.Write(risposta);
                }
            }
        }

        //legge esattamente buffer.Length byte, false se la connessione è chiusa prima
        private static bool leggi(NetworkStream stream, byte[] buffer)
        {
            try
            {
                stream.ReadExactly(buffer);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
