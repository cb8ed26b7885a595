namespace HSUtils
{
    /// <summary>
    /// The device registry properties that are read through SetupDiGetDeviceRegistryProperty (SPDRP_* of setupapi.h)
    /// </summary>
    public enum HSSetupDiGetDeviceRegistryPropertyEnum : uint
    {
        SPDRP_DEVICEDESC = 0x00000000,
        SPDRP_HARDWAREID = 0x00000001,
        SPDRP_COMPATIBLEIDS = 0x00000002,
        SPDRP_SERVICE = 0x00000004,
        SPDRP_CLASS = 0x00000007,
        SPDRP_CLASSGUID = 0x00000008,
        SPDRP_DRIVER = 0x00000009,
        SPDRP_MFG = 0x0000000B,
        SPDRP_FRIENDLYNAME = 0x0000000C,
        SPDRP_LOCATION_INFORMATION = 0x0000000D,
        SPDRP_ENUMERATOR_NAME = 0x00000016
    }
}
