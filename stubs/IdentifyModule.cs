// Stand-in for a calibration test module (what a caller hands the wrapper): every operation asks
// the DUT for its identity and keeps the identity's fields as the operation's details.
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;

namespace CalTestStubs
{
    public class IdentifyModule : CalTestModule
    {
        protected override CalTestStatusEnum PerformOperation(int operationID, object[] args)
        {
            EquipmentService equipment = (EquipmentService)GetService(typeof(EquipmentService));
            LoggingService log = (LoggingService)GetService(typeof(LoggingService));
            SequenceService sequence = (SequenceService)GetService(typeof(SequenceService));
            StatusService status = (StatusService)GetService(typeof(IStatusService));

            log.WriteLog(String.Format("Operation {0}: asking the DUT for its identity\n", operationID));
            IDirectIO dut = (IDirectIO)equipment.GetDevice("DUT", typeof(IDirectIO));
            sequence.SetPercentComplete(this, 10);
            dut.WriteDevice("*IDN?");
            log.WriteLog("--> *IDN?\n");
            string identity = "";
            dut.ReadDevice(ref identity);
            log.WriteLog("<-- " + identity + "\n");
            sequence.SetPercentComplete(this, 50);

            log.OpenRecord();
            log.WriteRecord(identity + "\n");
            log.CloseRecord();
            if (sequence.AbortRequested)
                return CalTestStatusEnum.Aborted;

            status.StoreRecord(operationID, identity.Split(','));
            sequence.SetPercentComplete(this, 100);
            return CalTestStatusEnum.Performed;
        }
    }
}
