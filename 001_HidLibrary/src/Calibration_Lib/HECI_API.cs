/*
 * Wraps the native Heci.dll entry points for reading the ISH firmware version, reading and writing
 * sensor calibration data, and exchanging raw data with a sensor. Each public _API method calls
 * its extern counterpart with the instance's defaultType. setHeciType switches that value between
 * the two HeciType members, so it must be called before the calls it should affect. Native status
 * codes are returned unchanged. Exceptions raised while loading the DLL or marshalling arguments
 * are rethrown as a plain Exception whose message is prefixed with Utility.methodName().
 */
using System;
using System.Runtime.InteropServices;
namespace Calibration_Lib
{
    class HECI_API
    {
        /// <summary>
        /// Selects the native transport. The values are passed to Heci.dll as int, so their
        /// numbering has to agree with what the native side expects.
        /// </summary>
        enum HeciType : int
        {
            ISSHeci = 0,
            FDKDummyHeci
        }
        /// <summary>
        /// Both receive a raw pointer and a byte count from native code, so the bytes have to be
        /// copied out of the IntPtr, for example with Marshal.Copy.
        /// </summary>
        public delegate void ErrorCallback(IntPtr msg, UInt32 len);
        public delegate void MsgCallback(IntPtr msg, UInt32 len);
        /// <summary>
        /// Members are numbered implicitly from 0 in declaration order and are returned directly by
        /// the extern functions. Inserting or reordering a member would shift every later value
        /// against the native codes.
        /// </summary>
        public enum iss_status_code
        {
            ISS_STATUS_SUCCESS = 0,
            ISS_STATUS_ACCESS_DENIED,
            ISS_STATUS_CONNECTION_ERROR,
            ISS_STATUS_BUSY,
            ISS_STATUS_INVALID_PARAM,
            ISS_STATUS_TIMEOUT,
            ISS_STATUS_HECI_READ_ERROR,
            ISS_STATUS_HECI_WRITE_ERROR,
            ISS_STATUS_HECI_RESPONSE_ERROR,
            ISS_STATUS_HECI_RESPONSE_SIZE_ERROR,
            ISS_STATUS_HECI_RESPONSE_STATUS_UNKNOWN,
            ISS_STATUS_CONFIG_RESPONSE_STATUS_INVALID_ARGS,
            ISS_STATUS_CONFIG_RESPONSE_STATUS_BUFFER_ERROR,
            ISS_STATUS_CONFIG_RESPONSE_STATUS_FILE_ERROR,
            ISS_STATUS_COLLECT_FLUSH_ERROR,
            ISS_STATUS_COLLECT_READ_ABORT,
            ISS_STATUS_COLLECT_ABORT,
            ISS_STATUS_COLLECT_RESPONSE_STATUS_INVALID_ARGS,
            ISS_STATUS_COLLECT_RESPONSE_STATUS_NO_BUFFER,
            ISS_STATUS_DECODE_INIT_ERROR,
        };

        /// <summary>
        /// ISHGetVersion fills this in place through a ref argument. With no StructLayout attribute
        /// the struct gets the default sequential layout: four consecutive 16-bit fields.
        /// </summary>
        public struct ish_version
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 major;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 minor;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 hotfix;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 build;
        }

