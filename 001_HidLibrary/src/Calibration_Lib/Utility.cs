/*
 * Static helpers for the calling method's name, this assembly's folder and WPF design-mode
 * detection.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.ComponentModel; // DesignerProperties

namespace Calibration_Lib
{
    public class Utility
    {
        /// <summary>
        /// Returns Current Method Name
        /// </summary>

        public static string methodName()
        {
            // Frame 1 is the caller of methodName, so the result names the caller, such as
            // "RangeFinder.run():".
            StackTrace st = new StackTrace();
            MethodBase mb = st.GetFrame(1).GetMethod();

            string methodName = mb.Name;
            string ClassName = mb.ReflectedType.Name;
            return String.Format("{0}.{1}():", ClassName, methodName);

        }

        /// <summary>
        /// Gets the directory of the executing assembly
        /// </summary>
        public static string installDir()
        {
            // The assembly holding this code, which may not be the running executable.
            string strPath = Assembly.GetExecutingAssembly().Location;

            // Get the directory part of the path 
            string directory = Path.GetDirectoryName(strPath);

            return directory;
        }

        public static bool IsInDesignerMode
        {
            // Designers override this property's default to true, so it reads false at run time.
            get { return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue; }
        }

    }
}
