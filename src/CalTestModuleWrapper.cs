using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;

namespace CalTestModuleWrapper
{
    // Inside the namespace, so that the wrapper's own services win over the framework's.
    using CalTestModuleWrapper.Services;

    /// <summary>
    /// SetDeviceType maps these to the interface names "TCPIP0", "USB0" and "GPIB0".
    /// </summary>
    public enum DeviceInterfaceType
    {
        GPIB,
        LAN,
        USB
    }


    /// <summary>
    /// Keeps the details, last status and last run time of each operation, keyed by operation
    /// number.
    /// </summary>
    public class Wrapper : IDisposable
    {
        #region Member Variables
        IConfigurationService mConfigurationService;
        IStatusService mStatusService;
        CalTestModule mModule;
        Dictionary<int, List<string>> mDetails = new Dictionary<int, List<string>>();
        Dictionary<int, CalTestStatusEnum> mLastStatus = new Dictionary<int, CalTestStatusEnum>();
        Dictionary<int, DateTime> mLastRunTime = new Dictionary<int, DateTime>();
        bool mRunningOperation  = false;
        Object mLockObject = new object();
        #endregion

        #region Constructor
        public Wrapper(CalTestModule module)
        {
            InitializeServices(module);
        }
        #endregion

        #region Initialization

        #region InitializeServices
        private void InitializeServices(CalTestModule module)
        {
            mModule = module;

            //Set up event listener for CalTest Module - used to track when operations are complete
            module.OperationComplete += module_OperationComplete;

            //Initialize Services

            //Cannot access log services here as they have not been initialized yet.
            mConfigurationService = (IConfigurationService)mModule.GetService(typeof(IConfigurationService));
            //Set the working directory for log files if CalTest has not already
            if (mConfigurationService.WorkingDirectory == null)
            {
                // Uses the folder that holds this assembly, without a trailing separator, as the
                // log directory.
                string calTestModuleLocation = Assembly.GetExecutingAssembly().Location;
                mConfigurationService.WorkingDirectory = Path.GetDirectoryName(calTestModuleLocation);
                mConfigurationService.SetFlag("LogDirectory", mConfigurationService.WorkingDirectory);
            }
            //Set the Log Verbosity to default to the highest level if not set elsewhere
            if (mConfigurationService.GetFlag("LogVerbosity") == null)
            {
                mConfigurationService.SetFlag("LogVerbosity", "DebugHighVerbosity");
            }

            //Hand the module this wrapper's own services, which the module and the wrapper then fetch from it
            mModule.AddService(new EquipmentService());
            mModule.AddService(new LoggingService());
            mModule.AddService(new SequenceService());
        }

        /// <summary>
        /// Clears the abort request when an operation completes, so the next operation does not
        /// start already aborted.
        /// </summary>
        private void module_OperationComplete(int operationID)
        {
            SequenceService.AbortRequested = false;
        }
        #endregion

        #region Services
        /// <summary>
        /// Fetched on every use and cast to this wrapper's subclass. The cast throws if the module
        /// supplies another type.
        /// </summary>
        private SequenceService SequenceService
        {
            get
            {
                return (SequenceService)mModule.GetService(typeof(SequenceService));
            }
        }

        private IConfigurationService ConfigurationService
        {
            get
            {
                //Get Configuration Service
                if (mConfigurationService == null)
                {
                    mConfigurationService = (IConfigurationService)mModule.GetService(typeof(IConfigurationService));
                    //Set the working directory for log files if CalTest has not already
                    if (mConfigurationService.WorkingDirectory == null)
                    {
                        string calTestModuleLocation = Assembly.GetExecutingAssembly().Location;
                        mConfigurationService.WorkingDirectory = Path.GetDirectoryName(calTestModuleLocation);
                        mConfigurationService.SetFlag("LogDirectory", mConfigurationService.WorkingDirectory);
                    }
                }
                return mConfigurationService;
            }
        }

        private IStatusService StatusService
        {
            get
            {
                //Get Status Service
                if (mStatusService == null)
                {
                    mStatusService = (IStatusService)mModule.GetService(typeof(IStatusService));
                }
                return mStatusService;
            }
        }

        private EquipmentService EquipmentService
        {
            get
            {
                return (EquipmentService)mModule.GetService(typeof(EquipmentService));
            }
        }
        
        private LoggingService LoggingService
        {
            get
            {
                return (LoggingService)mModule.GetService(typeof(LoggingService));
            }
        }

