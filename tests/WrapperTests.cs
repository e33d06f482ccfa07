using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using CalTestStubs;
using Xunit;

namespace CalTestModuleWrapper.Tests
{
    // Inside the namespace, so that the wrapper's own services win over the framework's.
    using CalTestModuleWrapper.Services;

    /// <summary>
    /// Each test drives a Wrapper as a caller does, in a working directory of its own.
    /// </summary>
    public class WrapperTests : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// A random name under the temp folder, so no two tests share a directory or see each
        /// other's logs.
        /// </summary>
        private string mDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        #endregion

        #region Helpers
        public WrapperTests()
        {
            StandInInstrument.Start();
            Directory.CreateDirectory(mDirectory);
        }

        public void Dispose()
        {
            // Recursive, so the log files and any subfolder, such as the one the log placement
            // test makes, go with it.
            Directory.Delete(mDirectory, true);
        }

        private Wrapper Wrap(CalTestModule module)
        {
            ((IConfigurationService)module.GetService(typeof(IConfigurationService))).WorkingDirectory = mDirectory;
            return new Wrapper(module);
        }

        private static T Service<T>(Wrapper wrapper)
        {
            // The wrapper's services subclass the framework's, and GetService returns the first
            // instance of the type asked for, so T can be the wrapper's own class.
            return (T)wrapper.Module.GetService(typeof(T));
        }

        private string Log(string fileName)
        {
            return File.ReadAllText(Path.Combine(mDirectory, fileName));
        }

        /// <summary>
        /// A module whose operation is the test's own code.
        /// </summary>
        private class ScriptedModule : CalTestModule
        {
            /// <summary>
            /// Must be assigned before PerformOperation; it can be swapped between runs, as the
            /// lock test does.
            /// </summary>
            public Func<int, CalTestStatusEnum> Operation;

            protected override CalTestStatusEnum PerformOperation(int operationID, object[] args)
            {
                return Operation(operationID);
            }
        }
        #endregion

        #region Operations
        [Fact]
        public void WrappingJoinsTheServicesAndDefaultsTheFlags()
        {
            // Built with new Wrapper, not Wrap, so the module arrives with no working directory or
            // flags, and the wrapper fills in its defaults.
            IdentifyModule module = new IdentifyModule();
            using (Wrapper wrapper = new Wrapper(module))
            {
                Assert.Equal(Path.GetDirectoryName(typeof(Wrapper).Assembly.Location), wrapper.GetFlag("LogDirectory"));
                Assert.Equal("DebugHighVerbosity", wrapper.GetFlag("LogVerbosity"));
                // Asking for the framework base type gives back the wrapper's subclass, the type
                // that the using alias inside the namespace names.
                Assert.IsType<EquipmentService>(module.GetService(typeof(Agilent.CalTest.ModuleCommon.EquipmentService)));
                Assert.IsType<LoggingService>(module.GetService(typeof(Agilent.CalTest.ModuleCommon.LoggingService)));
                Assert.IsType<SequenceService>(module.GetService(typeof(Agilent.CalTest.ModuleCommon.SequenceService)));
            }

            // A module that already has a flag set and a working directory given keeps its own
            // LogVerbosity, and no LogDirectory default is added.
            IdentifyModule configured = new IdentifyModule();
            ((IConfigurationService)configured.GetService(typeof(IConfigurationService))).SetFlag("LogVerbosity", "Info");
            using (Wrapper wrapper = Wrap(configured))
            {
                Assert.Equal("Info", wrapper.GetFlag("LogVerbosity"));
                Assert.Null(wrapper.GetFlag("LogDirectory"));
            }
        }

        [Fact]
        public void SessionsAreSetAndRead()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                // The DUT session exists before any call: localhost, device name inst0, LAN.
                Assert.Equal("localhost", wrapper.GetDeviceAddress("DUT"));
                Assert.Equal("inst0", wrapper.GetDeviceName("DUT"));
                Assert.Equal(DeviceInterfaceType.LAN, wrapper.GetDeviceType("DUT"));

