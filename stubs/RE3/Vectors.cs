// Stand-in for the game: via.vec2 and via.vec3, game value types with x/y(/z) fields.
namespace via;

public class vec2 : REFrameworkNET.ValueType
{
    public float x;
    public float y;

    public static vec2 Of(float x, float y) => new() { x = x, y = y };

    /// <summary>The eight bytes a hook sees: x in the low four, y in the high four.</summary>
    public ulong Pack() => (ulong)BitConverter.SingleToUInt32Bits(x) | (ulong)BitConverter.SingleToUInt32Bits(y) << 32;

    public static vec2 Unpack(ulong raw) =>
        Of(BitConverter.UInt32BitsToSingle((uint)raw), BitConverter.UInt32BitsToSingle((uint)(raw >> 32)));

    public override string ToString() => $"({x:0.##}, {y:0.##})";
}

public class vec3 : REFrameworkNET.ValueType
{
    public float x;
    public float y;
    public float z;

    public static vec3 Of(float x, float y, float z) => new() { x = x, y = y, z = z };

    public float get_Item(int index) => index switch { 0 => x, 1 => y, _ => z };

    public vec3 Copy() => Of(x, y, z);

    public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
}
