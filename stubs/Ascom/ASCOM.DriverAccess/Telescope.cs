// Stand-in for the ASCOM platform's ASCOM.DriverAccess Telescope (a Windows host this machine
// lacks), with only what AscomService uses. Connecting opens the link that the driver's Profile
// names: "Com Port" = a serial port with "Baud Rate", or "Com Port" = "IP Address" with
// "IP Address" = host:port. CommandString sends the command as given and returns the reply up to
// '#', or empty when the mount sends none within a second.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using ASCOM.Utilities;

namespace ASCOM.DriverAccess
{
    public class Telescope : IDisposable
    {
        private readonly string _progId;
        private TcpClient _client;
        private SerialPort _serial;
        private Stream _stream;

        public Telescope(string progId)
        {
            _progId = progId;
        }

        public bool Connected
        {
            get { return _stream != null; }
            set
            {
                if (!value)
                {
                    Dispose();
                    return;
                }
                if (_stream != null) return;

                var profile = new Profile();
                string port = profile.GetValue(_progId, "Com Port");
                if (port == "IP Address")
                {
                    string[] address = profile.GetValue(_progId, "IP Address").Split(':');
                    _client = new TcpClient(address[0], int.Parse(address[1]));
                    _stream = _client.GetStream();
                }
                else
                {
                    int.TryParse(profile.GetValue(_progId, "Baud Rate"), out int baudRate);
                    _serial = new SerialPort(port, baudRate > 0 ? baudRate : 9600, Parity.None, 8, StopBits.One);
                    _serial.Open();
                    _stream = _serial.BaseStream;
                }
                _stream.ReadTimeout = 1000;
            }
        }

        public string CommandString(string command, bool raw)
        {
            if (_stream == null) throw new InvalidOperationException("not connected");
            byte[] bytes = Encoding.ASCII.GetBytes(command);
            _stream.Write(bytes, 0, bytes.Length);

            var reply = new StringBuilder();
            try
            {
                int b;
                while ((b = _stream.ReadByte()) >= 0 && b != '#')
                    reply.Append((char)b);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                return string.Empty;
            }
            return reply.ToString();
        }

        public void Dispose()
        {
            _stream = null;
            _client?.Close();
            _client = null;
            _serial?.Close();
            _serial = null;
        }
    }
}
