/*
 * Holds the outcome of one firmware operation, built from the native 64- or 32-bit info struct,
 * from an exception, or from a bare result code. InternalResult keeps the code as reported
 * natively. The ParseResultWithVersionCheck factories may downgrade Result to failed when the
 * reported version is not valid. Dates with a zero year, month or day become null.
 */
using System;
using NORSAVEX.Utility;

namespace NORSAVEX.Model
{
    public struct FirmwareResult
    {
        /// <summary>
        /// The sentinel result is a failure with no name, version, date or message, and
        /// InternalResult is left at its default. IsEmpty compares the whole struct value against
        /// it.
        /// </summary>
        public static FirmwareResult Empty;

        public bool IsEmpty => Equals(Empty);

        static FirmwareResult()
        {
            Empty = new FirmwareResult
            {
                Name = null,
                Result = ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED,
                FWVersion = null,
                Date = default(DateTime?),
                ErrorMsg = null
            };
        }

        public string Name { get; private set; }

        public ZALRARIO_RESULT Result { get; private set; }

        internal ZALRARIO_RESULT InternalResult { get; private set; }

        public FWVersion FWVersion { get; private set; }

        public DateTime? Date { get; private set; }

        public string ErrorMsg { get; private set; }

        /// <summary>
        /// Only the two success codes count as non-errors, so Empty and the exception constructor
        /// both report IsError.
        /// </summary>
        public bool IsError => Result != ZALRARIO_RESULT.ZALRARIO_RESULT_SUCCESS &&
                               Result != ZALRARIO_RESULT.ZALRARIO_RESULT_SUCCESS_REBOOT;

        /// <summary>
        /// The direct info constructors copy the native result into Result without checking the
        /// version, unlike the ParseResultWithVersionCheck factories.
        /// </summary>
        public FirmwareResult(ZALRARIO_FIRMWARE_INFO_X64 info)
        {
            Name = info.szName;
            InternalResult = info.result;
            FWVersion = new FWVersion(info.version);
            Date = ParseDate(info.date.year, info.date.month, info.date.day);
            ErrorMsg = info.szErrMsg;
            Result = info.result;
        }

        public FirmwareResult(ZALRARIO_FIRMWARE_INFO_X86 info)
        {
            Name = info.szName;
            Result = info.result;
            InternalResult = info.result;
            FWVersion = new FWVersion(info.version);
            Date = ParseDate(info.date.year, info.date.month, info.date.day);
            ErrorMsg = info.szErrMsg;
        }

        /// <summary>
        /// Both this constructor and the one that takes a result code stamp the current local time
        /// and use an empty name and no version.
        /// </summary>
        public FirmwareResult(Exception ex) : this(string.Empty, ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED, null, DateTime.Now,
            ex.Message, ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED)
        {
        }

        public FirmwareResult(ZALRARIO_RESULT result) : this(string.Empty, result, null, DateTime.Now, string.Empty,
            result)
        {
        }

        public FirmwareResult(string name,
            ZALRARIO_RESULT result,
            FWVersion version,
            DateTime? dateTime,
            string error,
            ZALRARIO_RESULT internalResult)
        {
            Name = name;
            Result = result;
            FWVersion = version;
            Date = dateTime;
            ErrorMsg = error;
            InternalResult = internalResult;
        }

        public static FirmwareResult ParseResultWithVersionCheckX64(ZALRARIO_FIRMWARE_INFO_X64 info)
        {
            var version = new FWVersion(info.version);

            var result = CheckVersion(info.result, version);
            var fwDate = ParseDate(info.date.year, info.date.month, info.date.day);
            var fwRecord = new FirmwareResult(info.szName, result, version, fwDate, info.szErrMsg, info.result);

            return fwRecord;
        }

        public static FirmwareResult ParseResultWithVersionCheckX86(ZALRARIO_FIRMWARE_INFO_X86 info)
        {
            var version = new FWVersion(info.version);

            var result = CheckVersion(info.result, version);
            var fwDate = ParseDate(info.date.year, info.date.month, info.date.day);
            var fwRecord = new FirmwareResult(info.szName, result, version, fwDate, info.szErrMsg, info.result);

            return fwRecord;
        }

        private static DateTime? ParseDate(int year, int month, int day)
        {
            DateTime? date;

            try
            {
                // Any zero part gives null without building a date. Out-of-range parts such as
                // month 13 throw, and the catch logs that and returns null.
                date = year == 0 || month == 0 || day == 0
                    ? (DateTime?) null
                    : new DateTime(year, month, day);
            }
            catch (Exception exception)
            {
                LoggerHost.Current.Logger.Error("Fail to ParseDate.", exception);

                date = null;
            }

            return date;
        }

        private static ZALRARIO_RESULT CheckVersion(ZALRARIO_RESULT result, FWVersion version)
        {
            // A null version is also treated as not valid, so the result is forced to FAILED.
            return version != null && version.IsValid ? result : ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED;
        }

        public override string ToString()
        {
            return string.Format("Result:{0}; Version:{1}; Error:{2}; Date:{3}; Internal:{4};",
                Result, FWVersion, ErrorMsg ?? string.Empty, Date?.ToString() ?? "N/A", InternalResult);
        }
    }
}
