/*
 * Catalogue data model: vehicles.json (VehicleCatalog), ecu-index.json (EcuIndex) and one ECU
 * definition file (EcuDefinition). Plain classes read by JavaScriptSerializer; the JSON keys are
 * the property names.
 */
using System.Collections.Generic;

namespace ElvaVan
{
    /// <summary>
    /// Lowercase member names exist so the deserializer can map the JSON keys directly. A missing
    /// key leaves its list or string null.
    /// </summary>
    public sealed class VehicleCatalog
    {
        public List<VehicleItem> vehicles { get; set; }
    }

    public sealed class VehicleItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<EcuCatalogItem> ecus { get; set; }
        public string source { get; set; }
        public string sourceGroup { get; set; }
        public List<string> sourceGroups { get; set; }
        public bool hiddenAlias { get; set; }
        public string brandKey { get; set; }
        public string brandDisplayName { get; set; }
        public string dataRoot { get; set; }
    }

    public sealed class EcuCatalogItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string dir { get; set; }
        public string helpDir { get; set; }
        public string files { get; set; }
        /// <summary>
        /// An int, so an absent nEcu key deserializes as 0.
        /// </summary>
        public int nEcu { get; set; }
        public string iso1 { get; set; }
        public string iso2 { get; set; }
        /// <summary>
        /// Nested object whose flags default to false when absent. The iso1 and iso2 names here are
        /// bools, while EcuCatalogItem uses the same names for strings.
        /// </summary>
        public LineInfo lines { get; set; }
        public string vinPrefix { get; set; }
        /// <summary>
        /// Both a single vinPrefix and a list exist as separate keys; each deserializes on its own
        /// and either may be null.
        /// </summary>
        public List<string> vinPrefixes { get; set; }
        public string mapStatus { get; set; }
        public string backendForwardFiles { get; set; }
        public string backendForwardSource { get; set; }
    }

    public sealed class LineInfo
    {
        public bool iso1 { get; set; }
        public bool iso2 { get; set; }
        public bool can { get; set; }
        public bool rs232 { get; set; }
    }

    public sealed class EcuIndex
    {
        public List<EcuDefIndexItem> definitions { get; set; }
    }

    /// <summary>
    /// One ecu-index.json entry that links a vehicle and ECU pair to a definition file name.
    /// </summary>
    public sealed class EcuDefIndexItem
    {
        public string vehicle { get; set; }
        public string ecu { get; set; }
        public string file { get; set; }
        public string source { get; set; }
        public string brandKey { get; set; }
        public string brandDisplayName { get; set; }
        public string dataRoot { get; set; }
    }

    public sealed class EcuDefinition
    {
        public string vehicle { get; set; }
        public string ecu { get; set; }
        public ProtocolDef protocol { get; set; }
        public J2534Def j2534 { get; set; }
        public SdxNetInit sdxNetInit { get; set; }
        public SourceMap sourceMap { get; set; }
        public List<FaultDef> faults { get; set; }
        /// <summary>
        /// Each of faults and faultcodes, like actuators and activeDiagnoses, is filled only from
        /// its own JSON key, so a definition may carry one list, both or neither.
        /// </summary>
        public List<FaultDef> faultcodes { get; set; }
        public List<ParameterDef> parameters { get; set; }
        public List<ActuatorDef> actuators { get; set; }
        public List<ActuatorDef> activeDiagnoses { get; set; }
        public List<CycleDef> cycles { get; set; }
        /// <summary>
        /// Maps a string key to a list of strings; it is null when the key is absent.
        /// </summary>
        public Dictionary<string, List<string>> faultLanguageMap { get; set; }
        public string mappingStatus { get; set; }
        public string sourceVehicle { get; set; }
        public string sourceEcuStem { get; set; }
        public string backendVehicle { get; set; }
        public string leoVehicle { get; set; }
        public string leoEcuStem { get; set; }
        public string amdsVehicle { get; set; }
        public string amdsEcuStem { get; set; }
    }
}