        /// <summary>
        /// Allow access to the CalTestModule
        /// </summary>
        public CalTestModule Module
        {
            get
            {
                return mModule;
            }
        }
        #endregion
        #endregion

        #region Device Methods

        /// <summary>
        /// These accessors go through GetIOSession, so naming an unknown device adds a new session
        /// for it.
        /// </summary>
        public void SetDeviceAddress(string device, string address)
        {
            GetIOSession(device).DeviceAddress = address;
        }

        public string GetDeviceAddress(string device)
        {
            return GetIOSession(device).DeviceAddress;
        }

        public void SetDeviceName(string device, string deviceName)
        {
            GetIOSession(device).DeviceName = deviceName;
        }

        public string GetDeviceName(string device)
        {
            return GetIOSession(device).DeviceName;
        }

        /// <summary>
        /// Convinient method to set the interface type of a device.
        /// </summary>
        /// <param name="device">The key of the device in the Equipment Service.</param>
        /// <param name="type">The DeviceInterfaceType to use.</param>
        public void SetDeviceType(string device, DeviceInterfaceType type)
        {
            //Determine the actual interface name to use based on the selected type.
            string name;
            // Any value other than LAN or USB, including an undefined enum value, selects "GPIB0".
            switch (type)
            {
                case DeviceInterfaceType.LAN:
                    name = "TCPIP0";
                    break;
                case DeviceInterfaceType.USB:
                    name = "USB0";
                    break;
                default:
                    name = "GPIB0";
                    break;
            }
            GetIOSession(device).InterfaceName = name;
        }

        /// <summary>
        /// Convinient method to get the interface type of a device.
        /// </summary>
        /// <param name="device">The key of the device in the Equipment Service.</param>
        /// <returns>The DeviceInterfaceType being used by the device.  If the device uses an interface other than
        /// GPIB, LAN, or USB or is wrongly assigned it will be returned as GPIB.</returns>
        public DeviceInterfaceType GetDeviceType(string device)
        {
            string name = GetIOSession(device).InterfaceName;
            switch (name)
            {
                case "TCPIP0": return DeviceInterfaceType.LAN;
                case "USB0": return DeviceInterfaceType.USB;
                default: return DeviceInterfaceType.GPIB;
            }
        }

        /// <summary>
        /// Sessions created here get a 30000 ms timeout, while the default "DUT" session gets 40000
        /// ms.
        /// </summary>
        private IOSession GetIOSession(string device)
        {
            IOSession retval;
            if (!EquipmentService.DirectIODevices.TryGetValue(device, out retval))
            {
                retval = new IOSession();
                EquipmentService.DirectIODevices.Add(device, retval);
                retval.Timeout_ms = 30000;
            }
            return retval;
        }

        #endregion

        #region Flag Methods
        public void SetFlag(string flagName, string flagValue)
        {
            ConfigurationService.SetFlag(flagName, flagValue);
        }

        public string GetFlag(string flagName)
        {
            return ConfigurationService.GetFlag(flagName);
        }
        #endregion

        #region Status Methods
        /// <summary>
        /// Each call removes and returns the last stored detail. A record [a, b, c] is returned as
        /// c, then b, then a, then "0". "0" also comes back for an operation that has no record.
        /// </summary>
        public List<string> GetOperationDetails(int operationNumber)
        {
            //Return the log values and remove them from the log values in men
            List<string> retval = new List<string>();
            if (!mDetails.ContainsKey(operationNumber))
            {
                retval.Add("0");
            }
            else if (mDetails[operationNumber].Count == 0)
            {
                retval.Add("0");
            }
            else
            {
                //Grab the last log details and remove it
                List<string> op = mDetails[operationNumber];
                int index = op.Count;
                retval.Add(op[index - 1]);
                op.RemoveAt(index - 1);
            }
            return retval;
        }

        public string GetStatus(int operationNumber)
        {
            CalTestStatusEnum e;
            // Operations that have never been performed report NotRun.
            if (!mLastStatus.TryGetValue(operationNumber, out e))
                e = CalTestStatusEnum.NotRun;
            return e.ToString();
        }

        public DateTime GetLastRunTime(int operationNumber)
        {
            DateTime t;
            // Operations that have never been performed report DateTime.MinValue.
            if (!mLastRunTime.TryGetValue(operationNumber, out t))
                t = DateTime.MinValue;
            return t;
        }

        /// <summary>
        /// Clear the log files that have been written.
        /// </summary>
        public void ClearLogs()
        {
            LoggingService.ClearLogs();
        }

