using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace Valdano.Utility.WindowsAPI
{
    /// <summary>
    /// Managed layout of the media-types output; its fixed 256-byte area holds the packed DiskInfo
    /// records.
    /// </summary>
    public struct GET_MEDIA_TYPES
    {
        public FILE_DEVICE DeviceType;

        public uint MediaInfoCount;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        private Byte[] MediaInfo;

        public DiskInfo[] DiskInfoList
        {
            //Read only because I don't care to write the write functionality
            get
            {
                // MediaInfoCount comes from the device and is not checked against the 256-byte
                // area, so a large count reads past it.
                DiskInfo[] rlist = new DiskInfo[MediaInfoCount];
                //Keep an incrementer separate from the
                //for-loop incrementer for easy marshalling of data
                int a = 0;

                for (int i = 0; i < MediaInfoCount; i++)
                {
                    rlist[i] = (DiskInfo)MarshalHelper.ByteArrayToObject(ref MediaInfo, (a), typeof(DiskInfo));
                    // The records are consecutive, so each one starts one DiskInfo size after the
                    // previous.
                    a += Marshal.SizeOf(typeof(DiskInfo));
                }
                return rlist;
            }
        }
    }

    /// <summary>
    /// Managed layout of the drive-layout output with a fixed 4096-byte partition area.
    /// </summary>
    public struct DRIVE_LAYOUT_INFORMATION
    {
        public UInt32 PartitionCount;
        public UInt32 Signature;

        //MaxPartitionsPerDrive * size of PARITION_INFORMATION
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
        private Byte[] partitionEntry;

        public PARTITION_INFORMATION[] Partitions
        {
            get
            {
                //Note, this function returns all partitions as described by PartitionCount
                //even if PartitionCount is greater than what the structure holds.

                //The function holds up to MaxPartitionsPerDrive, hence the array size.
                PARTITION_INFORMATION[] rList = new PARTITION_INFORMATION[PartitionCount];

                //This just guarentees we don't attempt to marshal past the end of the
                //array if PartitionCount is greater than 128.
                int a = 0;
                for (int i = 0; i < PartitionCount; i++)
                {
                    //Marshal only if there is enough memory.
                    if ((a + Marshal.SizeOf(typeof(PARTITION_INFORMATION))) <= 4096)
                    {
                        rList[i] = (PARTITION_INFORMATION)MarshalHelper.ByteArrayToObject(
                            ref partitionEntry, a, typeof(PARTITION_INFORMATION));
                        a += Marshal.SizeOf(typeof(PARTITION_INFORMATION));
                    }
                    else
                    {
                        break;
                    }
                }
                //at this time everything is allocated right.
                return rList;
            }
        }
    }
}