        /// <summary>
        /// Identifies the target sensor and is passed by value to the calibration and data-exchange
        /// calls. The sequential layout gives three 16-bit fields followed by two bytes.
        /// </summary>
        public struct sc_sensor_luid
        {
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 sensor_type;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 vendor_id;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 sensor_sub_type;
            [MarshalAs(UnmanagedType.U1)]
            public Byte instance_id;
            [MarshalAs(UnmanagedType.U1)]
            public Byte luid_flags;
        }
        //from heci:
        [DllImport("Heci.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetErrorCallback(ErrorCallback func);
        [DllImport("Heci.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void SetMsgCallback(MsgCallback func);
        
        /// <summary>
        /// The HeciType defaults declared on these externs never take effect, because every wrapper
        /// below passes defaultType explicitly.
        /// </summary>
        [DllImport("Heci.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern iss_status_code ISHGetVersion(ref ish_version version,
            HeciType heciType = HeciType.ISSHeci);
        /// <summary>
        /// data_size is passed by reference so the native call can change it. [In, Out] copies
        /// whatever the native side writes into calibration_data back into the managed array, which
        /// the caller must allocate beforehand.
        /// </summary>
        [DllImport("Heci.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern iss_status_code ISHGetCalibration(sc_sensor_luid sensor_luid,
            ref UInt32 data_size,
            [In, Out] byte[] calibration_data,
            HeciType heciType = HeciType.ISSHeci);
        [DllImport("Heci.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern iss_status_code ISHSetCalibration(sc_sensor_luid sensor_luid,
            UInt32 data_size,
            [In, Out] byte[] calibration_data,
            HeciType heciType = HeciType.ISSHeci);
        /// <summary>
        /// in_data is only marshalled inward. out_data and out_data_size follow the same in/out
        /// pattern as ISHGetCalibration, but the size is 16-bit here.
        /// </summary>
        [DllImport("Heci.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern iss_status_code ISHDataExchange(sc_sensor_luid sensor_luid,
            UInt16 in_data_size,
            Byte[] in_data,
            ref UInt16 out_data_size,
            [In, Out] byte[] out_data,
            HeciType heciType = HeciType.ISSHeci);

        /// <summary>
        /// The delegate reaches native code as a function pointer. The caller must keep a reference
        /// to it alive for as long as Heci.dll may invoke it, because the garbage collector does
        /// not track the native copy.
        /// </summary>
        public void setErrorCallback_API(ErrorCallback func)
        {
            try
            {
                SetErrorCallback(func);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
        }
        public void SetMsgCallback_API(MsgCallback func)
        {
            try
            {
                SetMsgCallback(func);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
        }
        /// <summary>
        /// The initial SUCCESS is only a placeholder. It is always replaced by the native result,
        /// or the method throws instead of returning.
        /// </summary>
        public iss_status_code ISHGetVersion_API(ref ish_version version)
        {
            iss_status_code status = iss_status_code.ISS_STATUS_SUCCESS;
            try
            {
                status = ISHGetVersion(ref version, defaultType);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return status;
        }
        public iss_status_code ISHGetCalibration_API(sc_sensor_luid sensor_luid,ref UInt32 data_size, byte[] calibration_data)
        {
            iss_status_code status = iss_status_code.ISS_STATUS_SUCCESS;
            try
            {
                status = ISHGetCalibration(sensor_luid,ref data_size, calibration_data, defaultType);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return status;
        }
        public iss_status_code ISHSetCalibration_API(sc_sensor_luid sensor_luid ,
            UInt32 data_size, byte[] calibration_data)
        {
            iss_status_code status = iss_status_code.ISS_STATUS_SUCCESS;
            try
            {
                status = ISHSetCalibration(sensor_luid, data_size, calibration_data, defaultType);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return status;
        }
        public iss_status_code ISHDataExchange_API(sc_sensor_luid sensor_luid,
            UInt16 in_data_size,
            Byte[] in_data,
            ref UInt16 out_data_size,
            byte[] out_data)
        {
            iss_status_code status = iss_status_code.ISS_STATUS_SUCCESS;
            try
            {
                status = ISHDataExchange(sensor_luid,
            in_data_size,
            in_data,
            ref out_data_size,
            out_data, defaultType);
            }
            catch (Exception ex)
            {
                throw new Exception(Utility.methodName() + " : " + ex.Message);
            }
            return status;
        }
        /// <summary>
        /// Fixed at 4000 and cannot be changed after construction.
        /// </summary>
        public UInt32 HECI_MAX_RESP_SIZE { get; } = 4000;
        /// <summary>
        /// Starts as ISSHeci, so every wrapper targets that transport until setHeciType(false) is
        /// called.
        /// </summary>
        private HeciType defaultType = HeciType.ISSHeci;
        public void setHeciType(bool bISSHeci)
        {
            if (bISSHeci)
                defaultType = HeciType.ISSHeci;
            else
                defaultType = HeciType.FDKDummyHeci;
        }
    }
}
