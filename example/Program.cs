using System;
using System.IO;
using CalTestModuleWrapper;
using CalTestStubs;

namespace Example
{
    /// <summary>
    /// The caller's part: wraps a module, points its DUT session at the instrument, performs one
    /// operation and prints what the wrapper then reports.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int operation = (args.Length > 0 ? int.Parse(args[0]) : 1);
            StandInInstrument.Start();
            IdentifyModule module = new IdentifyModule();
            using (Wrapper wrapper = new Wrapper(module))
            {
                wrapper.SetDeviceAddress("DUT", "localhost");
                // A second early, since file times come from a coarser clock than DateTime.Now and
                // can fall a little before it.
                DateTime started = DateTime.Now.AddSeconds(-1);
                try
                {
                    wrapper.PerformOperation(operation, new object[0]);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Operation {0} failed: {1}", operation, e.Message);
                    Console.WriteLine("Status: {0}", wrapper.GetStatus(operation));
                    return 1;
                }

                Console.WriteLine("Status: {0}", wrapper.GetStatus(operation));
                Console.WriteLine("Last run time: {0}", wrapper.GetLastRunTime(operation));
                Console.WriteLine("Progress: {0}%", wrapper.GetProgress());
                // Each call hands back the last detail left, and "0" once none is.
                for (string detail = wrapper.GetOperationDetails(operation)[0]; detail != "0"; detail = wrapper.GetOperationDetails(operation)[0])
                {
                    Console.WriteLine("Detail: {0}", detail);
                }
                Console.WriteLine("Module revision: {0}", wrapper.GetModuleRevision());
                // Only the logs of this run, not those that an earlier run left in the folder.
                string pattern = String.Format("{0}Operation{1}Log*", module.GetType().Name, operation);
                foreach (string log in Directory.GetFiles(wrapper.GetFlag("LogDirectory"), pattern))
                {
                    if (File.GetLastWriteTime(log) >= started)
                        Console.WriteLine("Log: {0}", log);
                }
            }
            return 0;
        }
    }
}
