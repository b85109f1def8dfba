// Stand-in for the outside library `Vehicle_Applications`: only the module enums the program lists.
// The member names are the module names the flash profiles (KnownPlans) accept.
namespace Vehicle_Applications
{
    public enum DetroitMCMModuleType { ECM, ACM, PPID, MPS9 }

    public enum MaxxModuleType { MCM, APM_VE, APM_NO, ALD, TCM, TCM3, MTC3, ADAS_CC, ADAS_PIN }
}
