/*
 * Shared protocol constants: field counts and buffer sizes used by the packet and UDP code, the
 * limit on device replies per search, and the command IDs written into each request header.
 */
namespace MelviRix.GXNetConfig
{
    class Const
    {
        public const int SPNUM_MacAddress = 6;
        public const int SPNUM_Host = 72;
        public const int SPNUM_Domain = 72;
        public const int SPNUM_DNS = 2;
        public const int SPNUM_DomainSuffix = 72;
        public const int SPNUM_Segments = 2;
        public const int SPNUM_MaxDeviceNum = 10;
        public const int SPSIZE_TotalData = 2 * 1024 * 1024;

        public const int MXCPREQ_Query = 0x01;
        public const int MXCPREQ_SetNetConfig = 0x02;
        public const int MXCPREQ_Disp7Segments = 0x03;
        public const int MXCPREQ_Release = 0x04;

    }
}
