using System.Diagnostics;

namespace NORSAVEX.Utility
{
    /// <summary>
    /// What the build is: IsDebug in a DEBUG build (no package file check), IsUnitTest in a
    /// UNIT_TEST build (the UI without hardware).
    /// </summary>
    public class DebugerConditional
    {
        public static DebugerConditional Current { get; } = new DebugerConditional();

        public bool IsDebug { get; private set; }

        public bool IsUnitTest { get; private set; }

        private DebugerConditional()
        {
            SetDebug();
            SetUnitTest();
        }

        [Conditional("DEBUG")]
        private void SetDebug() => IsDebug = true;

        [Conditional("UNIT_TEST")]
        private void SetUnitTest() => IsUnitTest = true;
    }
}
