// Stand-in for the instrument I/O driver (Agilent.Etms.Drivers.Interfaces): a session that talks
// SCPI to an instrument, one line a command, over a TCP connection to the SCPI socket port.
// USB and GPIB buses are not on this machine, so sessions on them never connect.
using System;
using System.IO;
using System.Net.Sockets;

namespace Agilent.Etms.Drivers.Interfaces
{
    public interface IDirectIO
    {
        void WriteDevice(string command);
        void ReadDevice(ref string response);
    }

    public class IOSession : IDirectIO
    {
        #region Member Variables
        public const int ScpiSocketPort = 5025;
        private TcpClient mClient;
        private StreamReader mReader;
        private StreamWriter mWriter;
        #endregion

        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public string InterfaceName { get; set; }
        public int Timeout_ms { get; set; }

        public bool Connected
        {
            get
            {
                return mClient != null;
            }
        }

        /// <summary>
        /// Leaves Connected false when nothing answers within Timeout_ms.
        /// </summary>
        public void Connect()
        {
            if (InterfaceName != "TCPIP0")
                return;
            TcpClient client = new TcpClient();
            bool answered;
            try
            {
                answered = client.ConnectAsync(DeviceAddress, ScpiSocketPort).Wait(Timeout_ms);
            }
            catch (AggregateException)
            {
                answered = false;
            }
            if (!answered)
            {
                client.Dispose();
                return;
            }
            client.ReceiveTimeout = Timeout_ms;
            NetworkStream stream = client.GetStream();
            mReader = new StreamReader(stream);
            mWriter = new StreamWriter(stream);
            mWriter.NewLine = "\n";
            mClient = client;
        }

        public void Disconnect()
        {
            if (mClient == null)
                return;
            mClient.Dispose();
            mClient = null;
        }

        public void WriteDevice(string command)
        {
            if (mClient == null)
                throw new IOException(String.Format("{0} is not connected.", DeviceName));
            mWriter.WriteLine(command);
            mWriter.Flush();
        }

        /// <summary>
        /// Throws when the instrument has closed the connection or sent nothing within Timeout_ms.
        /// </summary>
        public void ReadDevice(ref string response)
        {
            if (mClient == null)
                throw new IOException(String.Format("{0} is not connected.", DeviceName));
            string line = mReader.ReadLine();
            if (line == null)
                throw new IOException(String.Format("{0} closed the connection.", DeviceName));
            response = line;
        }
    }
}
