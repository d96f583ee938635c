/*
 * Lists the hardware interface kinds a device can use.
 */
namespace _DaldaRex.SWSetup
{
    public enum HWInterface
    {
        /// <summary>
        /// Zero, so an unset value reads as UNKNOWN.
        /// </summary>
        UNKNOWN = 0,
        USB = 1,
        PCI = 2,
    }
}
