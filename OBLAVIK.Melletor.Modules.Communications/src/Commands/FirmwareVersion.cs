/*
 * Converts between a six-byte firmware version record and two Version values: application major,
 * minor and a 16-bit build, then bootloader major and minor.
 */
using System;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    public class FirmwareVersion
    {
        public Version ApplicationVersion { get; set; }
        public Version BootloaderVersion { get; set; }
        
        public FirmwareVersion(byte[] data)
        {
            // The build is read with BitConverter in machine byte order.
            this.ApplicationVersion = new Version(data[0], data[1], BitConverter.ToUInt16(data, 2));
            // The bootloader bytes are optional: four bytes leave BootloaderVersion null.
            if (data.Length > 4)
            {
                BootloaderVersion = new Version(data[4], data[5]);
            }
        }

        public FirmwareVersion(Version appVersion, Version blVersion)
        {
            ApplicationVersion = appVersion;
            BootloaderVersion = blVersion;
        }

        public byte[] ToBytes()
        {
            var retVal = new byte[6];
            retVal[0] = (byte) ApplicationVersion.Major;
            retVal[1] = (byte) ApplicationVersion.Minor;
            // A Version built without a build number has Build -1, which this cast turns into
            // 0xFFFF.
            var build = (ushort) ApplicationVersion.Build;
            BitConverter.GetBytes(build).CopyTo(retVal, 2);
            retVal[4] = (byte) BootloaderVersion.Major;
            retVal[5] = (byte) BootloaderVersion.Minor;
            return retVal;
        }
    }
}
