// Stand-in for the module framework's configuration service (Agilent.CalTest.ModuleCommon):
// the flags and the working directory that a module and its wrapper share.
using System.Collections.Generic;

namespace Agilent.CalTest.ModuleCommon
{
    public interface IConfigurationService
    {
        string WorkingDirectory { get; set; }
        void SetFlag(string flagName, string flagValue);
        /// <summary>
        /// Null for a flag never set.
        /// </summary>
        string GetFlag(string flagName);
    }

    public class ConfigurationService : IConfigurationService
    {
        #region Member Variables
        private Dictionary<string, string> mFlags = new Dictionary<string, string>();
        #endregion

        public string WorkingDirectory { get; set; }

        public void SetFlag(string flagName, string flagValue)
        {
            mFlags[flagName] = flagValue;
        }

        public string GetFlag(string flagName)
        {
            string value;
            mFlags.TryGetValue(flagName, out value);
            return value;
        }
    }
}
