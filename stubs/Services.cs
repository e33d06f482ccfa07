// Stand-ins for the module framework's service base classes (Agilent.CalTest.ModuleCommon):
// components that a module asks for, holding the members that their subclasses override.
using System;
using System.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    [DesignerCategory("Code")]
    public abstract class EquipmentService : Component
    {
        public abstract object GetDevice(string deviceName, Type deviceType);
        public abstract object GetDirectIODevice(string deviceName);
    }

    [DesignerCategory("Code")]
    public abstract class LoggingService : Component
    {
        public abstract void OpenLog();
        public abstract void CloseLog();
        public abstract void WriteLog(string text);
        public abstract void OpenRecord();
        public abstract void CloseRecord();
        public abstract void WriteRecord(string text);
    }

    [DesignerCategory("Code")]
    public abstract class SequenceService : Component
    {
        public bool AbortRequested { get; set; }
        public abstract void SetPercentComplete(object caller, int percent);
    }
}
