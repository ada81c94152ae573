/*
 * Runs the payment programs as separate processes and checks them from outside: the service under
 * mono-service, the client executable and the report started by pagamenti.sh, along with direct
 * tests of InfoPagamento.Controllo and UtilityDB. Avvia runs a command under bash and sends its
 * output to output.log in a fresh temporary folder, which also becomes that process's
 * XDG_DATA_HOME. Esegui waits for such a command and returns the log. The service test talks to
 * the service through the Pagamenti queue and a WebSocket on port 1800. Its expected Ids 1, 2 and
 * 3 rely on the purged queue and the empty data folder at its start.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The service's port 1800 and queue Pagamenti are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PagamentiMSMQ.Test
{
    public class TestPagamenti
    {
        /// <summary>
        /// With BaseDirectory at the root's tests/bin/Debug/net48/, the four steps up pass net48,
        /// Debug, bin and tests and end at the root.
        /// </summary>
        private static readonly string Radice = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Client = Path.Combine(Radice, "PagamentiMSMQ/bin/Debug/net48/PagamentiMSMQ.exe");
        private const string ErroreImporto = "Il campo 'Importo' è obbligatorio e deve essere positivo.";

        /// <summary>
        /// Starts the command under bash in the project's root, its output in a file of dir; exec
        /// keeps the pid of the started program.
        /// </summary>
        private static Process Avvia(string comando, string dir)
        {
            // The whole command sits inside double quotes, so a command containing one would break
            // the bash line; 2>&1 puts standard error into the log as well.
            var psi = new ProcessStartInfo("bash", "-c \"exec " + comando + " > " + dir + "/output.log 2>&1\"") { UseShellExecute = false, WorkingDirectory = Radice };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            return Process.Start(psi);
        }

        private static string Esegui(string comando)
        {
            var dir = NuovaCartella();
            Assert.True(Avvia(comando, dir).WaitForExit(120000));
            return File.ReadAllText(dir + "/output.log");
        }

        private static string NuovaCartella()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void Termina(Process p)
        {
            // SIGTERM rather than Process.Kill lets the program shut down on its own, which the
            // service test needs in order to see the WebSocket close; it gets 30 s.
            Process.Start("kill", "-TERM " + p.Id).WaitForExit();
            Assert.True(p.WaitForExit(30000));
        }

        private static JObject RiceviJson(ClientWebSocket ws)
        {
            // A 64 KiB buffer per read, with longer messages appended until EndOfMessage; a read
            // that takes over 20 s makes .Result throw and the test fail.
            var buffer = new byte[1 << 16];
            var testo = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(20000).Token).Result;
                testo.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            return r.MessageType == WebSocketMessageType.Close ? null : JObject.Parse(Encoding.UTF8.GetString(testo.ToArray()));
        }

        private static string Invia(InfoPagamento info, MessageQueue risposte)
        {
            new MessageQueue(@".\Private$\Pagamenti").Send(new Message { Body = info, ResponseQueue = risposte });
            // Waits up to 20 s for the reply; reading Body as a string needs the TargetTypeNames
            // that the caller sets on risposte.
            return (string)risposte.Receive(TimeSpan.FromSeconds(20)).Body;
        }

        [Fact]
        public void IlServizioRiceveControllaSalvaRispondeEPubblica()
        {
            // Messages left in the queue by an earlier run would be stored first and shift the
            // expected Ids.
            Esegui("rabbitmqctl purge_queue pagamenti");
            var dir = NuovaCartella();
            // --no-daemon keeps the service in the started process, so Termina and Kill reach it;
            // the lock file goes in the fresh folder.
            var servizio = Avvia("mono-service --no-daemon -d:ServizioPagamento/bin/Debug/net48 -l:" + dir + "/lock ServizioPagamento.exe", dir);
            try
            {
                // Polls port 1800 up to 100 times, 300 ms apart; at i = 100 the filter fails and
                // the SocketException ends the test.
                for (int i = 0; ; i++)
                    try { new TcpClient("localhost", 1800).Close(); break; }
                    catch (SocketException) when (i < 100) { Thread.Sleep(300); }

                // A page that leaves before the payments arrive: the next one must still get them.
                var ws = new ClientWebSocket();
                ws.ConnectAsync(new Uri("ws://localhost:1800"), CancellationToken.None).Wait();
                // The first message after connecting carries the stored list, empty for a fresh
                // data folder.
                Assert.Empty(RiceviJson(ws)["Info"]);
                ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();

                var codaRisposte = "Test" + Guid.NewGuid().ToString("N");
                // A reply queue name new to each run keeps replies from earlier runs out of this
                // one.
                var client = Esegui("mono " + Client + " -n 2 -c " + codaRisposte);
                Assert.Equal(2, Regex.Matches(client, "Inviato messaggio - id ").Count);
                Assert.Equal(2, Regex.Matches(client, "ACK del messaggio ").Count);
                Assert.Equal(2, Regex.Matches(client, @"Risposta al messaggio \S+: OK").Count);

                ws = new ClientWebSocket();
                ws.ConnectAsync(new Uri("ws://localhost:1800"), CancellationToken.None).Wait();
                Assert.Equal(new[] { 2, 1 }, RiceviJson(ws)["Info"].Select(p => (int)p["Id"]));

                var risposte = new MessageQueue(@".\Private$\" + codaRisposte);
                ((XmlMessageFormatter)risposte.Formatter).TargetTypeNames = new[] { "System.String,mscorlib" };
                var info = InfoPagamento.Test();
                info.Importo = 0;
                Assert.Equal(ErroreImporto, Invia(info, risposte));
                // An amount that NUMERIC(9, 2) can't hold is not stored, and the reply says so.
                info.Importo = 10000000;
                // 10000000 has eight integer digits, one more than the seven that NUMERIC(9, 2)
                // leaves before its two decimals.
                Assert.Equal("Problemi durante la scrittura nel database.", Invia(info, risposte));
                Assert.Equal("OK", Invia(InfoPagamento.Test(), risposte));

                // The new payment is pushed within a second or two; the refused ones were not stored.
                JObject invio;
                // Pushes that still list two payments are skipped until one with the third
                // arrives; each read waits at most 20 s.
                while ((invio = RiceviJson(ws))["Info"].Count() == 2) { }
                Assert.Equal(new[] { 3, 2, 1 }, invio["Info"].Select(p => (int)p["Id"]));
                Assert.Equal(string.Format("{0:N2} EUR", 123.5), (string)invio["Info"][0]["ImportoValuta"]);

                // Stopping the service closes the connection.
                Termina(servizio);
                // Reads until a close frame makes RiceviJson return null; a connection that stays
                // open fails on the 20 s read timeout.
                while (RiceviJson(ws) != null) { }
            }
            finally
            {
                // After a failed assertion the service may still be running; killing it frees port
                // 1800 and the queue for the next test.
                if (!servizio.HasExited)
                    servizio.Kill();
            }
        }

        [Fact]
        public void IlClientMostraLUsoSenzaInviare()
        {
            // The parser writes its help to standard error, which Avvia's 2>&1 puts into the
            // returned log.
            var aiuto = Esegui("mono " + Client + " --help");
            Assert.Contains("-n, --num", aiuto);
            Assert.Contains("Mostra questo messaggio.", aiuto);
            Assert.DoesNotContain("Inviato", aiuto);

            var errore = Esegui("mono " + Client + " -n due");
            Assert.Contains("Valore non valido per l'opzione -n: due", errore);
            Assert.Contains("-n, --num", errore);
            Assert.DoesNotContain("Inviato", errore);
        }

        [Fact]
        public void ControlloRifiutaOgniCampoNonValido()
        {
            string Errore(Action<InfoPagamento> modifica)
            {
                var info = InfoPagamento.Test();
                modifica(info);
                // Assert.Throws needs the exact type Exception, so a subclass such as
                // ArgumentException would fail the check.
                return Assert.Throws<Exception>(() => InfoPagamento.Controllo(info)).Message;
            }

            InfoPagamento.Controllo(InfoPagamento.Test());
            Assert.Equal("Il campo 'NomeVenditore' è obbligatorio.", Errore(i => i.NomeVenditore = " "));
            Assert.Equal("Il campo 'IdVenditore' è obbligatorio e deve essere positivo.", Errore(i => i.IdVenditore = 0));
            Assert.Equal("Il campo 'NomeAcquirente' è obbligatorio.", Errore(i => i.NomeAcquirente = null));
            Assert.Equal("Il campo 'NumeroCarta' è obbligatorio.", Errore(i => i.NumeroCarta = ""));
            Assert.Equal("Il campo 'TipoCarta' è obbligatorio e deve essere compreso tra 1 e 3.", Errore(i => i.TipoCarta = 4));
            Assert.Equal(ErroreImporto, Errore(i => i.Importo = -1));
        }

        [Fact]
        public void UtilityDBSalvaLeggeISoliVentiPiuRecentiESegnalaIlCambio()
        {
            // Set before UtilityDB.Instance is read here; the rest of the test expects the
            // payments it writes to be the only ones read back.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NuovaCartella());
            var db = UtilityDB.Instance;
            var segnalato = new ManualResetEventSlim();
            db.DbModificato = false;
            Thread.Sleep(1100);
            db.notificaNuovaRevisione += (s, e) => segnalato.Set();
            // With the flag cleared and nothing written, waiting 1.1 s after subscribing must not
            // raise notificaNuovaRevisione.
            Assert.False(segnalato.Wait(1100));

            for (int i = 1; i <= 21; i++)
            {
                var info = InfoPagamento.Test();
                // 21 writes, of which only the 20 newest come back, Ids 21 down to 2; 123.456
                // comes back rounded to two decimals as 123.46.
                info.Importo = i == 21 ? 123.456 : i;
                Assert.True(db.ScriviPagamento(info));
            }
            Assert.True(segnalato.Wait(3000));

            var letti = db.LeggiPagamentiRecenti();
            Assert.Equal(Enumerable.Range(2, 20).Reverse(), letti.Select(p => p.Id));
            Assert.Equal(123.46, letti[0].Importo);
            Assert.Equal(string.Format("{0:N2} EUR", 123.46), letti[0].ImportoValuta);
            // Data is local time in dd/MM/yyyy HH:mm:ss and must fall within the last minute.
            Assert.InRange(DateTime.ParseExact(letti[0].Data, "dd/MM/yyyy HH:mm:ss", null), DateTime.Now.AddMinutes(-1), DateTime.Now);

            // A database that can't be created is reported to the caller.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(NuovaCartella(), "manca"));
            Assert.ThrowsAny<Exception>(() => db.Crea());
        }

        [Fact]
        public void LaPaginaDelReportEServita()
        {
            // Port 0 makes the system choose a free port; it is released at once so the report can
            // bind it, assuming it is still free then.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var report = Avvia("./pagamenti.sh report " + porta, NuovaCartella());
            try
            {
                string pagina = null;
                // Polls up to 100 times, 500 ms apart, until the page is served; at i = 100 the
                // WebException ends the test.
                for (int i = 0; pagina == null; i++)
                    try { pagina = new WebClient().DownloadString("http://localhost:" + porta + "/Default.aspx"); }
                    catch (WebException) when (i < 100) { Thread.Sleep(500); }
                Assert.Contains("<table id=\"pagamenti\"", pagina);
                Assert.Contains("new WebSocket(\"ws://\" + location.hostname + \":1800\")", pagina);
            }
            finally
            {
                Termina(report);
            }
        }
    }
}
