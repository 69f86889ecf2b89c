/*
 * Stand-in for the VISA COM library Ivi.Visa.Interop, which needs COM and instrument buses that
 * this machine lacks. It holds only the members that the updater calls and reaches instruments
 * over TCP: a TCPIP<n>::<host>::<port>::SOCKET resource connects to that host and port; every
 * other resource (GPIB0::28::INSTR, USB0::...::INSTR, TCPIP0::<host>::INSTR) has no bus here and
 * connects to the instrument stand-in at the host:port given by the VISA_STUB_ADDRESS setting.
 * Failures throw a COMException from the ResourceManager or FormattedIO488 member itself, which
 * the updater reports as a VISA error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Ivi.Visa.Interop
{
    public enum AccessMode { NO_LOCK = 0 }

    public interface IMessage
    {
        /// <summary>Read timeout in milliseconds.</summary>
        int Timeout { get; set; }
        bool TerminationCharacterEnabled { get; set; }
        int HardwareInterfaceType { get; }
        string SessionType { get; }
        string HardwareInterfaceName { get; }
        void Close();
        void Write(ref byte[] data, int count);
    }

    public class ResourceManager
    {
        // VISA hardware interface type numbers, keyed by the resource's interface name
        private static readonly Dictionary<string, int> interfaceTypes = new Dictionary<string, int>()
        { { "GPIB", 1 }, { "TCPIP", 6 }, { "USB", 7 } };

        // The throw must stay in this member: the updater tells a VISA error by the type that
        // declares the throwing method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IMessage Open(string resource, AccessMode mode, int openTimeout, string options)
        {
            string[] parts = resource.Split("::");
            string name = parts[0].TrimEnd("0123456789".ToCharArray());
            bool socket = name == "TCPIP" && parts.Length == 4 && parts[3] == "SOCKET";
            string address = socket ? parts[1] + ":" + parts[2] : Environment.GetEnvironmentVariable("VISA_STUB_ADDRESS");
            int type;
            if (!interfaceTypes.TryGetValue(name, out type) || address == null)
            {
                throw new COMException("No instrument at " + resource + " (set VISA_STUB_ADDRESS for a non-SOCKET resource)");
            }
            try
            {
                int colon = address.LastIndexOf(':');
                TcpClient client = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
                return new Session(client, type, name, socket ? "SOCKET" : "INSTR");
            }
            catch (Exception e)
            {
                throw new COMException("Cannot open " + resource + ": " + e.Message, e);
            }
        }
    }

    internal class Session : IMessage
    {
        private readonly TcpClient client;
        internal readonly NetworkStream stream;

        public Session(TcpClient client, int type, string name, string sessionType)
        {
            this.client = client;
            stream = client.GetStream();
            HardwareInterfaceType = type;
            HardwareInterfaceName = name;
            SessionType = sessionType;
        }

        public int Timeout { get => stream.ReadTimeout; set => stream.ReadTimeout = value; }
        public bool TerminationCharacterEnabled { get; set; }
        public int HardwareInterfaceType { get; }
        public string SessionType { get; }
        public string HardwareInterfaceName { get; }
        public void Close() => client.Close();
        public void Write(ref byte[] data, int count) => stream.Write(data, 0, count);
    }

    public class FormattedIO488
    {
        public IMessage IO { get; set; }

        public void WriteString(string data, bool flushAndEND = true)
        {
            Send(Encoding.ASCII.GetBytes(data + "\n"));
        }

        /// <summary>Writes the command, a definite-length block #(digits)(length)(bytes) and a line feed.</summary>
        public void WriteIEEEBlock(string command, object data, bool flushAndEND = true)
        {
            byte[] block = (byte[])data;
            string length = block.Length.ToString();
            Send([.. Encoding.ASCII.GetBytes(command + "#" + length.Length + length), .. block, (byte)'\n']);
        }

        /// <summary>
        /// Reads one response with its line feed. An INSTR session ends it at the line feed (the
        /// bus's END); a SOCKET session only when the termination character is enabled, else it
        /// reads until the timeout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadString()
        {
            StringBuilder response = new StringBuilder();
            try
            {
                Session session = (Session)IO;
                int b;
                do
                {
                    b = session.stream.ReadByte();
                    if (b < 0)
                    {
                        throw new IOException("connection closed");
                    }
                    response.Append((char)b);
                } while (b != '\n' || !(session.TerminationCharacterEnabled || session.SessionType == "INSTR"));
            }
            catch (Exception e)
            {
                throw new COMException("VISA read failed: " + e.Message, e);
            }
            return response.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Send(byte[] bytes)
        {
            try
            {
                IO.Write(ref bytes, bytes.Length);
            }
            catch (Exception e)
            {
                throw new COMException("VISA write failed: " + e.Message, e);
            }
        }
    }
}
