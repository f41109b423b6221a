#pragma warning disable 0612, 1591, 8669
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;
namespace Zalsavex.Data.External.V1 {

  #region Enums
  /// <summary>
  /// Messages carry a field of this type as its integer number, so the numbers must stay stable,
  /// not the C# names. Renaming a member changes code but not data, while renumbering one makes
  /// earlier stored values read back as a different kind.
  /// </summary>
  public enum Ifc {
    /// <summary>
    /// Zero is the proto3 default, so a field that was never set reads as Unspecified rather than
    /// as any real element kind. Code should treat it as absent.
    /// </summary>
    [pbr::OriginalName("IFC_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("IFC_AIR_TERMINAL")] AirTerminal = 1,
    [pbr::OriginalName("IFC_ALARM")] Alarm = 2,
    [pbr::OriginalName("IFC_ANNOTATION")] Annotation = 3,
    [pbr::OriginalName("IFC_ANNOTATION_DIMENSION")] AnnotationDimension = 4,
    [pbr::OriginalName("IFC_ANNOTATION_SURVEY")] AnnotationSurvey = 5,
    [pbr::OriginalName("IFC_ANNOTATION_SYMBOL")] AnnotationSymbol = 6,
    [pbr::OriginalName("IFC_AUDIO_VISUAL_APPLIANCE")] AudioVisualAppliance = 7,
    [pbr::OriginalName("IFC_BEAM")] Beam = 8,
    [pbr::OriginalName("IFC_BOUNDARY_EDGE_CONDITION")] BoundaryEdgeCondition = 9,
    [pbr::OriginalName("IFC_BRIDGE_PART")] BridgePart = 10,
    [pbr::OriginalName("IFC_BUILDING_ELEMENT_PROXY")] BuildingElementProxy = 11,
    [pbr::OriginalName("IFC_CABLE_CARRIER_SEGMENT")] CableCarrierSegment = 12,
    [pbr::OriginalName("IFC_CABLE_FITTING")] CableFitting = 13,
    [pbr::OriginalName("IFC_CABLE_SEGMENT")] CableSegment = 14,
    [pbr::OriginalName("IFC_CEILING")] Ceiling = 15,
    [pbr::OriginalName("IFC_COLUMN")] Column = 16,
    [pbr::OriginalName("IFC_COMMUNICATIONS_APPLIANCE")] CommunicationsAppliance = 17,
    [pbr::OriginalName("IFC_COVERING")] Covering = 18,
    [pbr::OriginalName("IFC_CURTAIN_WALL")] CurtainWall = 19,
    [pbr::OriginalName("IFC_DISCRETE_ACCESSORY")] DiscreteAccessory = 20,
    [pbr::OriginalName("IFC_DISTRIBUTION_PORT")] DistributionPort = 21,
    [pbr::OriginalName("IFC_DISTRIBUTION_SYSTEM")] DistributionSystem = 22,
    [pbr::OriginalName("IFC_DOCUMENT_INFORMATION")] DocumentInformation = 23,
    [pbr::OriginalName("IFC_DOCUMENT_REFERENCE")] DocumentReference = 24,
    [pbr::OriginalName("IFC_DOOR")] Door = 25,
    [pbr::OriginalName("IFC_DUCT_ACCESSORY")] DuctAccessory = 26,
    [pbr::OriginalName("IFC_DUCT_FITTING")] DuctFitting = 27,
    [pbr::OriginalName("IFC_DUCT_SEGMENT")] DuctSegment = 28,
    [pbr::OriginalName("IFC_ELECTRICAL_DOMAIN")] ElectricalDomain = 29,
    [pbr::OriginalName("IFC_ELECTRIC_APPLIANCE")] ElectricAppliance = 30,
    [pbr::OriginalName("IFC_ELEMENT_ASSEMBLY")] ElementAssembly = 31,
    [pbr::OriginalName("IFC_ENERGY_CONVERSION_DEVICE")] EnergyConversionDevice = 32,
    [pbr::OriginalName("IFC_FIRE_SUPPRESSION_TERMINAL")] FireSuppressionTerminal = 33,
    [pbr::OriginalName("IFC_FLOW_SEGMENT")] FlowSegment = 34,
    /// <summary>
    /// When a message holds a number with no member here, Google.Protobuf keeps it as an undefined
    /// enum value instead of failing. A switch over this type therefore needs a default branch.
    /// </summary>
    [pbr::OriginalName("IFC_FOOTING")] Footing = 35,
    [pbr::OriginalName("IFC_FURNITURE")] Furniture = 36,
    [pbr::OriginalName("IFC_GEOGRAPHIC_ELEMENT")] GeographicElement = 37,
    [pbr::OriginalName("IFC_LIGHT_FIXTURE")] LightFixture = 38,
    [pbr::OriginalName("IFC_MEDICAL_DEVICE")] MedicalDevice = 39,
    [pbr::OriginalName("IFC_MEMBER")] Member = 40,
    [pbr::OriginalName("IFC_OPENING_ELEMENT")] OpeningElement = 41,
    [pbr::OriginalName("IFC_OUTLET")] Outlet = 42,
    [pbr::OriginalName("IFC_PILE")] Pile = 43,
    [pbr::OriginalName("IFC_PIPE_FITTING")] PipeFitting = 44,
    [pbr::OriginalName("IFC_PIPE_SEGMENT")] PipeSegment = 45,
    [pbr::OriginalName("IFC_PLATE")] Plate = 46,
    [pbr::OriginalName("IFC_RAILING")] Railing = 47,
    [pbr::OriginalName("IFC_RAMP")] Ramp = 48,
    [pbr::OriginalName("IFC_REINFORCING_BAR")] ReinforcingBar = 49,
    [pbr::OriginalName("IFC_REINFORCING_MESH")] ReinforcingMesh = 50,
    [pbr::OriginalName("IFC_ROAD")] Road = 51,
    [pbr::OriginalName("IFC_ROOF")] Roof = 52,
    [pbr::OriginalName("IFC_SANITARY_TERMINAL")] SanitaryTerminal = 53,
    [pbr::OriginalName("IFC_SITE")] Site = 54,
    [pbr::OriginalName("IFC_SLAB")] Slab = 55,
    [pbr::OriginalName("IFC_SPACE")] Space = 56,
    [pbr::OriginalName("IFC_SPATIAL_ZONE")] SpatialZone = 57,
    [pbr::OriginalName("IFC_STAIR")] Stair = 58,
    [pbr::OriginalName("IFC_STRUCTURAL_CONNECTION")] StructuralConnection = 59,
    [pbr::OriginalName("IFC_STRUCTURAL_CURVE_MEMBER")] StructuralCurveMember = 60,
    [pbr::OriginalName("IFC_STRUCTURAL_LOAD")] StructuralLoad = 61,
    [pbr::OriginalName("IFC_STRUCTURAL_POINT_CONNECTION")] StructuralPointConnection = 62,
    [pbr::OriginalName("IFC_STRUCTURAL_RESULT_GROUP")] StructuralResultGroup = 63,
    [pbr::OriginalName("IFC_STRUCTURAL_SURFACE_MEMBER")] StructuralSurfaceMember = 64,
    [pbr::OriginalName("IFC_TRANSPORT_ELEMENT")] TransportElement = 65,
    [pbr::OriginalName("IFC_VIBRATION_ISOLATOR")] VibrationIsolator = 66,
    [pbr::OriginalName("IFC_WALL")] Wall = 67,
    /// <summary>
    /// Window holds the highest number, 68, and members run from 0 to 68 with no gaps. A new kind
    /// must take 69 or above so existing stored values keep their meaning.
    /// </summary>
    [pbr::OriginalName("IFC_WINDOW")] Window = 68,
  }

  #endregion

}

#endregion Designer generated code
