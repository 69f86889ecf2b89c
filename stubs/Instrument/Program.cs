/*
 * Stand-in for the 11713E instrument, a device that this machine does not have. It listens on
 * 127.0.0.1 at the port given first on its command line (0 takes a free port; it prints the port),
 * serves one connection at a time and answers the commands that the firmware updater sends,
 * keeping the state that they imply. Options, each followed by its value:
 *   --model     model it reports (default 11713E)
 *   --serial    serial number it reports; UNKNOWN gives the updater's fail-safe path
 *   --firmware  firmware version it reports before an update (default 2.0-3.0-1)
 *   --updated   firmware version it reports after an update (default 2.1-3.4-1)
 *   --capacity  bytes it can store of a file or the package (no limit by default)
 * It prints each command it receives, with the byte count of any block and the text of a stored file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Instrument
{
    class Program
    {
        const string updCommand = ":HIDD:K11713E";

        static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>()
            {
                { "--model", "11713E" }, { "--serial", "MY00000001" }, { "--firmware", "2.0-3.0-1" },
                { "--updated", "2.1-3.4-1" }, { "--capacity", int.MaxValue.ToString() }
            };
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            string firmware = options["--firmware"];
            int capacity = int.Parse(options["--capacity"]);
            Queue<string> errors = new Queue<string>();
            MemoryStream package = new MemoryStream();
            uint nextBlock = 0;

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                Stream stream = new BufferedStream(client.GetStream());
                bool started = false;
                try
                {
                    string command;
                    while ((command = ReadCommand(stream, out byte[] block)) != null)
                    {
                        Console.WriteLine("> " + command + (block == null ? "" : " <block of " + block.Length + " bytes>"));
                        string reply = null;
                        if (command == "*CLS")
                        {
                            errors.Clear();
                        }
                        else if (command == "*IDN?")
                        {
                            reply = "STAND-IN," + options["--model"] + "," + options["--serial"] + "," + firmware;
                        }
                        else if (command == "SYST:PERS:MOD:DEF?")
                        {
                            reply = "\"" + options["--model"] + "\"";
                        }
                        else if (command.StartsWith(updCommand + ":RES "))
                        {
                            package.SetLength(0);
                            nextBlock = 0;
                        }
                        else if (command.StartsWith("HIDD:FILE:TRAN? ") && block != null)
                        {
                            int stored = Math.Min(block.Length, capacity);
                            Console.WriteLine("Stored " + command.Split('"')[1] + ":\n" + Encoding.ASCII.GetString(block, 0, stored));
                            reply = stored.ToString();
                        }
                        else if (command == updCommand + ":BLOCK" && block != null)
                        {
                            if (BinaryPrimitives.ReadUInt32LittleEndian(block) != nextBlock)
                            {
                                errors.Enqueue("-222,\"Block out of order\"");
                            }
                            else if (package.Length + block.Length - 4 > capacity)
                            {
                                errors.Enqueue("-225,\"Out of memory\"");
                            }
                            else
                            {
                                package.Write(block, 4, block.Length - 4);
                                nextBlock++;
                            }
                        }
                        else if (command == "SYST:ERR?")
                        {
                            reply = errors.Count == 0 ? "+0,\"No error\"" : errors.Dequeue();
                        }
                        else if (command == updCommand + ":EXIS?")
                        {
                            reply = package.Length > 0 ? "+1" : "+0";
                        }
                        else if (command == updCommand + ":STAR" || command == updCommand + ":STAR 1")
                        {
                            started = true;
                        }
                        else
                        {
                            errors.Enqueue("-113,\"Undefined header\"");
                        }
                        if (reply != null)
                        {
                            stream.Write(Encoding.ASCII.GetBytes(reply + "\n"));
                            stream.Flush();
                        }
                    }
                }
                catch (IOException)
                {
                    // the connection was dropped: treated as closed
                }
                if (started)
                {
                    firmware = options["--updated"];
                    package.SetLength(0);
                    nextBlock = 0;
                    Console.WriteLine("Rebooted with firmware " + firmware);
                }
            }
        }

        // Reads one command up to its line feed, skipping empty lines; a definite-length block
        // (#<digits><length><bytes>) is read by its length. Returns null when the connection closes.
        static string ReadCommand(Stream stream, out byte[] block)
        {
            block = null;
            StringBuilder text = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                if (b == '\n')
                {
                    if (text.Length > 0 || block != null)
                    {
                        return text.ToString();
                    }
                }
                else if (b == '#' && block == null)
                {
                    byte[] length = new byte[stream.ReadByte() - '0'];
                    stream.ReadExactly(length);
                    block = new byte[int.Parse(Encoding.ASCII.GetString(length))];
                    stream.ReadExactly(block);
                }
                else
                {
                    text.Append((char)b);
                }
            }
        }
    }
}
