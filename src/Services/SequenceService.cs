/*
 * Tracks an operation's percent complete: SetPercentComplete stores the value for PercentComplete
 * to read and passes it to any ProgressUpdateEvent subscribers.
 */
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace CalTestModuleWrapper.Services
{
    public delegate void IntEvent(int i);

    [DesignerCategory("Code")]
    public class SequenceService : Agilent.CalTest.ModuleCommon.SequenceService
    {
        public event IntEvent ProgressUpdateEvent;

        private int mPercentComplete;
        public int PercentComplete
        {
            get
            {
                return mPercentComplete;
            }
        }

        /// <summary>
        /// No range check is made here; the wrapper clamps the value when it reports progress.
        /// </summary>
        public override void SetPercentComplete(object caller, int percent)
        {
            mPercentComplete = percent;
            if (ProgressUpdateEvent != null)
            {
                ProgressUpdateEvent(percent);
            }
        }
    }
}
