/*
 * A single-threaded TCP server on the loopback address that serves one client at a time on port
 * 1322. For each connection it sends a greeting, logs every line received, and answers with that
 * line behind a fixed prefix. A session ends when the client sends "exit", closes its end, stays
 * silent past the read timeout, or hits an error. Each case is logged, and then the next client is
 * accepted. Errors while starting the listener end the program, which stops the listener and waits
 * for a key.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server
{
    class Program
    {
        private const int Porta = 1322;
        /// <summary>
        /// 300000 ms is five minutes. As the client's ReceiveTimeout, it makes a blocked ReadLine
        /// throw once a client has been silent that long.
        /// </summary>
        private const int TimeoutLetturaMs = 300000;

        static void Main(string[] args)
        {
            Console.WriteLine("Hello, Server!");

            TcpListener server = null;
            // Passing false means no byte-order mark, so the first bytes the client receives are
            // the greeting text itself.
            var enc = new UTF8Encoding(false);

            try
            {
                IPAddress localAddr = IPAddress.Parse("127.0.0.1");
                server = new TcpListener(localAddr, Porta);
                server.Start();
                Console.WriteLine("Server avviato.");

                // The loop has no normal exit. Only an exception thrown outside the per-client
                // handlers, such as from AcceptTcpClient, leaves it and reaches the finally block.
                while (true)
                {
                    // Clients are handled one after another on this thread, so a second client
                    // waits until the current session ends.
                    using (TcpClient client = server.AcceptTcpClient())
                    {
                        try
                        {
                            client.ReceiveTimeout = TimeoutLetturaMs;

                            using (NetworkStream stream = client.GetStream())
                            using (var reader = new StreamReader(stream, enc))
                            using (var writer = new StreamWriter(stream, enc))
                            {
                                // Without AutoFlush, replies would stay in the writer's buffer and
                                // the client would wait for them.
                                writer.AutoFlush = true;
                                writer.WriteLine("[CONNESSO] Scrivi 'exit' per chiudere");

                                string messaggio;
                                // ReadLine returns null when the client closes its side of the
                                // connection.
                                while ((messaggio = reader.ReadLine()) != null)
                                {
                                    Console.WriteLine("Client: " + messaggio);

                                    // Trimming and lowercasing make " EXIT " close the session
                                    // too.
                                    if (messaggio.Trim().ToLower() == "exit")
                                    {
                                        writer.WriteLine("[ADDIO]");
                                        break;
                                    }

                                    writer.WriteLine("[SERVER] Messaggio ricevuto -> " + messaggio);
                                }

                                // After the "exit" break, messaggio still holds the text, so null
                                // here means only that the client disconnected.
                                if (messaggio == null)
                                {
                                    Console.WriteLine("Client è morto");
                                }
                            }
                        }
                        catch (IOException ex)
                        {
                            // A receive timeout reaches this point as an IOException wrapping a
                            // SocketException whose code is TimedOut.
                            if (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
                            {
                                Console.WriteLine("Time out");
                            }
                            else
                            {
                                Console.WriteLine("Connessione terminata dal server: " + ex.Message);
                            }
                            Console.WriteLine(ex.Message);
                        }
                        catch (SocketException ex)
                        {
                            Console.WriteLine("errore di rete: " + ex.Message);
                            switch (ex.SocketErrorCode)
                            {
                                case SocketError.ConnectionRefused:
                                    Console.WriteLine("Connessione rifiutata dal server");
                                    break;
                                case SocketError.HostNotFound:
                                    Console.WriteLine("Host non trovato");
                                    break;
                                case SocketError.TimedOut:
                                    Console.WriteLine("Time out");
                                    break;
                                default:
                                    Console.WriteLine(ex.SocketErrorCode.ToString());
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Errore: " + ex.Message);
                        }
                        // This runs after a normal end or any caught error. The using block then
                        // disposes the client before the next accept.
                        Console.WriteLine("Connessione terminata");
                    }
                }
            }
            catch (SocketException ex)
            {
                // Failures in Start, such as the port already being bound, are handled here and
                // end the program.
                switch (ex.SocketErrorCode)
                {
                    case SocketError.AddressAlreadyInUse:
                        Console.WriteLine("Indirizzo in uso");
                        break;
                    case SocketError.AccessDenied:
                        Console.WriteLine("non te lo puoi permettere");
                        break;
                    default:
                        Console.WriteLine("Errore: " + ex.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore: " + ex.Message);
            }
            finally
            {
                // server is still null if the listener was never created.
                if (server != null)
                {
                    try
                    {
                        server.Stop();
                        Console.WriteLine("Server Terminato");
                    }
                    catch (SocketException ex)
                    {
                        Console.WriteLine("Errore nello spegnimento server: " + ex.Message);
                    }
                }
                Console.WriteLine("Premi un tasto per chiudere");
                // Waiting for a key keeps the console window open so the final messages can be
                // read.
                Console.ReadKey();
            }
        }
    }
}