                // Setting an address for an unknown name creates the AUX session; its name and
                // type can then be changed in place.
                wrapper.SetDeviceAddress("AUX", "127.0.0.1");
                wrapper.SetDeviceName("AUX", "inst1");
                wrapper.SetDeviceType("AUX", DeviceInterfaceType.USB);
                Assert.Equal("127.0.0.1", wrapper.GetDeviceAddress("AUX"));
                Assert.Equal("inst1", wrapper.GetDeviceName("AUX"));
                Assert.Equal(DeviceInterfaceType.USB, wrapper.GetDeviceType("AUX"));
                wrapper.SetDeviceType("AUX", DeviceInterfaceType.GPIB);
                Assert.Equal(DeviceInterfaceType.GPIB, wrapper.GetDeviceType("AUX"));

                EquipmentService equipment = Service<EquipmentService>(wrapper);
                // GPIB maps to interface name GPIB0; the new AUX session gets a 30000 ms timeout,
                // while the preset DUT session has 40000.
                Assert.Equal("GPIB0", equipment.DirectIODevices["AUX"].InterfaceName);
                Assert.Equal(30000, equipment.DirectIODevices["AUX"].Timeout_ms);
                Assert.Equal(40000, equipment.DirectIODevices["DUT"].Timeout_ms);
            }
        }

        [Fact]
        public void FlagsAreSetAndRead()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                wrapper.SetFlag("Limit", "5");
                Assert.Equal("5", wrapper.GetFlag("Limit"));
                Assert.Null(wrapper.GetFlag("Never"));
            }
        }

        [Fact]
        public void PerformOperationRunsTheModuleAndRecordsItsResults()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                DateTime before = DateTime.Now;
                Assert.Equal(CalTestStatusEnum.Performed, wrapper.PerformOperation(1, new object[0]));
                Assert.Equal("Performed", wrapper.GetStatus(1));
                Assert.True(wrapper.GetLastRunTime(1) >= before);
                // An operation never run reads as NotRun, with DateTime.MinValue as its last run
                // time.
                Assert.Equal("NotRun", wrapper.GetStatus(2));
                Assert.Equal(DateTime.MinValue, wrapper.GetLastRunTime(2));
                // The log name is the module's type name, then Operation, the number and Log.txt.
                Assert.Contains("Operation 1", Log("IdentifyModuleOperation1Log.txt"));
            }
        }

        [Fact]
        public void LogLinesGoToTheirFiles()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                List<string> events = new List<string>();
                Service<LoggingService>(wrapper).LogTextEvent += events.Add;
                wrapper.PerformOperation(1, null);

                string general = Log("IdentifyModuleOperation1Log.txt");
                // The command and reply lines, marked --> and <--, go to the _SCPI file rather
                // than the general one, and each \n the module writes comes out as \r\n.
                string scpi = Log("IdentifyModuleOperation1Log_SCPI.txt");
                Assert.Contains("asking the DUT", general);
                Assert.DoesNotContain("-->", general);
                Assert.DoesNotContain("<--", general);
                Assert.Contains("--> *IDN?\r\n<-- " + StandInInstrument.Identity + "\r\n", scpi);
                // The record file holds only what WriteRecord was given between OpenRecord and
                // CloseRecord.
                Assert.Equal(StandInInstrument.Identity + "\r\n", Log("IdentifyModuleOperation1Log_record.txt"));
                // Three events, as many as the module's WriteLog calls.
                Assert.Equal(3, events.Count);
            }
        }

        [Fact]
        public void WorkingDirectoryAndModifierPlaceAndNameTheLogs()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                string moved = Path.Combine(mDirectory, "moved");
                // The test never creates this folder, so finding the logs there shows that the
                // logging service makes it.
                Service<LoggingService>(wrapper).WorkingDirectory = moved;
                // The modifier goes in as _X before the .txt or _SCPI suffix.
                wrapper.SetFlag("LogFileNameModifier", "X");
                wrapper.PerformOperation(1, null);

                Assert.True(File.Exists(Path.Combine(moved, "IdentifyModuleOperation1Log_X.txt")));
                Assert.True(File.Exists(Path.Combine(moved, "IdentifyModuleOperation1Log_X_SCPI.txt")));
                Assert.False(File.Exists(Path.Combine(mDirectory, "IdentifyModuleOperation1Log.txt")));
            }
        }

        [Fact]
        public void DetailsComeLastFirstThenZero()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                // Before any run, the details are only the end marker "0".
                Assert.Equal(new List<string> { "0" }, wrapper.GetOperationDetails(1));
                wrapper.PerformOperation(1, null);

                List<string> details = new List<string>();
                for (int i = 0; i < 5; i++)
                    details.AddRange(wrapper.GetOperationDetails(1));
                List<string> expected = new List<string>(StandInInstrument.Identity.Split(','));
                expected.Reverse();
                expected.Add("0");
                Assert.Equal(expected, details);
            }
        }

        [Fact]
        public void ProgressIsReportedAndRaised()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                List<int> raised = new List<int>();
                Service<SequenceService>(wrapper).ProgressUpdateEvent += raised.Add;
                wrapper.PerformOperation(1, null);

                // The module itself sets 10, 50 and 100; the 0 before them and the second 100
                // after them are raised around the run.
                Assert.Equal(new List<int> { 0, 10, 50, 100, 100 }, raised);
                Assert.Equal(100, wrapper.GetProgress());
            }
        }

        [Fact]
        public void AbortIsRequestedUntilTheOperationCompletes()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                // The request is only raised here; the module still queries the DUT and writes its
                // record before it checks AbortRequested and returns Aborted.
                wrapper.Abort();
                Assert.True(wrapper.GetAbortStatus());
                Assert.Equal(CalTestStatusEnum.Aborted, wrapper.PerformOperation(1, null));
                Assert.Equal("Aborted", wrapper.GetStatus(1));
                // The request is cleared once the operation completes, so the next run is not
                // aborted.
                Assert.False(wrapper.GetAbortStatus());
            }
        }

        [Fact]
        public void ClearLogsDeletesTheLogsWritten()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                wrapper.PerformOperation(1, null);
                // Expected to delete all three files that the run wrote: the general, record and
                // SCPI logs.
                wrapper.ClearLogs();

                Assert.False(File.Exists(Path.Combine(mDirectory, "IdentifyModuleOperation1Log.txt")));
                Assert.False(File.Exists(Path.Combine(mDirectory, "IdentifyModuleOperation1Log_record.txt")));
                Assert.False(File.Exists(Path.Combine(mDirectory, "IdentifyModuleOperation1Log_SCPI.txt")));
            }
        }

        [Fact]
        public void ModuleRevisionIsTheModulesFileVersion()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                string expected = FileVersionInfo.GetVersionInfo(typeof(IdentifyModule).Assembly.Location).FileVersion;
                // Stops the equality below from passing just because both sides are empty.
                Assert.False(String.IsNullOrEmpty(expected));
                Assert.Equal(expected, wrapper.GetModuleRevision());
            }
        }

        [Fact]
        public void EquipmentServiceConnectsCachesAndFindsSessions()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                EquipmentService equipment = Service<EquipmentService>(wrapper);
                // GetDevice connects the DUT session on first use and keeps it; later lookups,
                // whether with any type the session is or by name through GetDirectIODevice,
                // return the same object.
                IOSession dut = (IOSession)equipment.GetDevice("DUT", typeof(IDirectIO));
                Assert.True(dut.Connected);
                Assert.Same(dut, equipment.GetDevice("DUT", typeof(object)));
                Assert.Same(dut, equipment.GetDirectIODevice("DUT"));
                // An unknown name gives null here, whereas GetDevice throws for it.
                Assert.Null(equipment.GetDirectIODevice("None"));

                // A session that is already connected is probed and handed back as it is.
                wrapper.SetDeviceAddress("AUX", "localhost");
                wrapper.SetDeviceType("AUX", DeviceInterfaceType.LAN);
                IOSession aux = equipment.DirectIODevices["AUX"];
                // Connected by hand, so GetDevice finds a live session and must return that one.
                aux.Connect();
                Assert.Same(aux, equipment.GetDevice("AUX", typeof(IDirectIO)));
                Assert.True(aux.Connected);
            }
        }

        [Fact]
        public void DisposeDisconnectsEverySession()
        {
            // Not in a using block, because Dispose is the call under test.
            Wrapper wrapper = Wrap(new IdentifyModule());
            EquipmentService equipment = Service<EquipmentService>(wrapper);
            IOSession dut = (IOSession)equipment.GetDevice("DUT", typeof(IDirectIO));
            // AUX is never connected, so the check on it also shows that Dispose gets through
            // sessions that have no connection.
            wrapper.SetDeviceAddress("AUX", "localhost");

            wrapper.Dispose();
            Assert.False(dut.Connected);
            Assert.False(equipment.DirectIODevices["AUX"].Connected);
        }
        #endregion

        #region Error Paths
        [Fact]
        public void GetDeviceThrowsWhenNoConnectionOrNoMatch()
        {
            using (Wrapper wrapper = Wrap(new IdentifyModule()))
            {
                EquipmentService equipment = Service<EquipmentService>(wrapper);
                // Nothing listens on this loopback address.
                wrapper.SetDeviceAddress("DUT", "127.0.0.2");
                Exception refused = Assert.Throws<Exception>(() => equipment.GetDevice("DUT", typeof(IDirectIO)));
                Assert.Contains("No connection could be made", refused.Message);
                // The failure is not cached, so a later call tries again.
                wrapper.SetDeviceAddress("DUT", "localhost");
                Assert.NotNull(equipment.GetDevice("DUT", typeof(IDirectIO)));

                Exception unknown = Assert.Throws<Exception>(() => equipment.GetDevice("None", typeof(IDirectIO)));
                Assert.Contains("could not find a match", unknown.Message);
                wrapper.SetDeviceAddress("AUX", "localhost");
                wrapper.SetDeviceType("AUX", DeviceInterfaceType.LAN);
                // AUX is an IOSession, yet asking for that class finds no match, just as an
                // unknown name does.
                Exception unsuitable = Assert.Throws<Exception>(() => equipment.GetDevice("AUX", typeof(IOSession)));
                Assert.Contains("could not find a match", unsuitable.Message);
            }
        }

        [Fact]
        public void AConnectedSessionThatFailsTheProbeIsReconnected()
        {
            // An instrument of the test's own on another loopback address, which drops the first
            // connection.
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.3"), IOSession.ScpiSocketPort);
            listener.Start();
            try
            {
                using (Wrapper wrapper = Wrap(new IdentifyModule()))
                {
                    wrapper.SetDeviceAddress("AUX", "127.0.0.3");
                    wrapper.SetDeviceType("AUX", DeviceInterfaceType.LAN);
                    IOSession aux = Service<EquipmentService>(wrapper).DirectIODevices["AUX"];
                    aux.Connect();
                    // Closing the server end breaks the connection while aux.Connected still reads
                    // true.
                    listener.AcceptTcpClient().Dispose();

                    // GetDevice probes the session, sees it fail, reconnects the same object and
                    // returns it.
                    Assert.Same(aux, Service<EquipmentService>(wrapper).GetDevice("AUX", typeof(IDirectIO)));
                    Assert.True(aux.Connected);
                    // A connection completes in the listener's backlog without an accept, so a
                    // pending one shows that a second connection was made.
                    Assert.True(listener.Pending());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AThrowingOperationIsRecordedAndReleasesTheLock()
        {
            ScriptedModule module = new ScriptedModule();
            module.Operation = delegate(int operationID) { throw new InvalidOperationException("broken"); };
            using (Wrapper wrapper = Wrap(module))
            {
                // The module's exception reaches the caller, yet status, last run time and a
                // progress of 100 are still recorded.
                Assert.Throws<InvalidOperationException>(() => wrapper.PerformOperation(1, null));
                Assert.NotEqual("NotRun", wrapper.GetStatus(1));
                Assert.NotEqual(DateTime.MinValue, wrapper.GetLastRunTime(1));
                Assert.Equal(100, wrapper.GetProgress());

                module.Operation = delegate(int operationID) { return CalTestStatusEnum.Performed; };
                // Runs on another thread, so that a lock left held would hang that thread rather
                // than the test; Join waits ten seconds and returns false if the run never
                // finishes.
                Thread second = new Thread(() => wrapper.PerformOperation(1, null));
                second.Start();
                Assert.True(second.Join(10000));
                Assert.Equal("Performed", wrapper.GetStatus(1));
            }
        }

        [Fact]
        public void ProgressIsHeldWithinOneAndNinetyNineWhileRunning()
        {
            ScriptedModule module = new ScriptedModule();
            List<int> seen = new List<int>();
            using (Wrapper wrapper = Wrap(module))
            {
                module.Operation = delegate(int operationID)
                {
                    SequenceService sequence = Service<SequenceService>(wrapper);
                    // Values set mid-run are held to 1 through 99: 150 reads back as 99 and 0 as
                    // 1.
                    sequence.SetPercentComplete(module, 150);
                    seen.Add(wrapper.GetProgress());
                    sequence.SetPercentComplete(module, 0);
                    seen.Add(wrapper.GetProgress());
                    return CalTestStatusEnum.Performed;
                };
                wrapper.PerformOperation(1, null);
            }
            Assert.Equal(new List<int> { 99, 1 }, seen);
        }
        #endregion
    }
}
