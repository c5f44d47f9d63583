/*
 * Reads a .NET configuration file that describes advanced functions and decides which functions
 * apply to a device given by protocol, vendor id, model id and revision. The section and element
 * classes map the XML: a FunctionsConfig collection keyed by functionId, where each function holds
 * an AssemblyInfo and a device-types collection keyed by protocol. Each protocol entry holds
 * supported and unsupported vendor/model lists. FunctionsConfiguration opens the file in
 * Initialize and keeps the parsed section, and its query methods copy matching entries into flat
 * FunctionConfigInfo objects. Matching runs from protocol to vendor/model to revision, and
 * exclusions are checked before inclusions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Welbetor.IA.FunctionProvider.Config
{
    /// <summary>
    /// Flat result of a query, one per function and device combination. The three flags are already
    /// turned into bool, and the strings are copied either from the configuration or from the
    /// caller's arguments.
    /// </summary>
    internal class FunctionConfigInfo
    {
        public string FunctionId { get; internal set; }
        public string Name { get; internal set; }
        public string Label { get; internal set; }
        public string Description { get; internal set; }
        public bool IsOnline { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsCommandFunction { get; internal set; }
        public string AssemblyPath { get; internal set; }
        public string ClassName { get; internal set; }
        public string Protocol { get; internal set; }
        public string VendorId { get; internal set; }
        public string ModelId { get; internal set; }
        public string Revision { get; internal set; }
    }

    /// <summary>
    /// Root section. Initialize fetches it under the section name "FunctionsConfiguration", and its
    /// required child element "FunctionsConfig" holds the function list.
    /// </summary>
    internal class FunctionsConfigDetails : ConfigurationSection
    {
        const string FUNCTIONS_CONFIG = "FunctionsConfig";

        [ConfigurationProperty(FUNCTIONS_CONFIG, IsRequired = true)]
        public FunctionsConfigurations FunctionsConfig
        {
            get { return (FunctionsConfigurations)base[FUNCTIONS_CONFIG]; }
        }
    }

    /// <summary>
    /// Collection of functions keyed by functionId, so the string indexer finds a function by its
    /// id and returns null when no function has that id.
    /// </summary>
    [ConfigurationCollection(typeof(FunctionsConfig))]
    internal class FunctionsConfigurations : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FunctionsConfig();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((FunctionsConfig)element).FunctionId;
        }

        public FunctionsConfig this[int idx]
        {
            get { return (FunctionsConfig)BaseGet(idx); }
        }

        public new FunctionsConfig this[string key]
        {
            get { return (FunctionsConfig)BaseGet(key); }
        }
    }

    /// <summary>
    /// One function element. The three flag attributes are kept as raw strings, and the query
    /// methods treat only the exact text "true" as true, so "True" or "1" reads as false.
    /// </summary>
    internal class FunctionsConfig : ConfigurationElement
    {
        const string FUNCTION_ID = "functionId";
        const string NAME = "name";
        const string LABEL = "label";
        const string DESCRIPTION = "description";
        const string IS_ONLINE = "isOnline";
        const string IS_HIDDEN = "isHidden";
        const string IS_COMMAND_FUNCTION = "isCommandFunction";
        const string ASSEMBLY_INFO = "AssemblyInfo";
        const string DEVICE_TYPES_CONFIGURATION = "DeviceTypesConfiguration";

        [ConfigurationProperty(FUNCTION_ID, IsRequired = true, IsKey = true)]
        public string FunctionId
        {
            get { return (string)base[FUNCTION_ID]; }
        }

        [ConfigurationProperty(NAME, IsRequired = true)]
        public string Name
        {
            get { return (string)base[NAME]; }
        }

        [ConfigurationProperty(LABEL, IsRequired = true)]
        public string Label
        {
            get { return (string)base[LABEL]; }
        }

        [ConfigurationProperty(DESCRIPTION, IsRequired = true)]
        public string Description
        {
            get { return (string)base[DESCRIPTION]; }
        }

        [ConfigurationProperty(IS_ONLINE, IsRequired = true)]
        public string IsOnline
        {
            get { return (string)base[IS_ONLINE]; }
        }

        [ConfigurationProperty(IS_HIDDEN, IsRequired = true)]
        public string IsHidden
        {
            get { return (string)base[IS_HIDDEN]; }
        }

        [ConfigurationProperty(IS_COMMAND_FUNCTION, IsRequired = true)]
        public string IsCommandFunction
        {
            get { return (string)base[IS_COMMAND_FUNCTION]; }
        }

        [ConfigurationProperty(ASSEMBLY_INFO, IsRequired = true)]
        public AssemblyInfo AssemblyInfo
        {
            get { return (AssemblyInfo)base[ASSEMBLY_INFO]; }
        }

        [ConfigurationProperty(DEVICE_TYPES_CONFIGURATION, IsRequired = true)]
        public DeviceTypesConfiguration DeviceTypesConfiguration
        {
            get { return (DeviceTypesConfiguration)base[DEVICE_TYPES_CONFIGURATION]; }
        }
    }

    /// <summary>
    /// Says where the function's implementation lives: FunctionProvider loads the assembly file
    /// named by the assembly attribute and instantiates the type named by className.
    /// </summary>
    internal class AssemblyInfo : ConfigurationElement
    {
        const string ASSEMBLY = "assembly";
        const string CLASS_NAME = "className";

        [ConfigurationProperty(ASSEMBLY, IsRequired = true)]
        public string Assembly
        {
            get { return (string)base[ASSEMBLY]; }
        }

        [ConfigurationProperty(CLASS_NAME, IsRequired = true)]
        public string ClassName
        {
            get { return (string)base[CLASS_NAME]; }
        }
    }

    /// <summary>
    /// Per-function list of device groups keyed by protocol. CheckConfigByProtocol looks up the key
    /// "Generic" first and the requested protocol second.
    /// </summary>
    [ConfigurationCollection(typeof(DeviceTypeDetails))]
    internal class DeviceTypesConfiguration : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DeviceTypeDetails();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DeviceTypeDetails)element).Protocol;
        }

        public DeviceTypeDetails this[int idx]
        {
            get { return (DeviceTypeDetails)BaseGet(idx); }
        }

        public new DeviceTypeDetails this[string key]
        {
            get { return (DeviceTypeDetails)BaseGet(key); }
        }
    }

    /// <summary>
    /// Device lists for one protocol. SupportedTypes is required and UnsupportedTypes is optional;
    /// UnsupportedTypes is consulted first, so an entry there excludes a device even when it is
    /// also supported.
    /// </summary>
    internal class DeviceTypeDetails : ConfigurationElement
    {
        const string PROTOCOL = "protocol";
        const string SUPPORTED_TYPES = "SupportedTypes";
        const string UNSUPPORTED_TYPES = "UnsupportedTypes";

        [ConfigurationProperty(PROTOCOL, IsRequired = true)]
        public string Protocol
        {
            get { return (string)base[PROTOCOL]; }
        }

        [ConfigurationProperty(SUPPORTED_TYPES, IsRequired = true)]
        public DeviceTypes SupportedTypes
        {
            get { return (DeviceTypes)base[SUPPORTED_TYPES]; }
        }

        [ConfigurationProperty(UNSUPPORTED_TYPES, IsRequired = false)]
        public DeviceTypes UnsupportedTypes
        {
            get { return (DeviceTypes)base[UNSUPPORTED_TYPES]; }
        }
    }

    [ConfigurationCollection(typeof(DeviceType))]
    internal class DeviceTypes : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DeviceType();
        }

        /// <summary>
        /// The key joins vendor and model with a NUL character, which ids do not contain, so vendor
        /// "1"/model "23" and vendor "12"/model "3" stay apart. "Generic\0Generic" is vendor and
        /// model both "Generic".
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // CheckConfigByDeviceType builds its lookup keys with this same format, so the two
            // must change together.
            return string.Format("{0}\0{1}", ((DeviceType)element).VendorId, ((DeviceType)element).ModelId);
        }

        public DeviceType this[int idx]
        {
            get { return (DeviceType)BaseGet(idx); }
        }

        public new DeviceType this[string key]
        {
            get { return (DeviceType)BaseGet(key); }
        }
    }

    /// <summary>
    /// One vendor/model entry. Its revision attribute holds a comma-separated list; when that text
    /// is empty or whitespace, every revision of this vendor and model matches.
    /// </summary>
    internal class DeviceType : ConfigurationElement
    {
        const string VENDOR_ID = "vendorID";
        const string MODEL_ID = "modelID";
        const string REVISION = "revision";

        [ConfigurationProperty(VENDOR_ID, IsRequired = true)]
        public string VendorId
        {
            get { return (string)base[VENDOR_ID]; }
        }

        [ConfigurationProperty(MODEL_ID, IsRequired = true)]
        public string ModelId
        {
            get { return (string)base[MODEL_ID]; }
        }

        [ConfigurationProperty(REVISION, IsRequired = false)]
        public string Revision
        {
            get { return (string)base[REVISION]; }
        }
    }

    /// <summary>
    /// Class that reads configurations from the function configuration file.
    /// </summary>
    internal class FunctionsConfiguration
    {
        /// <summary>
        /// Parsed section set by Initialize. The query methods dereference it without a null check,
        /// so Initialize must succeed before any of them is called.
        /// </summary>
        private FunctionsConfigDetails functionsConfig;

        internal FunctionsConfiguration()
        {
        }

        /// <summary>
        ///  To be called when the instance of this class is created.
        /// </summary>
        internal void Initialize(string functionConfigFilePath)
        {
            // OpenDtmWorksConfiguration throws for a missing or unreadable file, so those cases
            // never reach the section lookup.
            var config = OpenDtmWorksConfiguration(functionConfigFilePath);
            ConfigurationException parseError = null;
            if (config != null)
            {
                try
                {
                    // A malformed section leaves functionsConfig null, which the check below turns
                    // into a FormatException caused by the parse error.
                    functionsConfig = (FunctionsConfigDetails)config.GetSection("FunctionsConfiguration");
                }
                catch (ConfigurationException e)
                {
                    //If there are errors, the config will be empty
                    functionsConfig = null;
                    parseError = e;
                }
            }

            // Also reached when the file has no section of that name, since GetSection then
            // returns null; in that case the FormatException carries no inner exception.
            if (functionsConfig == null)
                throw new FormatException(string.Format("Wrong format: configuration file {0}", functionConfigFilePath), parseError);
        }

        internal FunctionConfigInfo GetFunctionInformation(string functionId, string protocol, string vendorId, string modelId, string revision)
        {
            FunctionConfigInfo functionInfo = null;
            // An unknown id yields null, and so does a function whose device types do not match
            // the given device.
            if (functionsConfig.FunctionsConfig != null && functionsConfig.FunctionsConfig[functionId] != null)
            {
                var config = functionsConfig.FunctionsConfig[functionId];
                if (CheckConfigByProtocol(config, protocol, vendorId, modelId, revision))
                {
                    // Protocol, vendor, model and revision are copied from the arguments, not from
                    // the matched configuration entry, so a match through a "Generic" entry still
                    // reports the caller's device.
                    functionInfo = new FunctionConfigInfo
                    {
                        FunctionId = functionId,
                        Name = config.Name,
                        Label = config.Label,
                        Description = config.Description,
                        IsHidden = config.IsHidden == "true",
                        IsOnline = config.IsOnline == "true",
                        IsCommandFunction = config.IsCommandFunction == "true",
                        AssemblyPath = config.AssemblyInfo.Assembly,
                        ClassName = config.AssemblyInfo.ClassName,
                        Protocol = protocol,
                        VendorId = vendorId,
                        ModelId = modelId,
                        Revision = revision,
                    };
                }
            }

            return functionInfo;
        }

        /// <summary>
        /// Expands every function into one entry per protocol, supported vendor/model and listed
        /// revision. An entry without a revision yields one entry with an empty revision. Spaces are
        /// removed as in the matcher, so "1, 2" yields "1" and "2".
        /// </summary>
        internal List<FunctionConfigInfo> GetAllFunctionInformation()
        {
            var functionInfos = new List<FunctionConfigInfo>();

            // Only SupportedTypes are expanded. Unsupported lists and the "Generic" lookup rules
            // of CheckConfigByProtocol play no part, so this lists what is declared rather than
            // what a given device would match.
            if (functionsConfig.FunctionsConfig != null && functionsConfig.FunctionsConfig.Count > 0)
            {
                foreach (FunctionsConfig config in functionsConfig.FunctionsConfig)
                {
                    foreach (DeviceTypeDetails deviceType in config.DeviceTypesConfiguration)
                    {
                        foreach (DeviceType supportedType in deviceType.SupportedTypes)
                        {
                            foreach (var rev in supportedType.Revision.Replace(" ", "").Split(','))
                            {
                                functionInfos.Add(new FunctionConfigInfo
                                {
                                    FunctionId = config.FunctionId,
                                    Name = config.Name,
                                    Label = config.Label,
                                    Description = config.Description,
                                    IsHidden = config.IsHidden == "true",
                                    IsOnline = config.IsOnline == "true",
                                    IsCommandFunction = config.IsCommandFunction == "true",
                                    AssemblyPath = config.AssemblyInfo.Assembly,
                                    ClassName = config.AssemblyInfo.ClassName,
                                    Protocol = deviceType.Protocol,
                                    VendorId = supportedType.VendorId,
                                    ModelId = supportedType.ModelId,
                                    Revision = rev
                                });
                            }
                        }
                    }
                }
            }

            return functionInfos;
        }

        /// <summary>
        /// Returns every function that matches the device under CheckConfigByProtocol, in
        /// configuration order. The list is empty, not null, when nothing matches, and
        /// FunctionProvider.Initialize treats an empty result as an error.
        /// </summary>
        internal List<FunctionConfigInfo> GetFunctionInformations(string protocol, string vendorId, string modelId, string revision)
        {
            var functionInfos = new List<FunctionConfigInfo>();

            if (functionsConfig.FunctionsConfig != null && functionsConfig.FunctionsConfig.Count > 0)
            {
                foreach (FunctionsConfig config in functionsConfig.FunctionsConfig)
                {
                    if (CheckConfigByProtocol(config, protocol, vendorId, modelId, revision))
                    {
                        functionInfos.Add(new FunctionConfigInfo
                        {
                            FunctionId = config.FunctionId,
                            Name = config.Name,
                            Label = config.Label,
                            Description = config.Description,
                            IsHidden = config.IsHidden == "true",
                            IsOnline = config.IsOnline == "true",
                            IsCommandFunction = config.IsCommandFunction == "true",
                            AssemblyPath = config.AssemblyInfo.Assembly,
                            ClassName = config.AssemblyInfo.ClassName,
                            Protocol = protocol,
                            VendorId = vendorId,
                            ModelId = modelId,
                            Revision = revision
                        });
                    }
                }
            }

            return functionInfos;
        }

        /// <summary>
        /// Decides whether a function applies to the device. A device-types entry with protocol
        /// "Generic" is used for every protocol and hides any protocol-specific entry. Within the
        /// chosen entry, a match in UnsupportedTypes makes the result false; otherwise a match in
        /// SupportedTypes makes it true. Example: the unsupported list holds vendor 5, model 7,
        /// revision 3. Device 5/7/3 is rejected, while 5/7/4 fails the unsupported check and is
        /// then decided by the supported list.
        /// </summary>
        private bool CheckConfigByProtocol(FunctionsConfig config, string protocol, string vendorId, string modelId, string revision)
        {
            var valid = false;
            if (config != null)
            {
                var deviceType = config.DeviceTypesConfiguration["Generic"];
                if (deviceType == null)
                    deviceType = config.DeviceTypesConfiguration[protocol];

                if (deviceType != null)
                {
                    // consider unsupported devices first
                    valid = CheckConfigByDeviceType(deviceType.UnsupportedTypes, vendorId, modelId, revision);

                    // check supported devices
                    if (!valid)
                        valid = CheckConfigByDeviceType(deviceType.SupportedTypes, vendorId, modelId, revision);
                    else
                        valid = !valid;
                }
            }

            return valid;
        }

        /// <summary>
        /// Returns true when the list has an entry for this vendor and model whose revision rule
        /// accepts the revision. A "Generic\0Generic" entry without revisions, placed in
        /// UnsupportedTypes, therefore excludes every device of that protocol.
        /// </summary>
        private bool CheckConfigByDeviceType(DeviceTypes types, string vendorId, string modelId, string revision)
        {
            var valid = false;
            if (types != null)
            {
                // A "Generic\0Generic" entry replaces any vendor/model-specific entry, and only its
                // revision list is checked.
                var type = types["Generic\0Generic"];
                if (type == null)
                    type = types[string.Format("{0}\0{1}", vendorId, modelId)];

                valid = CheckConfigByRevision(type, revision);
            }

            return valid;
        }

        private bool CheckConfigByRevision(DeviceType type, string revision)
        {
            // A null type means the list has no entry for this vendor and model, which gives
            // false. An entry with no revision text accepts any revision.
            var valid = false;
            if (type != null)
            {
                if (string.IsNullOrWhiteSpace(type.Revision))
                    valid = true;
                else
                {
                    // Spaces are stripped from the configured list but not from the requested
                    // revision, and Contains compares exactly and case-sensitively. With "1.0,
                    // 2.0" the list becomes "1.0" and "2.0", so "2.0" matches while "2" and " 2.0"
                    // do not.
                    List<string> validRevs = type.Revision.Replace(" ", "").Split(',').ToList();
                    if (validRevs == null || validRevs.Count < 1 || validRevs.Contains(revision))
                        valid = true;
                }
            }

            return valid;
        }

        /// <summary>
        /// Opens an arbitrary file as if it were an application's configuration file.
        /// ConfigurationUserLevel.None means no per-user configuration files are merged in. Any
        /// error while opening is wrapped in a FormatException that names the path.
        /// </summary>
        private Configuration OpenDtmWorksConfiguration(string configPath)
        {
            Configuration configuration = null;
            if (File.Exists(configPath))
            {
                var configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = configPath;
                try
                {
                    configuration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                }
                catch (Exception e)
                {
                    throw new FormatException(string.Format("Error reading configuration file {0}", configPath), e);
                }
            }
            else
                throw new FileNotFoundException(string.Format("{0} file not found.", configPath));

            return configuration;
        }
    }
}