        /// <summary>
        /// Get the operation percentage complete.
        /// </summary>
        /// <returns>The percent how operation is complete.</returns>
        public int GetProgress()
        {
            //The SequenceService reports 100% when complete.
            //If an operation is running, block that from being returned.
            int MaxValue = (mRunningOperation ? 99 : 100);
            int MinValue = (mRunningOperation ? 1 : 0);
            return Math.Max(Math.Min(MaxValue, SequenceService.PercentComplete), MinValue);
        }
        #endregion

        /// <summary>
        /// Get the module FileVersion from the AssemblyAttributes.
        /// </summary>
        /// <returns>The revision string.  Will be an empty string if not found.</returns>
        public string GetModuleRevision()
        {
            string retval = "";
            foreach (object obj in mModule.GetType().Assembly.GetCustomAttributes(false))
            {
                if (obj is AssemblyFileVersionAttribute)
                {
                    AssemblyFileVersionAttribute fileVersionAttribute = (AssemblyFileVersionAttribute)obj;
                    retval = fileVersionAttribute.Version;
                    break;
                }
            }
            return retval;
        }

        /// <summary>
        /// Run the specified CalTest operation, with updating logs.
        /// </summary>
        public CalTestStatusEnum PerformOperation(int operationNum, Object[] vars)
        {
            CalTestStatusEnum retval = CalTestStatusEnum.Performed;
            
            // Calls to PerformOperation run one at a time. A second caller blocks here until the
            // first has finished.
            Monitor.Enter(mLockObject);
            // Log name example: module type Foo with operation 3 gives "FooOperation3Log.txt", or
            // "FooOperation3Log_X.txt" when LogFileNameModifier is X. The record and SCPI names
            // derive from this name.
            try
            {
                // Resets progress left over from the previous run. This is done under the lock, so
                // a second caller does not reset the progress of an operation still running.
                SequenceService.SetPercentComplete(null, 0);

                // Only operations run before are marked Running. A first run keeps reporting
                // NotRun until it ends.
                if (mLastStatus.ContainsKey(operationNum))
                    mLastStatus[operationNum] = CalTestStatusEnum.Running;

                //Lockout queries for operation status while the operation is running.
                mRunningOperation = true;

                //Specify the log file name - use default if module has not specified log file naming.
                if (mConfigurationService.GetFlag("LogFileNameModifier") == null || mConfigurationService.GetFlag("LogFileNameModifier") == "")
                    LoggingService.FileName = String.Format("{0}Operation{1}Log.txt", mModule.GetType().Name, operationNum);
                else
                    LoggingService.FileName = String.Format("{0}Operation{1}Log_{2}.txt", mModule.GetType().Name, operationNum, mConfigurationService.GetFlag("LogFileNameModifier"));
                
                //Open the Log Files
                LoggingService.OpenLog();

                //Run the operation
                retval = mModule.Perform(operationNum, vars);

                //Gather the performance details for the operation and store them for later
                if (mDetails.ContainsKey(operationNum))
                    mDetails[operationNum] = StatusService.GetRecord(operationNum);
                else
                    mDetails.Add(operationNum, StatusService.GetRecord(operationNum));
            }
            finally
            {
                //Close the Log files
                LoggingService.CloseLog();
                // The run time is stamped when the operation ends, even if it threw.
                if (mLastRunTime.ContainsKey(operationNum))
                    mLastRunTime[operationNum] = DateTime.Now;
                else
                    mLastRunTime.Add(operationNum, DateTime.Now);
                if (mLastStatus.ContainsKey(operationNum))
                    mLastStatus[operationNum] = retval;
                else
                    mLastStatus.Add(operationNum, retval);

                // Progress is set to 100 before the running flag clears, so GetProgress reports at
                // most 99 until the flag is cleared.
                SequenceService.SetPercentComplete(null, 100);
                mRunningOperation = false;
                // Releasing the lock in finally frees waiting callers even when Perform throws.
                Monitor.Exit(mLockObject);
            }
            
            return retval;
        }

        public void Abort()
        {
            // Only sets the request flag. It stays set until the module raises OperationComplete.
            SequenceService.AbortRequested = true;
        }

        public bool GetAbortStatus()
        {
            return SequenceService.AbortRequested;
        }

        /// <summary>
        /// Disposing EquipmentService disconnects every registered IO session.
        /// </summary>
        public void Dispose()
        {
            this.EquipmentService.Dispose();
            this.SequenceService.Dispose();
            this.LoggingService.Dispose();
        }
    }
}
