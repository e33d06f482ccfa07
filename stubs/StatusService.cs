// Stand-in for the module framework's status service (Agilent.CalTest.ModuleCommon): keeps the
// detail lines that a module stores for each operation.
using System.Collections.Generic;

namespace Agilent.CalTest.ModuleCommon
{
    public interface IStatusService
    {
        List<string> GetRecord(int operationNumber);
    }

    public class StatusService : IStatusService
    {
        #region Member Variables
        private Dictionary<int, List<string>> mRecords = new Dictionary<int, List<string>>();
        #endregion

        /// <summary>
        /// Replaces the detail lines of the operation with these.
        /// </summary>
        public void StoreRecord(int operationNumber, IEnumerable<string> details)
        {
            mRecords[operationNumber] = new List<string>(details);
        }

        /// <summary>
        /// A copy, so that a caller that removes lines from it leaves the stored ones alone; empty
        /// when none were stored.
        /// </summary>
        public List<string> GetRecord(int operationNumber)
        {
            List<string> details;
            if (!mRecords.TryGetValue(operationNumber, out details))
                return new List<string>();
            return new List<string>(details);
        }
    }
}
