// Stand-in for an instrument (a device, not rebuilt): listens on this machine's SCPI socket port
// and answers "*IDN?" with its identity and "*OPC?" with "1"; other commands get no answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agilent.Etms.Drivers.Interfaces;

namespace CalTestStubs
{
    public static class StandInInstrument
    {
        #region Member Variables
        public const string Identity = "Stand-in Instruments,Model 1,0001,1.0";
        private static TcpListener mListener;
        private static object mLockObject = new object();
        #endregion

        /// <summary>
        /// Starts listening once; later calls do nothing.
        /// </summary>
        public static void Start()
        {
            lock (mLockObject)
            {
                if (mListener != null)
                    return;
                mListener = new TcpListener(IPAddress.Loopback, IOSession.ScpiSocketPort);
                mListener.Start();
                Thread listen = new Thread(Listen);
                listen.IsBackground = true;
                listen.Start();
            }
        }

        private static void Listen()
        {
            while (true)
            {
                TcpClient client = mListener.AcceptTcpClient();
                Thread serve = new Thread(() => Serve(client));
                serve.IsBackground = true;
                serve.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream());
                    writer.NewLine = "\n";
                    string command;
                    while ((command = reader.ReadLine()) != null)
                    {
                        command = command.Trim();
                        if (command == "*IDN?")
                            writer.WriteLine(Identity);
                        else if (command == "*OPC?")
                            writer.WriteLine("1");
                        writer.Flush();
                    }
                }
                catch (IOException)
                {
                    // The session went away; nothing is left to answer.
                }
            }
        }
    }
}
