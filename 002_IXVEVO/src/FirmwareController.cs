/*
 * Loads a firmware package's settings from two XML files in a package folder and exposes them as
 * properties, using WMI queries to decide which device and firmware DLLs apply to hardware that is
 * present. Load first parses the main config: package name, type and version, option flags, Device
 * entries matched against connected USB hubs, and Firmware entries. For RPOS packages, firmware
 * entries are matched against PnP entities, or against device IDs stored in the registry. It then
 * parses the second config, read from disk or from an embedded resource, for restriction flags,
 * using the Device block whose PID matches a DeviceDll built in the first phase. Load
 * reinitialises its lists on each call, so a later call replaces earlier results, and it returns
 * false on the first missing required node or on any exception.
 */
namespace IXVEVO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Xml;
#region Class Config
    /// <summary>
    /// Every property is set only by Load, so values are meaningful only after a call that returned
    /// true; a false return can leave some properties filled and others not.
    /// </summary>
    public class ConfigReader
    {
        /// <summary>
        /// Load matches the Type text case-insensitively against these four names; DOCK is the zero
        /// value, so a fresh instance whose Type text matches none of them reports DOCK.
        /// </summary>
        public enum TYPE { DOCK, BATTERY, DISPLAY, RPOS };
        /// <summary>
        /// Both file names are joined to the folder passed to Load; when the second file is absent,
        /// an embedded copy in the assembly is used instead.
        /// </summary>
        const string CONFIG_FILE_NAME = "ZALRARIOConfig.xml";
        const string SECOND_CONFIG_FILE_NAME = "ZALRARIODevice.xml";
        const string TOPLEVEL_NODE = "FirmwareCollectionPackage";
        const string NAME_NODE = "Name";
        const string TYPE_NODE = "Type";
        const string FIRMWARELIST_NODE = "Firmwares";
        const string FIRMWARE_NODE = "Firmware";
        const string PATH86_NODE = "Path86";
        const string PATH64_NODE = "Path64";
        const string OPTIONAL_NODE = "Optional";
        const string REQUIREVID_NODE = "RequireVID";
        const string REQUIREPID_NODE = "RequirePID";
        const string HWID_NODE = "HWID";
        const string DISPLAYNAME_NODE = "DisplayName";
        const string CLASS_NODE = "Class";
        const string DEVICELIST_NODE = "Devices";
        const string DEVICE_NODE = "Device";
        const string PACKAGEVERSION_NODE = "PackageVersion";
        const string FIRMWAREVERSION_NODE = "Version";
        const string FIRMWAREUPDATE_SHUTDOWN_UPDATE_NODE = "ShutdownUpdate";
        const string FIRMWAREUPDATE_UPDATE_VIA_UPDATE_NODE = "UpdateViaStage";

        const string PID_NODE = "PID";
        const string VID_NODE = "VID";
        const string UPGRADE_CODE_NODE = "UpgradeCode";
        const string INSTALL_TIME_NODE = "InstallTime";
        const string FORCE_ALLOWED_NODE = "ForceAllowed";
        const string RESET_ALLOWED_NODE = "ResetAllowed";
        const string SET_PACKAGE_ALLOWED_NODE = "SetPackageAllowed";
        const string HIDE_STAGE_RADIO_NODE = "HideStageRadio";
        const string POPUP_ALLOWED_NODE = "PopupAllowed";
        const string POPUP_MESSAGE_NODE = "PopupMessage";
        const string POWERBUTTOMSENSITIVITY_NODE = "PowerButtonSensitivity";
        const string DMCDISPLAYNAME_NODE = "DMCDisplayName";
        const string DMCVERSION_NODE = "DMCVersion";
        const string ALLOWEDVALUE_NODE = "AllowedValue";
        const string ALLOW_FIRMWARE_UPDATE_MODE_NODE = "AllowedFirmwareUpdateMode";
        const string DETECT_PLATFORM_FOR_UPDATE_MODE = "DetectPlatformForUpdateMode";
        /// <summary>
        /// Not an element name: Load compares it in lower case against a PnP entity's Caption to
        /// pick the interface that receives RPOS firmware when no HWID is given.
        /// </summary>
        const string VENDOR_INTERFACE_NODE = "Vendor Interface";

        public string PackageName { get; private set; }
        public TYPE PackageType { get; private set; }
        public Version PackageVersion { get; private set; }
        public string UpgradeCode { get; private set; }
        /// <summary>
        /// Kept as the raw text of InstallTime with no parsing; "&lt;UNKNOWN&gt;" when the node is
        /// absent.
        /// </summary>
        public string InstallTimeMinutes { get; private set; }
        public List<FirmwareDll> FirmwareDlls { get; private set; }
        /// <summary>
        /// These three lists are filled independently per Device node, so their indexes only line
        /// up when every Device node has a path, a PID and a VID.
        /// </summary>
        public List<string> DevicePath { get; private set; }
        public List<string> DeviceVID { get; private set; }
        public List<string> DevicePID { get; private set; }
        /// <summary>
        /// Holds only devices whose VID/PID query found a connected hub; the second phase of Load
        /// reads it to choose the restriction block.
        /// </summary>
        public List<DeviceDll> DeviceDlls { get; private set; }
        public bool ForceAllowed { get; private set; }
        public bool ResetAllowed { get; private set; }
        public bool SetPackageAllowed { get; private set; }
        public bool HideStagOption { get; private set; }
        public bool AllowedFirmwareUpdateMode { get; private set; }
        public bool DetectPlatformForUpdateMode { get; private set; }
        public bool PopupAllowed { get; private set; }
        public string PopupMessage { get; private set; }
        public string DMCDisplayName { get; private set; }
        public string DMCVersion { get; private set; }
        public string AllowedValue { get; private set; }
        /// <summary>
        /// Assigned only while processing firmware entries of an RPOS package; for other package
        /// types it keeps its previous value, which is null on a fresh instance.
        /// </summary>
        public HPFirmwareWinRegistry WinRegistry { get; private set; }

        /// <summary>
        /// Reads a configuration file
        /// </summary>
        /// <param name="path">The path to the configuration xml</param>
        /// <returns>True on success, false on failure</returns>
        public bool Load(string path, bool relaunch = false)
        {
            // Two try blocks run in order: the first parses the main config, and the second reads
            // restrictions that depend on DeviceDlls built by the first, so the phases can't be
            // swapped.
            Global.Log.TraceIn();
            try
            {
                // Reinitialising the lists stops a repeated Load from accumulating entries;
                // PopupMessage and the PowerButtonSensitivity values, however, are assigned only
                // when their nodes exist and otherwise keep earlier values.
                FirmwareDlls = new List<FirmwareDll>();
                DeviceDlls = new List<DeviceDll>();
                ResetAllowed = true;
                SetPackageAllowed = true;
                HideStagOption = true;
                AllowedFirmwareUpdateMode = false;
                DetectPlatformForUpdateMode = false;

                Global.Log.Verbose("Loading configuration file {0}", path);
                XmlDocument doc = new XmlDocument();
                // With no resolver the document doesn't fetch external DTDs or entities referenced
                // by the file.
                doc.XmlResolver = null;
                // The path argument is a folder; for example "pkg" under working directory
                // "C:\work" becomes "C:\work\pkg\ZALRARIOConfig.xml".
                var absPath = Path.GetFullPath(Path.Combine(path, CONFIG_FILE_NAME));
                Global.Log.Verbose("Absolute path: {0}", absPath);
                doc.Load(absPath);

                // An unprefixed XPath name evaluated on the document node, so the root element
                // itself must be FirmwareCollectionPackage.
                XmlNode topNode = doc.SelectSingleNode(TOPLEVEL_NODE);
                if (topNode == null)
                {
                    Global.Log.Error("Top level node not found in xml: FirmwareCollectionPackage");
                    Global.Log.TraceOut("false");
                    return false;
                }

                XmlNode nameNode = topNode.SelectSingleNode(NAME_NODE);
                if (nameNode == null)
                {
                    Global.Log.Error("Name node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }
                PackageName = nameNode.InnerText;
                Global.Log.Verbose("Name={0}", PackageName);

                // Get PackageType. After v1.5, there will be new package type RPOS introduced
                // If device dll is not separated, then RPOS type is not required in package xml.
                XmlNode typeNode = topNode.SelectSingleNode(TYPE_NODE);
                if (typeNode == null)
                {
                    Global.Log.Error("Type node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }

                // Lowercasing lets "Dock" or "DOCK" match; any other text is accepted without
                // error and leaves PackageType unchanged.
                if (typeNode.InnerText.ToLower().Equals("dock"))
                    this.PackageType = TYPE.DOCK;
                else if (typeNode.InnerText.ToLower().Equals("battery"))
                    this.PackageType = TYPE.BATTERY;
                else if (typeNode.InnerText.ToLower().Equals("display"))
                    this.PackageType = TYPE.DISPLAY;
                else if (typeNode.InnerText.ToLower().Equals("rpos"))
                    this.PackageType = TYPE.RPOS;
                Global.Log.Verbose("Type={0}", PackageType);

                var packageVersionNode = topNode.SelectSingleNode(PACKAGEVERSION_NODE);
                if (packageVersionNode == null)
                {
                    Global.Log.Error("PackageVersion node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }
                try
                {
                    PackageVersion = new Version(packageVersionNode.InnerText);
                }
                catch (Exception)
                {
                    Global.Log.Error("PackageVersion node not valid");
                    Global.Log.TraceOut("false");
                    return false;
                }
                Global.Log.Verbose("PackageVersion={0}", PackageVersion);

                // Optional; an absent node yields an empty string rather than null.
                var upgradeCodeNode = topNode.SelectSingleNode(UPGRADE_CODE_NODE);
                if (upgradeCodeNode == null)
                {
                    Global.Log.Verbose("Upgrade Code node not found in xml");
                    UpgradeCode = "";
                }
                else
                {
                    UpgradeCode = upgradeCodeNode.InnerText;
                    Global.Log.Verbose("UpgradeCode={0}", UpgradeCode);
                }

                var installTimeNode = topNode.SelectSingleNode(INSTALL_TIME_NODE);
                if (installTimeNode == null)
                {
                    Global.Log.Verbose("Install Time node not found in xml");
                    InstallTimeMinutes = "<UNKNOWN>";
                }
                else
                {
                    InstallTimeMinutes = installTimeNode.InnerText;
                    Global.Log.Verbose("InstallTime={0}", InstallTimeMinutes);
                }

                var forceEnableNode = topNode.SelectSingleNode(FORCE_ALLOWED_NODE);
                // Defaults to true; only the text "false" in any case disables force, so "no" or
                // "0" still leave it allowed.
                if (forceEnableNode != null && forceEnableNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                {
                    Global.Log.Verbose("Force not allowed.");
                    ForceAllowed = false;
                }
                else
                {
                    ForceAllowed = true;
                }

                var popupEnableNode = topNode.SelectSingleNode(POPUP_ALLOWED_NODE);
                // The reverse default of ForceAllowed: only the text "true" in any case enables
                // the popup.
                if (popupEnableNode != null && popupEnableNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    Global.Log.Verbose("Popup allowed.");
                    PopupAllowed = true;
                }
                else
                {
                    PopupAllowed = false;
                }

                var popupMessageNode = topNode.SelectSingleNode(POPUP_MESSAGE_NODE);
                if (popupMessageNode != null)
                {
                    PopupMessage = popupMessageNode.InnerText;
                }


                // After v1.5, add the register keys DMCDisplayName, DMCVersion, AllowedValue to restrict the user setting batter PowerButtonSensitivity level
                XmlNode powerButtonSensitivityNode = topNode.SelectSingleNode(POWERBUTTOMSENSITIVITY_NODE);
                if (powerButtonSensitivityNode != null)
                {
                    // All three child nodes are read once the parent exists; a missing child makes
                    // SelectSingleNode return null, the InnerText access throws, and the outer
                    // catch returns false.
                    DMCDisplayName = powerButtonSensitivityNode.SelectSingleNode(DMCDISPLAYNAME_NODE).InnerText;
                    DMCVersion = powerButtonSensitivityNode.SelectSingleNode(DMCVERSION_NODE).InnerText;
                    AllowedValue = powerButtonSensitivityNode.SelectSingleNode(ALLOWEDVALUE_NODE).InnerText;
                }

                DevicePath = new List<string>();
                DevicePID = new List<string>();
                DeviceVID = new List<string>();
                // Device nodes are taken as direct children of the top-level node.
                XmlNodeList devNodes = topNode.SelectNodes(DEVICE_NODE);

                // Each WMI enumeration runs once here and is reused in the loops below: hubs for
                // matching device DLLs, PnP entities for matching RPOS firmware.
                List<DeviceConnection.USBDeviceInfo> usbDevices = DeviceConnection.GetUSBDevices(false);
                List<DeviceConnection.USBDeviceInfo> usbHubs = DeviceConnection.GetUSBDevices(true);

                foreach (XmlNode devNode in devNodes)
                {
                    string devDllPath = "";
                    string devVid = "";
                    string devPid = "";

                    if (devNode != null)
                    {
                        // Get dll path information
                        var pathNode2 = devNode.SelectSingleNode(Environment.Is64BitProcess ? PATH64_NODE : PATH86_NODE);
                        if (pathNode2 != null)
                        {
                            Global.Log.Verbose("Device DLL relative path listed in xml: {0}", pathNode2.InnerText);
                            // Relative paths resolve against the package folder, e.g. "dev\d.dll"
                            // with folder "C:\pkg" gives "C:\pkg\dev\d.dll".
                            devDllPath = Path.GetFullPath(Path.Combine(path, pathNode2.InnerText));
                            DevicePath.Add(devDllPath);
                            Global.Log.Verbose("Full device DLL path: {0}", devDllPath);
                        }
                        else
                            Global.Log.Verbose("Device node contained no path node.");

                        // Get new device PID value from dev node
                        var pidNode = devNode.SelectSingleNode(PID_NODE);
                        if (pidNode != null)
                        {
                            Global.Log.Verbose("Device PID: {0}", pidNode.InnerText);
                            devPid = pidNode.InnerText;
                            DevicePID.Add(devPid);
                        }
                        else
                            Global.Log.Verbose("Device node contained no PID node.");

                        // Get new device VID value from dev node
                        var vidNode = devNode.SelectSingleNode(VID_NODE);
                        if (vidNode != null)
                        {
                            Global.Log.Verbose("Device VID: {0}", vidNode.InnerText);
                            devVid = vidNode.InnerText;
                            DeviceVID.Add(devVid);
                        }
                        else
                            Global.Log.Verbose("Device node contained no VID node.");

                        // A missing VID or PID leaves an empty string in the LIKE pattern, such as
                        // '%VID_%', which matches any value; each connected hub whose DeviceID
                        // contains "PID_<pid>" in any case then adds a DeviceDll, so two units
                        // with the same PID give two entries, and the DLL path is empty when the
                        // node had none.
                        if (DeviceConnection.IsUSBDeviceConnected(devVid, devPid))
                        {
                            foreach (var dev in usbHubs)
                            {
                                if (dev.DeviceID.ToLower().Contains(("PID_" + devPid).ToLower()))
                                {
                                    DeviceDlls.Add(new DeviceDll(devDllPath, devVid, devPid, dev.PnpDeviceID));
                                }
                            }
                        }
                    }
                    else
                        Global.Log.Verbose("No device node found.");
                }

                // The Firmwares list is required and must contain at least one Firmware child, or
                // Load fails.
                var firmwareListNode = topNode.SelectSingleNode(FIRMWARELIST_NODE);
                if (firmwareListNode == null)
                {
                    Global.Log.Error("Firmware list node not found in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }

                XmlNodeList firmNodeList = firmwareListNode.SelectNodes(FIRMWARE_NODE);
                if (firmNodeList.Count == 0)
                {
                    Global.Log.Error("No firmwares listed in xml");
                    Global.Log.TraceOut("false");
                    return false;
                }
                
                foreach (XmlNode firmNode in firmNodeList)
                {
                    var pathNode = firmNode.SelectSingleNode(Environment.Is64BitProcess ? PATH64_NODE : PATH86_NODE);
                    var versNode = firmNode.SelectSingleNode(FIRMWAREVERSION_NODE);
                    
                    // A single Firmware entry lacking the bitness-specific path or Version fails
                    // the whole Load, not only that entry.
                    if (pathNode == null || versNode == null)
                    {
                        Global.Log.Error("There is an invalid firmware node in XML");
                        Global.Log.TraceOut("false");
                        return false;
                    }

                    Global.Log.Verbose("Relative path listed in xml: {0}", pathNode.InnerText);
                    // http://stackoverflow.com/questions/1387769/converting-an-absolute-path-to-relative-path-in-asp-net
                    // If there is the indirectory and the path with a back slash at the end, Path.Combine produces the wrong path
                    // Here is not the fix for the combination of directory and relative path with a back slash at the end, 
                    // Because relative path should never end up with back slash. Instead, it should should end up with *.dll. which is optional
                    string absolutePath = Path.GetFullPath(Path.Combine(path, pathNode.InnerText)); 
                    Global.Log.Verbose("Adding full path: {0}", absolutePath);

                    Global.Log.Verbose("Version listed in xml: {0}", versNode.InnerText);
                    // A version that can't be parsed is only logged; the entry is still added with
                    // the default FirmwareVersion.
                    FirmwareVersion firmVersion = new FirmwareVersion();
                    try
                    {
                        firmVersion = new FirmwareVersion(versNode.InnerText);
                    }
                    catch (Exception)
                    {
                        Global.Log.Error("Firmware version listed in xml is invalid");
                    }

                    bool firmOptional = false;
                    XmlNode optNode = firmNode.SelectSingleNode(OPTIONAL_NODE);
                    if (optNode != null)
                    {
                        if (optNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        {
                            firmOptional = true;
                            Global.Log.Verbose("Optional specified");
                        }
                    }
                    
                    string firmClass = "";
                    XmlNode clsNode = firmNode.SelectSingleNode(CLASS_NODE);
                    if (clsNode != null)
                    {
                        firmClass = clsNode.InnerText;
                        Global.Log.Verbose("Interface specified: {0}", firmClass);
                    }

                    string firmDisplayname = "";
                    XmlNode disNode = firmNode.SelectSingleNode(DISPLAYNAME_NODE);
                    if (disNode != null)
                    {
                        firmDisplayname = disNode.InnerText;
                        Global.Log.Verbose("Display name specified: {0}", firmDisplayname);
                    }

                    bool firmShutdownupdate = false;
                    // ShutdownUpdate is read first, and UpdateViaStage only when ShutdownUpdate is
                    // absent; whichever is found enables the flag only if its text is "true" in
                    // any case.
                    XmlNode shutNode = firmNode.SelectSingleNode(FIRMWAREUPDATE_SHUTDOWN_UPDATE_NODE);
					//To supports dispay firmware update, new xml node was introduced(its name is UpdateViaStage).To be compatiable 
					//with old Run On Donor firmware packages, below steps firstly check UpdateViaStage node, secondly ShutdownUpdate node. 
					if (shutNode == null)
                        shutNode = firmNode.SelectSingleNode(FIRMWAREUPDATE_UPDATE_VIA_UPDATE_NODE);

                    if (shutNode != null)
                    {
                        if (shutNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                        {
                            firmShutdownupdate = true;
                            Global.Log.Verbose("ShutdownUpdate specified");
                        }
                    }

                    // The main purpose to introduce HWID is screen based on serial communication, which HWID will be incorporated to enumerate the device
                    if (PackageType != TYPE.RPOS)
                        FirmwareDlls.Add(new FirmwareDll(absolutePath, firmOptional, firmClass, firmDisplayname, firmVersion, firmShutdownupdate));
                    else // package type is rpos, we will check the IWinKeyDevice associated devices are connected
                    {
                        // Read configuration file to make sure listed VID and PID only
                        string firmReqVid = "03F0";
                        // RequireVID replaces the default VID string, while RequirePID and HWID
                        // default to empty.
                        string firmReqPid = "";
                        string firmHwid = "";


                        var reqVidNode = firmNode.SelectSingleNode(REQUIREVID_NODE);
                        if (reqVidNode != null)
                        {
                            firmReqVid = reqVidNode.InnerText;
                        }

                        var reqPidNode = firmNode.SelectSingleNode(REQUIREPID_NODE);
                        if (reqPidNode != null)
                        {
                            firmReqPid = reqPidNode.InnerText;
                        }

                        var hwIdNode = firmNode.SelectSingleNode(HWID_NODE);
                        if (hwIdNode != null)
                        {
                            firmHwid = hwIdNode.InnerText;
                        }

						// To get the installed device even the device is not connected
						// Read registry to get Installed Dock's Product ID
						WinRegistry = new HPFirmwareWinRegistry(); // Launch Registry class to get Persistent registry
						// The registry subkey is named after the package, and its InstalledDock
						// value holds device IDs separated by ';'.
						string strkeyName = PackageName;
						WinRegistry.SwitchToSubKey(strkeyName);

                        // An empty InstalledDock splits into one empty string, which matches
                        // nothing: it contains neither a non-empty HWID nor "mi_01".
                        string[] PIDArray = WinRegistry.InstalledDock.Split(';');

						//After reboot, FI need to retrieve device PID from registry
						if ((WinRegistry.UpdateFirmwareAutoShutdown & WinRegistry.SHUTDOWN_UPDATE_BIT) == WinRegistry.SHUTDOWN_UPDATE_BIT && relaunch)
						{
							foreach (var pid in PIDArray)
							{
                                // First try to find device via HWID(serial dock) if exists
                                // otherwise, find device via PID(legacy dock)
                                bool devExist;
                                if (!string.IsNullOrEmpty(firmHwid))
                                {
                                    // A non-empty HWID takes precedence and is matched as a
                                    // case-insensitive substring of the stored ID.
                                    devExist = pid.IndexOf(firmHwid, StringComparison.InvariantCultureIgnoreCase) >= 0;
                                }
                                else
                                {
                                    // Without HWID both "pid_<pid>" and "mi_01" must appear, e.g.
                                    // "usb\vid_1111&pid_2222&mi_01\x" matches RequirePID "2222"
                                    // while the same ID without "&mi_01" does not.
                                    devExist = (pid.ToLower().Contains(("PID_" + firmReqPid).ToLower()) && pid.ToLower().Contains("mi_01"));
                                }
								if (devExist)
									FirmwareDlls.Add(new FirmwareDll(absolutePath, firmOptional, firmClass, firmDisplayname, firmVersion, firmShutdownupdate, pid));
							}
						}
						else
						{
							//Firstly detect whether the eligible device connected.
							if (DeviceConnection.IsUSBDeviceConnected(firmReqVid, firmReqPid))
							{
								//Then specifies the firmware dll to the connected device
								foreach (var dev in usbDevices)
								{
                                    bool devExist;
                                    if (!string.IsNullOrEmpty(firmHwid))
                                    {
                                        devExist = dev.DeviceID.IndexOf(firmHwid, StringComparison.InvariantCultureIgnoreCase) >= 0;
                                    }
                                    else
                                    {
                                        // Without HWID an entity needs the PID in its DeviceID and
                                        // "vendor interface" in its Caption, both compared in
                                        // lower case.
                                        devExist = (dev.DeviceID.ToLower().Contains(("PID_" + firmReqPid).ToLower()) &&
                                        dev.Caption.ToLower().Contains(VENDOR_INTERFACE_NODE.ToLower()));
                                    }
									if (devExist)
                                    {
										var tmp = @"\\?\" + (dev.DeviceID + @"\").ToLower().Replace(@"\", "#");
										FirmwareDlls.Add(new FirmwareDll(absolutePath, firmOptional, firmClass, firmDisplayname, firmVersion, firmShutdownupdate, tmp));
									}
								}
                            }
						}
					}
                }
            }
            catch (Exception ex)
            {
                // Catches anything from the first phase, including XML load errors, WMI failures
                // and registry access, so the restriction phase is skipped.
                Global.Log.Error("Caught exception");
                Global.LogException(ex);
                Global.Log.TraceOut("false");
                return false;
            }

            // Below code is to read Second Config file to get restriction
            try
            {
                Global.Log.Verbose("Loading second configuration file {0}", path);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                var absPath = Path.GetFullPath(Path.Combine(path, SECOND_CONFIG_FILE_NAME));
                Global.Log.Verbose("Absolute path: {0}", absPath);
                
                // When the file is absent, the resource named with the namespace prefix is read
                // from the executing assembly; if that resource is missing, the null stream makes
                // StreamReader throw, and the catch below returns false.
                if (!File.Exists(absPath))
                {
                    Global.Log.Warning("Second config file is not existed!");
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string resourceName = "IXVEVO.ZALRARIODevice.xml";

                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string result = reader.ReadToEnd();
                            doc.LoadXml(result);
                        }
                    }
                }
                else
                {
                    doc.Load(absPath);
                }

                // Get those restrictions from the xml
                ResetAllowed = true;
                SetPackageAllowed = true;
                HideStagOption = true;
                XmlNode topNode = doc.SelectSingleNode(TOPLEVEL_NODE);
                if (topNode == null)
                {
                    Global.Log.Error("Top level node not found in xml: FirmwareCollectionPackage");
                    Global.Log.TraceOut("false");
                    return false;
                }
                // Device nodes are checked in document order, and the first one whose PID text
                // equals, case-sensitively, a PID in DeviceDlls wins; the inner break leaves the
                // DeviceDlls loop and the outer one stops the scan.
                XmlNodeList devNodes = topNode.SelectNodes(DEVICE_NODE);
                XmlNode devMatched = null;
                foreach (XmlNode devNode in devNodes)
                {
                    string devPid = "";
                    if (devNode == null)
                    {
                        Global.Log.Warning("No device node found in second config.");
                    }
                    else
                    {
                        // Get new device PID value from dev node
                        var pidNode = devNode.SelectSingleNode(PID_NODE);
                        if (pidNode == null)
                        {
                            Global.Log.Warning("Device node contained no PID node.");
                        }
                        else
                        {
                            Global.Log.Information("Device PID: {0}", pidNode.InnerText);
                            devPid = pidNode.InnerText;
                            foreach (DeviceDll dev in DeviceDlls)
                            {
                                if (dev.DevicePID.Equals(devPid))
                                {
                                    devMatched = devNode;
                                    break;
                                }
                            }
                            if (devMatched!=null)
                            {
                                break;
                            }
                        }
                    }
                }
                // Falling back to the top-level node makes its flags the defaults; flags are read
                // only from the chosen block, never merged with the top level.
                if ( devMatched == null ) // if there is no PID matched, we get the default one without special PID
                {
                    devMatched = topNode;
                }
                if (devMatched!= null)
                {
                    var resetAllowedNode = devMatched.SelectSingleNode(RESET_ALLOWED_NODE);
                    // Reset, SetPackage and HideStage are turned off only by "false"; the two
                    // update-mode flags below are turned on only by "true".
                    if (resetAllowedNode != null && resetAllowedNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("Reset not allowed.");
                        ResetAllowed = false;
                    }

                    var setPackageAllowedNode = devMatched.SelectSingleNode(SET_PACKAGE_ALLOWED_NODE);
                    if (setPackageAllowedNode != null && setPackageAllowedNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("Set packagenot not allowed.");
                        SetPackageAllowed = false;
                    }

                    var HideStagRadioNode = devMatched.SelectSingleNode(HIDE_STAGE_RADIO_NODE);
                    if (HideStagRadioNode != null && HideStagRadioNode.InnerText.Equals("false", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("Not Hide Stage Radio");
                        HideStagOption = false;
                    }
                    var FirmwareUpdateModeNode = devMatched.SelectSingleNode(ALLOW_FIRMWARE_UPDATE_MODE_NODE);
                    if (FirmwareUpdateModeNode != null && FirmwareUpdateModeNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("No Firmware Update Mode Node");
                        AllowedFirmwareUpdateMode = true;
                    }
                    var DetectPlatFormForUpdateModeNode = devMatched.SelectSingleNode(DETECT_PLATFORM_FOR_UPDATE_MODE);
                    if (DetectPlatFormForUpdateModeNode != null && DetectPlatFormForUpdateModeNode.InnerText.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.Log.Information("No Detect Platform For Update Mode Node");
                        DetectPlatformForUpdateMode = true;
                    }
                }
                else 
                {
                    Global.Log.Warning("No PID of device node matched in second config.");
                }
            }


            catch (Exception ex)
            {
                Global.Log.Error("Caught exception");
                Global.LogException(ex);
                Global.Log.TraceOut("false");
                return false;
            }

            // Reached only when both phases finished without returning early or throwing.
            Global.Log.TraceOut("true");
            return true;
        }
    }
    #endregion


    #region Class DeviceConnection
    /// <summary>
    /// Static WMI helpers that Load uses to check whether a VID/PID is present and to list device
    /// IDs and captions.
    /// </summary>
    public class DeviceConnection
    {
        /// <summary>
        /// Snapshot of three string properties of one WMI object, taken at query time.
        /// </summary>
        public class USBDeviceInfo
        {
            public USBDeviceInfo(string deviceID, string pnpDeviceID, string caption)
            {
                this.DeviceID = deviceID;
                this.PnpDeviceID = pnpDeviceID;
                this.Caption = caption;
            }
            public string DeviceID { get; private set; }
            public string PnpDeviceID { get; private set; }

            public string Caption { get; private set; }
        }
        /// <summary>
        /// The LIKE patterns match substrings of PnPDeviceId, so vid "1111" and pid "22" would also
        /// match an ID containing "PID_223"; the loop runs timeoutSeconds + 1 queries with
        /// one-second sleeps between them, e.g. 3 gives up to four queries over about three
        /// seconds.
        /// </summary>
        public static bool IsUSBDeviceConnected(string vid, string pid, int timeoutSeconds = 0)
        {
            Global.Log.TraceIn();
            string wmiQuery = string.Format(
                @"SELECT * FROM Win32_USBHub where PnPDeviceId LIKE '%VID_{0}%' AND PnpDeviceId LIKE '%PID_{1}%' ", EscapeWql(vid), EscapeWql(pid));
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", wmiQuery);
            
            for (int i = 0; i < timeoutSeconds + 1; i++) //no timeout results in 1 iteration
            {
                if (i != 0) //no sleep for first iteration
                {
                    System.Threading.Thread.Sleep(1000);
                }

                using ManagementObjectCollection collection = searcher.Get();
                // Each pass reruns the query for a fresh collection, which is disposed at the end
                // of that pass.
                if (collection != null && collection.Count > 0)
                {
                    Global.Log.TraceOut();
                    return true;
                }
            }
            
            Global.Log.TraceOut();
            return false;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the other order the backslash
        /// added for a quote would be doubled too. "a'b" becomes "a\'b", and null passes through,
        /// which string.Format renders as empty.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
                return null;
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// Queries for USB devices on the system
        /// </summary>
        /// <returns>List of found USB devices</returns>
        public static List<USBDeviceInfo> GetUSBDevices(bool listhub=false)
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            // Win32_PnPEntity returns every Plug and Play entity, not only USB ones, so callers
            // filter by ID or caption themselves.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From " + (listhub ? "Win32_USBHub" : "Win32_PnPEntity")))
            {
                ManagementObjectCollection collection = searcher.Get();

                foreach (ManagementObject hub in collection)
                {
                    // Each property is cast to string, so a property WMI reports as null gives a
                    // null field.
                    devices.Add(new USBDeviceInfo(
                    (string)hub.GetPropertyValue("DeviceID"),
                    (string)hub.GetPropertyValue("PNPDeviceID"),
                    (string)hub.GetPropertyValue("Caption")
                    ));
                }
                
                // The collection is disposed explicitly after enumeration; the searcher is
                // disposed by the using block.
                collection.Dispose();
            }

            return devices;
        }
    }
    #endregion
}
