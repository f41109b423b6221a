/*
 * Numeric uint codes that identify each kind of almetia object; the binary literals are plain
 * codes, not bit flags.
 */
namespace Almetia.Core.Model
{
    /// <summary>
    /// ID enum used internally and for ser/de for creating or parsing almetia objects
    /// </summary>
    public enum AlmetiaObjectType : uint
    {
        /// <summary>
        /// Codes overlap bitwise: Edge (0b11) equals DeletedObject | Reference, and Frame (0b111)
        /// equals Board | DeletedObject. Compare with equality, since HasFlag or masking would
        /// misidentify types.
        /// </summary>
        DeletedObject = 0b00000000000000000000000000000001,
        Reference = 0b00000000000000000000000000000010,
        Edge = 0b00000000000000000000000000000011,
        /// <summary>
        /// No member has the value 4 (0b100), so the codes jump from Edge at 3 to Comment at 5.
        /// </summary>
        Comment = 0b00000000000000000000000000000101,
        Board = 0b00000000000000000000000000000110,
        Frame = 0b00000000000000000000000000000111,
        Sketch = 0b00000000000000000000000000001000,
        StaticAsset = 0b00000000000000000000000000001001,
        AssetInstance = 0b00000000000000000000000000001010,
        ThreeDModelDynamicAsset = 0b00000000000000000000000000001011,
        View = 0b00000000000000000000000000001100,
        GeneratedStaticAsset = 0b00000000000000000000000000001101,
        /// <summary>
        /// In decimal, EcsObject is 500, Point to Transform are 1001 to 1005, and SketchLine to
        /// TextObject are 2002 to 2005.
        /// </summary>
        EcsObject = 0b00000000000000000000000111110100,
        Point = 0b00000000000000000000001111101001,
        Line = 0b00000000000000000000001111101010,
        PolyLine = 0b00000000000000000000001111101011,
        Mesh = 0b00000000000000000000001111101100,
        Transform = 0b00000000000000000000001111101101,
        SketchLine = 0b00000000000000000000011111010010,
        SketchFreehand = 0b00000000000000000000011111010011,
        SketchRectangle = 0b00000000000000000000011111010100,
        TextObject = 0b00000000000000000000011111010101
    }
}
