using System;
using System.Runtime.InteropServices;

namespace Calibration_Lib
{
    /// <summary>
    /// The COMBO sensor in DFU mode: DfuSe commands (set the address pointer, leave DFU mode) and
    /// uploads of its memory, over the DFU device library.
    /// </summary>
    public class DFU_API
    {
        public enum OPERATION
        {
            SET_ADDRESS,
            LEAVE_DFU
        }

        private const byte DFUSE_SET_ADDRESS = 0x21;
        private const ushort FIRST_DATA_BLOCK = 2;

        [DllImport("DfuDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DFU_Open(out IntPtr handle);
        [DllImport("DfuDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DFU_Download(IntPtr handle, UInt16 block, byte[] data, UInt32 length);
        [DllImport("DfuDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DFU_Upload(IntPtr handle, UInt16 block, [Out] byte[] data, UInt32 length);
        [DllImport("DfuDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern int DFU_Close(IntPtr handle);

        private IntPtr m_handle = IntPtr.Zero;

        /// <summary>Bytes moved by one upload.</summary>
        public int BlockSize { get; } = 2048;

        /// <summary>Opens the device in DFU mode; IntPtr.Zero when there is none.</summary>
        public IntPtr OpenDFU()
        {
            if (DFU_Open(out m_handle) != 0)
                m_handle = IntPtr.Zero;
            return m_handle;
        }

        public int Operate(OPERATION operation, UInt32 address)
        {
            if (operation == OPERATION.SET_ADDRESS)
            {
                byte[] command = { DFUSE_SET_ADDRESS, (byte)address, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24) };
                return DFU_Download(m_handle, 0, command, (UInt32)command.Length);
            }
            return DFU_Download(m_handle, 0, new byte[0], 0);
        }

        /// <summary>Fills buf from the address pointer on, one block at a time.</summary>
        public int GetCalData(byte[] buf)
        {
            byte[] block = new byte[BlockSize];
            for (int n = 0; n * BlockSize < buf.Length; n++)
            {
                int status = DFU_Upload(m_handle, (UInt16)(FIRST_DATA_BLOCK + n), block, (UInt32)BlockSize);
                if (status != 0)
                    return status;
                Array.Copy(block, 0, buf, n * BlockSize, Math.Min(BlockSize, buf.Length - n * BlockSize));
            }
            return 0;
        }

        public void CloseDFU()
        {
            DFU_Close(m_handle);
            m_handle = IntPtr.Zero;
        }
    }
}
