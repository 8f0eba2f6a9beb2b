/*
 * Builds the firmware list from a configured set of DLLs and loads the device DLL. Each firmware
 * DLL is probed with AssemblyName.GetAssemblyName. A .NET assembly is scanned by reflection for a
 * class implementing one of the IFirmwareInstall interfaces and wrapped in the matching managed
 * adapter, while a file that is not .NET is loaded as a native DLL through FirmwareC. Along the
 * way, haveStage is narrowed to record whether every loaded firmware can stage.
 */
using AdvLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IXVEVO
{
    public class Loader
    {
        /// <summary>
        /// Set at construction only and not reset by LoadFirmwareCollection. It is cleared by any
        /// class loaded through the oldest IFirmwareInstall interface and ANDed with each native
        /// DLL's haveStage; the 20 and 22 interfaces leave it as it is.
        /// </summary>
        public bool haveStage = true;
        public List<IFirmware> FirmwareCollection
        {
            get;
            private set;
        }
        public IDevice Device
        {
            get;
            private set;
        }

        public bool LoadDevice(DeviceDll path)
        {
            Global.Log.TraceIn();

            bool result = this.LoadDeviceCDll(path);

            Global.Log.TraceOut(result ? "True" : "False");
            return result;
        }

        public bool LoadFirmwareCollection(List<FirmwareDll> dlls)
        {
            Global.Log.TraceIn();

            // Replaces any earlier list, so entries from a previous call are dropped.
            this.FirmwareCollection = new List<IFirmware>();

            // A failure makes the result false but does not stop the loop, so the list keeps every
            // DLL that did load.
            bool error = false;
            foreach(var dll in dlls)
            {
                Global.Log.Verbose("Loading: {0}", dll.Path);

                try
                {
                    Global.Log.Verbose("Attempting to load as C#");
                    // Only a probe. It throws BadImageFormatException for a file with no .NET
                    // metadata, which sends the file to the native path below.
                    AssemblyName.GetAssemblyName(dll.Path);
                    if (!this.LoadCSharpDll(dll))
                    {
                        error = true;
                    }
                }
                catch(System.IO.FileNotFoundException)
                {
                    Global.Log.Error("File not found: {0}", dll.Path);
                    error = true;
                }
                catch(System.IO.FileLoadException)
                {
                    Global.Log.Error("Cannot load: {0}", dll.Path);
                    error = true;
                }
                catch(BadImageFormatException)
                {
                    Global.Log.Verbose("DLL is not .NET. Attempt to load a C/C++.");
                    if (!this.LoadCDll(dll))
                    {
                        error = true;
                    }
                }
            }

            Global.Log.TraceOut();
            return !error;
        }

        private bool LoadCSharpDll(FirmwareDll dll)
        {
            Global.Log.TraceIn();
            Assembly dllInterface = null;
            try
            {
                dllInterface = Assembly.LoadFile(dll.Path);
            }
            catch (Exception e)
            {
                Global.Log.Error("Could not load assembly: {0}", dll.Path);
                Global.LogException(e);
                Global.Log.TraceOut();
                return false;
            }
            if (dllInterface == null)
            {
                Global.Log.Error("Loaded assembly was null: {0}", dll.Path);
                Global.Log.TraceOut();
                return false;
            }

            // Count taken before scanning; success below means at least one wrapper was added from
            // this assembly.
            int loaded = this.FirmwareCollection.Count;
            try
            {
                // If GetTypes or creating an instance throws, the method returns false, but
                // wrappers already added from this assembly stay in the list.
                foreach (Type cls in dllInterface.GetTypes())
                {
                    // Sorting names in descending ordinal order puts IFirmwareInstall22 before
                    // IFirmwareInstall20 before IFirmwareInstall, because a prefix sorts before
                    // longer names. A class implementing several of them therefore gets the newest
                    // adapter, and the break after each match keeps it to one wrapper per class.
                    foreach (Type e in cls.GetInterfaces().OrderByDescending(i => i.Name, StringComparer.Ordinal))
                    {
                        if (e.Name.Equals("IFirmwareInstall"))
                        {
                            // An empty ClassName accepts every matching class. Otherwise, continue
                            // moves on to the class's next interface, which fails the same name
                            // check, so the whole class is skipped.
                            if (dll.ClassName.Length > 0 &&
                                dll.ClassName != cls.Name)
                            {
                                Global.Log.Verbose("Class name {0} does not match name from config {1}", cls.Name, dll.ClassName);
                                continue;
                            }
                            Global.Log.Verbose("Loading interface {0} from {1}", cls.Name, dll.Path);
                            // Activator.CreateInstance needs a public parameterless constructor;
                            // without one it throws, and the outer catch returns false.
                            var fis = Activator.CreateInstance(cls) as IFirmwareInstall;
                            this.FirmwareCollection.Add(new FirmwareCSharp(fis, dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate));
                            this.haveStage = false;
                            break;
                        }
                        else if (e.Name.Equals("IFirmwareInstall20"))
                        {
                            if (dll.ClassName.Length > 0 &&
                                dll.ClassName != cls.Name)
                            {
                                Global.Log.Verbose("Class name {0} does not match name from config {1}", cls.Name, dll.ClassName);
                                continue;
                            }
                            Global.Log.Verbose("Loading interface {0} from {1}", cls.Name, dll.Path);
                            var fis = Activator.CreateInstance(cls) as IFirmwareInstall20;
                            this.FirmwareCollection.Add(new FirmwareCSharp20(fis, dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate));
                            break;
                        }
                        else if (e.Name.Equals("IFirmwareInstall22"))
                        {
                            if (dll.ClassName.Length > 0 &&
                                dll.ClassName != cls.Name)
                            {
                                Global.Log.Verbose("Class name {0} does not match name from config {1}", cls.Name, dll.ClassName);
                                continue;
                            }
                            Global.Log.Verbose("Loading interface {0} from {1}", cls.Name, dll.Path);
                            var fis = Activator.CreateInstance(cls) as IFirmwareInstall22;
                            this.FirmwareCollection.Add(new FirmwareCSharp22(fis, dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate, pnpDeviceID: dll.PNPDeviceID));
                            break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Global.Log.Error("Exception caught");
                Global.LogException(e);
                Global.Log.TraceOut();
                return false;
            }
            if (this.FirmwareCollection.Count == loaded)
            {
                Global.Log.Error("No firmware class found in {0}", dll.Path);
                Global.Log.TraceOut();
                return false;
            }


            Global.Log.TraceOut();
            return true;
        }

        /// <summary>
        /// The instance is added only if Load succeeds. A failed one is dropped, and its finalizer
        /// frees whatever Load had acquired.
        /// </summary>
        private bool LoadCDll(FirmwareDll dll)
        {
            Global.Log.TraceIn();
            FirmwareC fi = new FirmwareC(dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate);
            if (fi.Load(dll.Path))
            {
                Global.Log.Verbose("Successfully loaded DLL. Adding to collection.");
                this.FirmwareCollection.Add(fi);
                Global.Log.TraceOut();
                this.haveStage &= fi.haveStage;
                return true;
            }
            Global.Log.Error("Could not load DLL.");
            Global.Log.TraceOut();
            return false;
        }

        /// <summary>
        /// Device is left unchanged when loading fails.
        /// </summary>
        private bool LoadDeviceCDll(DeviceDll path)
        {
            Global.Log.TraceIn();
            DeviceC dev = new DeviceC();
            if (dev.Load(path))
            {
                this.Device = dev;
                Global.Log.Verbose("Successfully loaded device DLL.");
                Global.Log.TraceOut();
                return true;
            }
            Global.Log.Error("Could not load DLL.");
            Global.Log.TraceOut();
            return false;
        }
    }
}
