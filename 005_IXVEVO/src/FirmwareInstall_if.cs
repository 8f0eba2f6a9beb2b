/*
 * Declares the contract for reading and installing packaged firmware. Three interface levels each
 * extend the one before with more overloads. Every call returns a FirmwareInfo record whose Result
 * holds a ZALRARIO_RESULT code, and FirmwareOption bundles the arguments that the newest level
 * takes.
 */
using System;

namespace IXVEVO
{
    public enum ZALRARIO_RESULT
    {
        SUCCESS = 0,
        SUCCESS_REBOOT = 1,
        DEVICE_NOT_CONNECTED = 2,
        DEVICE_DRIVER_MISSING = 3,
        DEVICE_DRIVER_OUT_OF_DATE = 4,
        PREREQUISITE_NEEDED = 5,
        PACKAGED_FIRMWARE_MISSING = 6,
        FAILED = 7,
        TIMEOUT = 8,
        VERSION_UNAVAILABLE = 9,
        NOT_FOUND = 10
    }

    public interface IFirmwareInstall
    {
        FirmwareInfo PackagedFirmwareInfo();
        FirmwareInfo InstalledFirmwareInfo();
        FirmwareInfo Install();
    }

    /// <summary>
    /// Keeps the parameterless Install from the base interface alongside this defaulted overload,
    /// so an implementer must provide both.
    /// </summary>
    public interface IFirmwareInstall20 : IFirmwareInstall
    {
        FirmwareInfo Install(bool bForce= false);
        FirmwareInfo Stage(bool bForce= false);
    }

    public interface IFirmwareInstall22 : IFirmwareInstall20
    {
        FirmwareInfo PackagedFirmwareInfo(FirmwareOption option);
        FirmwareInfo InstalledFirmwareInfo(FirmwareOption option);
        FirmwareInfo Install(FirmwareOption option);
        FirmwareInfo Stage(FirmwareOption option);
        int SetInstID(string instID);
    }

    /// <summary>
    /// Value-type record returned by each install or query call.
    /// </summary>
    public struct FirmwareInfo : IEquatable<FirmwareInfo>
    {
        public string        Name;     
        public ZALRARIO_RESULT   Result;
        public FirmwareVersion Version;
        public DateTime      Date;     
        public string        ErrorMsg;
        public string        ModelName;

        /// <summary>
        /// Compares every field except ModelName, so two records that differ only in model name are
        /// equal. Version goes through FirmwareVersion's == operator, which accepts null on either
        /// side.
        /// </summary>
        public bool Equals(FirmwareInfo other)
        {
            return Name == other.Name
                && Result == other.Result
                && Version == other.Version
                && Date == other.Date
                && ErrorMsg == other.ErrorMsg;
        }

        public override bool Equals(Object obj)
        {
            // The GetType check rejects boxed values of any other type before the unboxing cast
            // runs.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((FirmwareInfo)obj);
        }

        public override int GetHashCode()
        {
            // Null strings and a null Version contribute 0. ModelName is left out, which keeps the
            // hash consistent with Equals.
            return (Name == null ? 0 : Name.GetHashCode())
                ^ Result.GetHashCode()
                ^ (Object.ReferenceEquals(Version, null) ? 0 : Version.GetHashCode())
                ^ Date.GetHashCode()
                ^ (ErrorMsg == null ? 0 : ErrorMsg.GetHashCode());
        }

        public static bool operator ==(FirmwareInfo fi1, FirmwareInfo fi2)
        {
            return fi1.Equals(fi2);
        }

        public static bool operator !=(FirmwareInfo fi1, FirmwareInfo fi2)
        {
            return !(fi1.Equals(fi2));
        }
    }

    /// <summary>
    /// As a struct, its default value has both flags false and PNPDeviceID null.
    /// </summary>
    public struct FirmwareOption
    {
        public bool stage;
        public bool force;
        public string PNPDeviceID;
    }
}
