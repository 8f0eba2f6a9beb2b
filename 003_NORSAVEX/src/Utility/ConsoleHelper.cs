/*
 * Attaches to the parent process's console on the first WriteLine and keeps the outcome in a
 * static flag, so later writes skip the attach. Close detaches, and clears the flag only when
 * FreeConsole succeeds.
 */
using System;
using System.Runtime.InteropServices;

namespace NORSAVEX.Utility
{
    /// <summary>Writes to the console of the process that started the tool (a WPF program has none).</summary>
    public static class ConsoleHelper
    {
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        private static bool _attached;

        public static void WriteLine(string message)
        {
            if (!_attached)
                _attached = AttachConsole(ATTACH_PARENT_PROCESS);
            Console.WriteLine(message);
        }

        public static void Close()
        {
            if (_attached)
                _attached = !FreeConsole();
        }
    }
}
