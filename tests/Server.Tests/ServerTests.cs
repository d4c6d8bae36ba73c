/*
 * End-to-end tests that start the server as a separate dotnet process and talk to it over TCP,
 * checking exact text both on the socket and on the server's standard output. Avvia starts a
 * process, records it so Dispose can kill it, and reads the greeting line. Connetti opens a socket
 * and reads the connection banner, so each test then reads the next meaningful line. Every read
 * goes through Riga, which fails the test after 10 seconds instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Server.Tests
{
    // Ogni test avvia il vero server (Server.dll) e gli parla su 127.0.0.1:1322.
    // La porta è fissa: i test restano in questa classe, che xunit esegue uno alla volta.
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// UTF-8 without a byte-order mark is used for the process output and the socket, so
        /// accented messages compare exactly and no mark prefixes the first line.
        /// </summary>
        private static readonly UTF8Encoding Enc = new UTF8Encoding(false);
        private readonly List<Process> processi = new List<Process>();

        private Process Avvia()
        {
            var info = new ProcessStartInfo("dotnet", "Server.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Enc
            };
            var p = Process.Start(info);
            // The process is recorded before the greeting assertion, so Dispose still kills it if
            // that assertion fails.
            processi.Add(p);
            Assert.Equal("Hello, Server!", Riga(p.StandardOutput));
            return p;
        }

        private static string Riga(StreamReader reader)
        {
            var lettura = reader.ReadLineAsync();
            // A timeout fails the test, while a null Result means the stream ended, which some
            // tests expect.
            Assert.True(lettura.Wait(10000), "nessuna riga entro 10 secondi");
            return lettura.Result;
        }

        private static (TcpClient, StreamReader, StreamWriter) Connetti()
        {
            var client = new TcpClient("127.0.0.1", 1322);
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Enc);
            var writer = new StreamWriter(stream, Enc) { AutoFlush = true };
            Assert.Equal("[CONNESSO] Scrivi 'exit' per chiudere", Riga(reader));
            return (client, reader, writer);
        }

        public void Dispose()
        {
            foreach (var p in processi)
            {
                if (!p.HasExited) p.Kill();
                p.Dispose();
            }
        }

        [Fact]
        public void RispondeAiMessaggiEChiudeConExit()
        {
            var server = Avvia();
            Assert.Equal("Server avviato.", Riga(server.StandardOutput));

            var (client, reader, writer) = Connetti();
            using (client)
            {
                foreach (var messaggio in new[] { "ciao", "perché è così" })
                {
                    writer.WriteLine(messaggio);
                    Assert.Equal("[SERVER] Messaggio ricevuto -> " + messaggio, Riga(reader));
                    Assert.Equal("Client: " + messaggio, Riga(server.StandardOutput));
                }
                // Padding and upper case check that the server trims and ignores case for the exit
                // command, yet logs the raw line.
                writer.WriteLine(" EXIT ");
                Assert.Equal("[ADDIO]", Riga(reader));
                // Null proves the server closed the connection after the farewell.
                Assert.Null(Riga(reader));
            }
            Assert.Equal("Client:  EXIT ", Riga(server.StandardOutput));
            Assert.Equal("Connessione terminata", Riga(server.StandardOutput));

            // A new connection succeeding shows the server keeps listening after the client
            // leaves.
            Connetti().Item1.Dispose();
        }

        [Fact]
        public void NotaIlClientCheCade()
        {
            var server = Avvia();
            Assert.Equal("Server avviato.", Riga(server.StandardOutput));

            // Closing without sending exit makes the server detect a dropped client.
            Connetti().Item1.Close();
            Assert.Equal("Client è morto", Riga(server.StandardOutput));
            Assert.Equal("Connessione terminata", Riga(server.StandardOutput));

            Connetti().Item1.Dispose();
        }

        [Fact]
        public void SegnalaLaPortaInUso()
        {
            var primo = Avvia();
            Assert.Equal("Server avviato.", Riga(primo.StandardOutput));

            var secondo = Avvia();
            Assert.Equal("Indirizzo in uso", Riga(secondo.StandardOutput));
            Assert.Equal("Server Terminato", Riga(secondo.StandardOutput));
            Assert.Equal("Premi un tasto per chiudere", Riga(secondo.StandardOutput));
            Assert.True(secondo.WaitForExit(10000));
            // Standard input is redirected, so the second server's ReadKey call fails, and its
            // error output must name that call.
            Assert.Contains("ReadKey", secondo.StandardError.ReadToEnd());
        }
    }
}
