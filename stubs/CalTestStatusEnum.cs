// Stand-in for the module framework's CalTestStatusEnum (Agilent.CalTest.ModuleCommon).
namespace Agilent.CalTest.ModuleCommon
{
    public enum CalTestStatusEnum
    {
        NotRun,
        Running,
        Performed,
        Aborted
    }
}
