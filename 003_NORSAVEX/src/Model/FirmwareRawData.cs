/*
 * Defines the XML-bound configuration model for firmware packages. XmlSerializer fills these
 * classes from the elements named in the attributes, writing raw text into string-typed shadow
 * properties whose setters parse it into the typed values marked XmlIgnore. Constructors set
 * defaults that survive when an element is absent, and failed parses leave nulls or defaults that
 * the CheckValid methods then reject. Validation cascades: PackageInfoRawData checks its
 * DeviceInfo, which walks its HubInfo entries, and then its HWCombinationID entries, while
 * FirmwareCollectionPackageRawData checks each FirmwareRawData. Each check logs a warning for
 * every fault and reports a localized message through an out parameter, returning true only when
 * that message stays empty.
 */
using NORSAVEX.Utility;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Wraps the single LimitedUpdate element found inside LimitedUpdatedTbl;
    /// FirmwareCollectionPackageRawData exposes it as LimitedUpdatedData.
    /// </summary>
    [XmlType("LimitedUpdatedTbl")]
    public class LimitedUpdatedConfigRawData
    {
        [XmlElement(ElementName = "LimitedUpdate")]
        public LimitedUpdateRawData LimitedUpdate { get; set; }
    }

    [XmlType("LimitedUpdate")]
    public class LimitedUpdateRawData
    {
        /// <summary>
        /// Parsed form of the Value element, filled only through CombinationIDString, whose setter
        /// runs ParseNumber on the raw text.
        /// </summary>
        [XmlIgnore]
        public int CombinationID { get; private set; }

        [XmlElement(ElementName = "Value")]
        public string CombinationIDString
        {
            get { return CombinationID.ToString(); }
            set { CombinationID = value.ParseNumber(); }
        }

        [XmlIgnore]
        public Version InstalledPackageVersion { get; private set; }

        [XmlElement(ElementName = "PreVer")]
        public string InstalledPackageVersionString
        {
            get { return InstalledPackageVersion.ToString(); }
            set
            {
                // Version.TryParse leaves the out value null on failure, so malformed or
                // single-component text such as "3" yields a null version that IsValid rejects,
                // while "1.2.3" parses to 1.2.3.
                System.Version.TryParse(value, out Version installedVersion);
                InstalledPackageVersion = installedVersion;
            }
        }

        [XmlIgnore]
        public Version AllowVersion { get; private set; }

        [XmlElement(ElementName = "AllowVer")]
        public string AllowVersionString
        {
            get { return AllowVersion.ToString(); }
            set
            {
                System.Version.TryParse(value, out Version allowVersion);
                AllowVersion = allowVersion;
            }
        }

        /// <summary>
        /// True only when CombinationID is non-negative and both PreVer and AllowVer parsed; a
        /// missing element leaves its version null because its setter never runs.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (CombinationID < 0) 
                    return false;
                
                return !(AllowVersion == null || InstalledPackageVersion == null);
            }
        }
    }

    /// <summary>
    /// Root type for a PackageInfo document; constructor defaults apply to any element the XML
    /// omits, because XmlSerializer constructs the object before calling setters.
    /// </summary>
    [XmlRoot("PackageInfo")]
    public class PackageInfoRawData
    {
        [XmlIgnore]
        public Version PackageVersion { get; private set; }

        [XmlIgnore]
        public bool HideStageRadio { get; set; }

        [XmlElement(ElementName = "HideStageRadio")]
        public string HideStageRadioString
        {
            get { return HideStageRadio.ToString(); }
            set
            {
                // Text that bool.TryParse rejects, such as "1" or "yes", forces true instead of
                // keeping the current value; only "true" or "false" in any letter case are
                // accepted.
                if (bool.TryParse(value, out bool hideStageRadio))
                {
                    HideStageRadio = hideStageRadio;
                }
                else
                {
                    HideStageRadio = true;
                }
            }
        }

        /// <summary>
        /// Nullable so that an absent element stays null and skips the range checks in CheckValid.
        /// </summary>
        [XmlElement(ElementName = "ScheduleDetectTime")]
        public int? ScheduleDetectTime { get; set; }

        [XmlElement(ElementName = "ScheduleUpdateTime")]
        public int? ScheduleUpdateTime { get; set; }

        [XmlElement(ElementName = "PackageVersion")]
        public string PackageVersionString
        {
            get { return PackageVersion.ToString(); }
            set
            {
                System.Version.TryParse(value, out Version version);
                PackageVersion = version;
            }
        }

        [XmlElement(ElementName = "DeviceInfo")]
        public DeviceInfo DeviceInfo { get; set; }

        [XmlArray("ConfigurationList")]
        [XmlArrayItem(typeof(HWCombinationIDRawData), ElementName = "HWCombinationID")]
        public HWCombinationIDRawData[] HWCombinationIDs { get; set; }

        [XmlElement(ElementName = "RetryCount")]
        public int RetryCount { get; set; }

        [XmlElement(ElementName = "RetryDelay")]
        public int RetryDelay { get; set; }

        /// <summary>
        /// Defaults are HideStageRadio true, RetryCount 5 and RetryDelay 1; a matching XML element
        /// replaces each one.
        /// </summary>
        public PackageInfoRawData()
        {
            HideStageRadio = true;
            RetryCount = 5;
            RetryDelay = 1;
        }

        /// <summary>
        /// Runs every check instead of stopping at the first failure, so each problem gets logged;
        /// errorMessage ends up holding whichever check set it last, and the result is true only if
        /// none did.
        /// </summary>
        public bool CheckValid(out string errorMessage)
        {
            errorMessage = null;

            // The allowed detect range is 1 to 60 inclusive; for example, both 0 and 61 set the
            // configuration error.
            if (ScheduleDetectTime != null && ScheduleDetectTime > 60)
            {
                LoggerHost.Current.Logger.Warn("The maximum scheduled detect time is 60 minutes.");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            if (ScheduleDetectTime != null && ScheduleDetectTime < 1)
            {
                LoggerHost.Current.Logger.Warn("The minimum scheduled detect time is 1 minutes.");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // The allowed update range is 0 to 1440 inclusive, so 0 passes here, unlike the detect
            // time.
            if (ScheduleUpdateTime != null && ScheduleUpdateTime > 1440)
            {
                LoggerHost.Current.Logger.Warn("The maximum scheduled update time is 1440 minutes.");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            if (ScheduleUpdateTime != null && ScheduleUpdateTime < 0)
            {
                LoggerHost.Current.Logger.Warn("The minimum scheduled update time is 0 minutes.");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // The device's own message is discarded in favor of the generic configuration error,
            // and a missing DeviceInfo element counts as invalid.
            if (DeviceInfo == null || !DeviceInfo.CheckValid(out string deviceError))
            {
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // HWCombinationID
            if (HWCombinationIDs == null || HWCombinationIDs.Length == 0)
            {
                LoggerHost.Current.Logger.Warn("The length of ConfigurationList is 0 in the xml element[PackageInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Any stops at the first entry whose CheckValid fails, and the lambda's out argument
            // leaves that entry's message in error; when all entries pass, errorMessage keeps
            // whatever earlier checks set.
            string error = null;
            if (HWCombinationIDs != null && HWCombinationIDs.Any(p => !p.CheckValid(out error)))
            {
                errorMessage = error;
            }

            return string.IsNullOrEmpty(errorMessage);
        }
    }

    /// <summary>
    /// Holds the expected model name and the hubs listed under HubInfos; the constructor turns
    /// model-name checking on by default.
    /// </summary>
    [XmlType("DeviceInfo")]
    public class DeviceInfo
    {
        public DeviceInfo()
        {
            ModelNameCheck = true;
        }

        [XmlElement(ElementName = "Model")]
        public string ModelName { get; set; }

        [XmlIgnore]
        public bool ModelNameCheck { get; private set; }

        [XmlElement(ElementName = "ModelNameCheck")]
        public string ModelNameCheckString
        {
            get { return ModelNameCheck.ToString(); }
            set
            {
                // Unparseable text leaves the current value, true by default, in place.
                if (bool.TryParse(value, out bool check))
                {
                    ModelNameCheck = check;
                }
            }
        }

        [XmlArray("HubInfos")]
        [XmlArrayItem(typeof(HubInfo), ElementName = "HubInfo")]
        public HubInfo[] HubInfoArray { get; set; }

        public bool CheckValid(out string errorMessage)
        {
            string error = null;
            errorMessage = null;

            // An empty model name passes only when ModelNameCheck was explicitly parsed as false.
            if (string.IsNullOrEmpty(ModelName) && ModelNameCheck)
            {
                LoggerHost.Current.Logger.Warn("[HubInfo]The ModelName value is invalid in the xml element[DeviceInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            if (HubInfoArray == null || HubInfoArray.Length == 0)
            {
                LoggerHost.Current.Logger.Warn("The length of HubInfos is 0 in the xml element[DeviceInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // As in PackageInfoRawData.CheckValid, Any stops at the first invalid hub, and error
            // carries that hub's message.
            if (HubInfoArray != null && HubInfoArray.Any(p => !p.CheckValid(out error)))
            {
                errorMessage = error;
            }

            return string.IsNullOrEmpty(errorMessage);
        }
    }

    /// <summary>
    /// One ConfigurationList entry, which pairs a masked combination ID with a CFGFILE path and an
    /// optional serial-number list file.
    /// </summary>
    public class HWCombinationIDRawData
    {
        private SerialNumberFile _serialNumberFile;
        private string _limitSerialNumberList;

        /// <summary>
        /// Value starts at -1 while IDMask starts at 0, so an entry with no IDMask element masks
        /// every bit away and IsMatch accepts any ID.
        /// </summary>
        public HWCombinationIDRawData()
        {
            Value = -1;
        }

        [XmlIgnore]
        public int IDMask { get; private set; }

        [XmlElement(ElementName = "IDMask")]
        public string IDMaskString
        {
            get { return IDMask.ToString(); }
            set { IDMask = value.ParseNumber(); }
        }

        [XmlIgnore]
        public int Value { get; private set; }

        [XmlElement(ElementName = "Value")]
        public string ValueString
        {
            get { return Value.ToString(); }
            set { Value = value.ParseNumber(); }
        }

        /// <summary>
        /// Firmware Configuration file.
        /// </summary>
        [XmlElement(ElementName = "CFGFILE")]
        public string FWConfigPath { get; set; }

        /// <summary>
        /// 限制更新的序号列表文件。 
        /// </summary>
        [XmlElement(ElementName = "LimitSNFILE")]
        public string LimitSerialNumberList 
        {
            get { return _limitSerialNumberList; }
            set 
            { 
                _limitSerialNumberList = value;

                // Each assignment builds a new SerialNumberFile from the value resolved against
                // the application base directory; Path.Combine returns the value unchanged when it
                // is already rooted.
                var sn_list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _limitSerialNumberList);

                _serialNumberFile = new SerialNumberFile(sn_list);
            }
        }

        /// <summary>
        /// True once LimitSNFILE holds non-empty text.
        /// </summary>
        public bool IsLimitSerialNumber => !String.IsNullOrEmpty(LimitSerialNumberList);
         
        /// <summary>
        /// Compares only the bits set in IDMask, formatted as hex strings. Example: Value 0x1234
        /// with IDMask 0xFF00 gives "1200", and combinationID 0x12AB also gives "1200", so it
        /// matches; 0x13AB gives "1300" and does not.
        /// </summary>
        public bool IsMatch(int combinationID)
        {
            string mask = Convert.ToString(Value & IDMask, 16);
            string cur = Convert.ToString(combinationID & IDMask, 16);

            return mask == cur;
        }

        public bool InitSerialNumberFile()
        {
            // Returns false when no serial-number list was configured, since _serialNumberFile is
            // then null; otherwise it returns what Initialize reports.
            return _serialNumberFile?.Initialize() ?? false;
        }

        /// <summary>
        /// Requires LimitSerialNumberList to have been set, because only that setter creates
        /// _serialNumberFile; callers can test IsLimitSerialNumber first.
        /// </summary>
        public bool IsMatchSerialNumber(string serialNumber)
        {
            return _serialNumberFile.Contain(serialNumber);
        }

        public override string ToString()
        {
            // Example: Value 0x10, IDMask 0xF0 and no list give "id: 0x00000010, id_mask:
            // 0x000000F0, limit_SN:False".
            return string.Format("id: 0x{0:X8}, id_mask: 0x{1:X8}, limit_SN:{2}", Value, IDMask, IsLimitSerialNumber);
        }

        /// <summary>
        /// Only CFGFILE is required; IDMask, Value and LimitSNFILE are not checked here.
        /// </summary>
        public bool CheckValid(out string errorMessage)
        {
            errorMessage = null;

            // FWConfigPath
            if (string.IsNullOrEmpty(FWConfigPath))
            {
                LoggerHost.Current.Logger.Warn("The CFGFILE value is invalid in the xml element[HWCombinationIDRawData].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            return String.IsNullOrEmpty(errorMessage);
        }
    }

    /// <summary>
    /// One Firmware element, giving library paths for each process bitness, the version it carries,
    /// timeouts and behavior flags.
    /// </summary>
    public class FirmwareRawData
    {
        /// <summary>
        /// The timeout defaults (10, 10, 10, 30 and 10) and ScheduleSupport true apply whenever the
        /// matching element is absent; PostDelay, TurnOnDelay and PortLocation stay at 0.
        /// </summary>
        public FirmwareRawData()
        {
            InitialTimeout = 10;
            PackageVersionTimeout = 10;
            InstallVersionTimeout = 10;
            InstallTimeout = 30;
            FinalizeTimeout = 10;

            ScheduleSupport = true;
        }

        [XmlElement(ElementName = "Path")]
        public string Path { get; set; }

        [XmlElement(ElementName = "Path86")]
        public string Path86RawData { get; set; }

        public string Path86
        {
            // A non-empty Path overrides both bitness-specific entries; for example, Path "a.dll"
            // with Path86 "b.dll" yields "a.dll", while an empty Path yields "b.dll".
            get { return string.IsNullOrEmpty(Path) ? Path86RawData : Path; }
        }

        [XmlElement(ElementName = "Path64")]
        public string Path64RawData { get; set; }

        public string Path64
        {
            get { return string.IsNullOrEmpty(Path) ? Path64RawData : Path; }
        }

        [XmlElement(ElementName = "DisplayName")]
        public string DisplayName { get; set; }

        [XmlElement(ElementName = "InitialTimeout")]
        public int InitialTimeout { get; set; }

        [XmlElement(ElementName = "PackageVersionTimeout")]
        public int PackageVersionTimeout { get; set; }

        [XmlElement(ElementName = "InstallVersionTimeout")]
        public int InstallVersionTimeout { get; set; }

        [XmlElement(ElementName = "InstallTimeout")]
        public int InstallTimeout { get; set; }

        [XmlElement(ElementName = "FinalizeTimeout")]
        public int FinalizeTimeout { get; set; }

        [XmlElement(ElementName = "PostDelay")]
        public int PostDelay { get; set; }

        [XmlElement(ElementName = "Version")]
        public string VersionString
        {
            // Uses the null-conditional operator so that an unparsed version yields a null string
            // instead of throwing.
            get { return Version?.ToString(); }
            set
            {
                System.Version.TryParse(value, out Version version);
                Version = version;
            }
        }

        [XmlIgnore]
        public Version Version { get; private set; }

        /// <summary>
        /// ForceUpdate, SwitchMaster and SwitchDownPort default to false and change only when their
        /// text parses as a boolean.
        /// </summary>
        [XmlIgnore]
        public bool ForceUpdate { get; private set; }

        [XmlElement(ElementName = "ForceUpdate")]
        public string ForceUpdateString
        {
            get { return ForceUpdate.ToString(); }
            set
            {
                if (bool.TryParse(value, out bool force))
                {
                    ForceUpdate = force;
                }
            }
        }

        [XmlElement(ElementName = "TurnOnDelay")]
        public int TurnOnDelay { get; set; }

        [XmlIgnore]
        public bool SwitchMaster { get; private set; }

        [XmlElement(ElementName = "SwitchMaster")]
        public string SwitchMasterString
        {
            get { return SwitchMaster.ToString(); }
            set
            {
                if (bool.TryParse(value, out bool master))
                {
                    SwitchMaster = master;
                }
            }
        }

        [XmlIgnore]
        public bool SwitchDownPort { get; private set; }

        [XmlElement(ElementName = "SwitchDownPort")]
        public string SwitchDownPortString
        {
            get { return SwitchDownPort.ToString(); }
            set
            {
                if (bool.TryParse(value, out bool switchPort))
                {
                    SwitchDownPort = switchPort;
                }
            }
        }

        [XmlElement(ElementName = "PortLocation")]
        public uint PortLocation { get; set; }

        /// <summary>
        /// Defaults to true in the constructor; only parseable text can turn it off.
        /// </summary>
        [XmlIgnore]
        public bool ScheduleSupport { get; private set; }

        [XmlElement(ElementName = "ScheduleSupport")]
        public string ScheduleSupportString
        {
            get { return $"{ScheduleSupport}"; }
            set
            {
                if (bool.TryParse(value, out bool schedule))
                {
                    ScheduleSupport = schedule;
                }
            }
        }

        /// <summary>
        /// Checks the resolved Path64 and Path86, so a single Path satisfies both, and also
        /// requires a parsed Version; each failure is logged under DisplayName, or "N/A" when it is
        /// null.
        /// </summary>
        public bool CheckValid(out string errorMessage)
        {
            errorMessage = null;

            // Path64
            if (string.IsNullOrEmpty(Path64))
            {
                LoggerHost.Current.Logger.Warn($"[{DisplayName ?? "N/A"}]The Path64 value is invalid in the xml element[Firmware].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Path86
            if (string.IsNullOrEmpty(Path86))
            {
                LoggerHost.Current.Logger.Warn($"[{DisplayName ?? "N/A"}]The Path86 value is invalid in the xml element[Firmware].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Version
            if (Version == null)
            {
                LoggerHost.Current.Logger.Warn($"[{DisplayName ?? "N/A"}]The Version value is invalid in the xml element[Firmware].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            return string.IsNullOrEmpty(errorMessage);
        }
    }

    /// <summary>
    /// Root of a firmware collection package document, holding its Firmwares, an optional
    /// limited-update table and optional turn-on control paths.
    /// </summary>
    [XmlRoot("FirmwareCollectionPackage")]
    public class FirmwareCollectionPackageRawData
    {
        /// <summary>
        /// Keeps the raw TurnOnEnable text so the getter returns exactly what was read, while
        /// TurnOnEnable holds the parsed flag.
        /// </summary>
        private string _turnOnEnableString;

        [XmlElement(ElementName = "Hashinfo")]
        public string Hashinfo { get; set; }

        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "Type")]
        public string Type { get; set; }

        [XmlIgnore]
        public Version PackageVersion { get; private set; }

        [XmlElement(ElementName = "PackageVersion")]
        public string PackageVersionString
        {
            get { return PackageVersion.ToString(); }
            set
            {
                System.Version.TryParse(value, out Version version);
                PackageVersion = version;
            }
        }

        [XmlElement(ElementName = "InstallTime")]
        public int InstallTime { get; set; }
        
        [XmlIgnore]
        public bool ForceAllowed { get; private set; }

        [XmlElement(ElementName = "ForceAllowed")]
        public string ForceAllowedString
        {
            get { return ForceAllowed.ToString(); }
            set
            {
                if (bool.TryParse(value, out bool force))
                {
                    ForceAllowed = force;
                }
            }
        }

        [XmlIgnore]
        public bool FWLimited { get; private set; }

        [XmlElement(ElementName = "FWLimited")]
        public string FWLimitedString
        {
            get { return FWLimited.ToString(); }
            set
            {
                if (bool.TryParse(value, out bool limited))
                {
                    FWLimited = limited;
                }
            }
        }

        [XmlArray("Firmwares")]
        [XmlArrayItem(typeof(FirmwareRawData), ElementName = "Firmware")]
        public FirmwareRawData[] Firmwares { get; set; }

        [XmlElement(ElementName = "LimitedUpdatedTbl")]
        public LimitedUpdatedConfigRawData LimitedUpdatedData { get; set; }

        [XmlIgnore]
        public bool TurnOnEnable { get; private set; }

        [XmlElement(ElementName = "TurnOnEnable")]
        public string TurnOnEnableString
        {
            get { return _turnOnEnableString; }
            set
            {
                _turnOnEnableString = value;

                if (bool.TryParse(value, out bool enable))
                {
                    TurnOnEnable = enable;
                }
            }
        }

        [XmlElement(ElementName = "TurnOnControl")]
        public TurnOnControlRawData TurnOnControl { get; set; }

        /// <summary>
        /// Follows the same accumulate-then-report pattern as PackageInfoRawData.CheckValid;
        /// because the Firmware entries are checked last, a failing entry's own message takes
        /// precedence.
        /// </summary>
        public bool CheckValid(out string errorMessage)
        {
            string fwError = string.Empty;
            errorMessage = null;

            // Firmwares
            if (Firmwares == null || Firmwares.Length == 0)
            {
                LoggerHost.Current.Logger.Warn("The length of firmwares is 0 in the config[FirmwareCollectionPackage].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Name
            if (string.IsNullOrEmpty(Name))
            {
                LoggerHost.Current.Logger.Warn("The name value is invalid in the config[FirmwareCollectionPackage].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Type
            if (string.IsNullOrEmpty(Type))
            {
                LoggerHost.Current.Logger.Warn("The type value is invalid in the config[FirmwareCollectionPackage].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // PackageVersion
            if (PackageVersion == null)
            {
                LoggerHost.Current.Logger.Warn("The packageVersion value is invalid in the config[FirmwareCollectionPackage].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // TurnOnControl for x64
            if (TurnOnEnable)
            {
                if (string.IsNullOrEmpty(TurnOnControl?.Path64))
                {
                    LoggerHost.Current.Logger.Warn("The Path64 value is invalid in the xml element[TurnOnControl].");
                    errorMessage = LanguageProvider.Current["Error_Configuration"];
                }
            }

            // TurnOnControl for x86
            if (TurnOnEnable)
            {
                if (string.IsNullOrEmpty(TurnOnControl?.Path86))
                {
                    LoggerHost.Current.Logger.Warn("The Path86 value is invalid in the xml element[TurnOnControl].");
                    errorMessage = LanguageProvider.Current["Error_Configuration"];
                }
            }

            // fwError starts empty, and Any stops at the first invalid firmware, leaving that
            // entry's message in fwError.
            if (Firmwares != null && Firmwares.Any(p => !p.CheckValid(out fwError)))
            {
                errorMessage = fwError;
            }

            return String.IsNullOrEmpty(errorMessage);
        }

        /// <summary>
        /// InstallTime stays -1 when the element is absent.
        /// </summary>
        public FirmwareCollectionPackageRawData()
        {
            InstallTime = -1;
        }
    }

    /// <summary>
    /// Control-library paths for 32-bit and 64-bit processes; unlike FirmwareRawData and HubInfo,
    /// there is no shared Path fallback.
    /// </summary>
    [XmlType("TurnOnControl")]
    public class TurnOnControlRawData
    {
        [XmlElement(ElementName = "Path86")]
        public string Path86 { get; set; }

        [XmlElement(ElementName = "Path64")]
        public string Path64 { get; set; }
    }

    [XmlType("HubInfo")]
    public class HubInfo
    {
        /// <summary>
        /// -1 marks an unset ID, which CheckValid rejects, so a HubInfo without VID or PID elements
        /// fails validation.
        /// </summary>
        public HubInfo()
        {
            PID = -1;
            VID = -1;
        }

        /// <summary>
        /// Raw VID and PID text, kept for log messages; the getters report "null" when the element
        /// never appeared.
        /// </summary>
        private string _vidString;
        private string _pidString;

        [XmlIgnore]
        public int VID { get; private set; }

        [XmlElement(ElementName = "VID")]
        public string VIDString
        {
            get { return _vidString ?? "null"; }
            set
            {
                _vidString = value;
                VID = value.ParseHexNumber();
            }
        }

        [XmlIgnore]
        public int PID { get; private set; }

        [XmlElement(ElementName = "PID")]
        public string PIDString
        {
            get { return _pidString ?? "null"; }
            set
            {
                _pidString = value;
                PID = value.ParseHexNumber();
            }
        }

        [XmlElement(ElementName = "Path")]
        public string Path { get; set; }

        [XmlElement(ElementName = "Path86")]
        public string Path86RawData { get; set; }

        public string Path86
        {
            // Applies the same override rule as FirmwareRawData: a non-empty Path wins over both
            // Path86 and Path64.
            get { return string.IsNullOrEmpty(Path) ? Path86RawData : Path; }
        }

        [XmlElement(ElementName = "Path64")]
        public string Path64RawData { get; set; }

        public string Path64
        {
            get { return string.IsNullOrEmpty(Path) ? Path64RawData : Path; }
        }

        /// <summary>
        /// Checks both IDs and both resolved paths, logging each failure with the raw PID and VID
        /// text so the offending entry can be found.
        /// </summary>
        public bool CheckValid(out string errorMessage)
        {
            errorMessage = null;

            // PID VID
            if (PID == -1)
            {
                LoggerHost.Current.Logger.Warn($"[PID:{PIDString:x}, VID:{VIDString:x}]The {"PID"} value is invalid in the xml element[HubInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            if (VID == -1)
            {
                LoggerHost.Current.Logger.Warn($"[PID:{PIDString:x}, VID:{VIDString:x}]The {"VID"} value is invalid in the xml element[HubInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Path64
            if (string.IsNullOrEmpty(Path64))
            {
                LoggerHost.Current.Logger.Warn($"[PID:{PIDString:x}, VID:{VIDString:x}]The {"Path64"} value is invalid in the xml element[HubInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            // Path86
            if (string.IsNullOrEmpty(Path86))
            {
                LoggerHost.Current.Logger.Warn($"[PID:{PIDString:x}, VID:{VIDString:x}]The {"Path86"} value is invalid in the xml element[HubInfo].");
                errorMessage = LanguageProvider.Current["Error_Configuration"];
            }

            return string.IsNullOrEmpty(errorMessage);
        }
    }
}
