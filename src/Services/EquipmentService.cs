/*
 * Supplies instrument sessions by name: the constructor seeds the table with a "DUT" session,
 * callers add or edit entries in DirectIODevices, and GetDevice connects a session on its first
 * request and caches it. Dispose disconnects every session in the table, whether or not it was
 * ever handed out.
 */
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;

namespace CalTestModuleWrapper.Services
{
    public class EquipmentService : Agilent.CalTest.ModuleCommon.EquipmentService, IDisposable
    {
        public EquipmentService()
        {
            // Default device under test on LAN at localhost, with a 40-second timeout against the
            // 30 seconds the wrapper gives sessions it creates.
            IOSession dut = new IOSession();
            dut.Timeout_ms = 40000;
            dut.DeviceAddress = "localhost";
            dut.DeviceName = "inst0";
            dut.InterfaceName = "TCPIP0";
            this.DirectIODevices.Add("DUT", dut);
        }
        #region class method
        /// <summary>
        /// An unknown name returns null instead of throwing, since TryGetValue leaves device null.
        /// </summary>
        public override object GetDirectIODevice(string deviceName)
        {
            IOSession device = null;
            DirectIODevices.TryGetValue(deviceName, out device);
            return device;
        }

        private Dictionary<string, IOSession> mDirectIODevices = new Dictionary<string, IOSession>();
        public Dictionary<string, IOSession> DirectIODevices
        {
            get
            {
                return mDirectIODevices;
            }
            set
            {
                mDirectIODevices = value;
            }
        }

        /// <summary>
        /// Objects already handed out; a name found here is returned at once, with no further
        /// connection check.
        /// </summary>
        private Dictionary<string, Object> mDevices = new Dictionary<string, Object>();

        public override object GetDevice(string deviceName, Type deviceType)
        {
            object retval = null;
            if (!mDevices.TryGetValue(deviceName, out retval))
            {
                IOSession device = null;
                if (mDirectIODevices.TryGetValue(deviceName, out device))
                {
                    if (!device.Connected)
                    {
                        device.Connect();
                        if (!device.Connected)
                        {
                            throw new Exception(String.Format("No connection could be made to {0} at {1}.", device.DeviceName, device.DeviceAddress));
                        }
                    }
                    else
                    {
                        // A session that is already connected is probed with the standard *OPC?
                        // query, and any exception from the write or read counts as a dead link
                        // and triggers a reconnect.
                        try
                        {
                            device.WriteDevice("*OPC?");
                            string response = "";
                            device.ReadDevice(ref response);
                        }
                        catch
                        {
                            device.Disconnect();
                            device.Connect();
                            if (!device.Connected)
                            {
                                throw new Exception(String.Format("No connection could be made to {0} at {1}.", device.DeviceName, device.DeviceAddress));
                            }
                        }
                    }
                    // Only a requested type that IDirectIO can be assigned to, such as IDirectIO
                    // itself or object, yields the session; any other type leaves retval null for
                    // the exception below.
                    if (deviceType.IsAssignableFrom(typeof(IDirectIO)))
                    {
                        retval = device;
                    }
                }
                if (retval == null)
                {
                    throw new Exception(String.Format("EquipmentService could not find a match for {0} of type {1}.", deviceName, deviceType.Name));
                }
                // Caching happens only after success, so a failed lookup or connection is tried
                // again on the next call.
                mDevices.Add(deviceName, retval);

            }
            return retval;
        }
        #endregion
        protected override void Dispose(bool disposing)
        {
            base.Dispose(true);

            foreach (IOSession io in mDirectIODevices.Values)
            {
                io.Disconnect();
            }
        }
    }
}
