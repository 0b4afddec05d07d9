// Stand-in for HazardX's .NET ScriptHook (GTA namespace): value types and enums.
// Not the real API; written from Liberty Hand's calls only.
using System;
using System.Globalization;

namespace GTA
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero { get { return new Vector3(); } }
        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
        public static Vector3 operator /(Vector3 a, float s) { return new Vector3(a.X / s, a.Y / s, a.Z / s); }
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00}", X, Y, Z);
        }
    }

    /// <summary>A model: its hash; dimensions come from the host's model table.</summary>
    public struct Model
    {
        readonly int _hash;
        internal Model(int hash) { _hash = hash; }
        public int Hash { get { return _hash; } }
        public void GetDimensions(ref Vector3 minimum, ref Vector3 maximum)
        {
            ModelInfo info = ModelInfo.ByHash(_hash);
            if (info == null) throw new NonExistingObjectException("model " + _hash);
            minimum = info.Minimum;
            maximum = info.Maximum;
        }
    }

    public enum Bone { LeftHand = 1219, RightHand = 1232 }
    public enum VehicleDoor { LeftFront = 0, RightFront = 1, LeftRear = 2, RightRear = 3, Hood = 4, Trunk = 5 }
    public enum VehicleSeat { Driver = -1 }
    public enum GameEpisode { GTAIV = 0, TLAD = 1, TBOGT = 2 }
    public enum GameVersion { StandIn }
    public enum FontScaling { Pixel, ScreenUnits }

    [Flags]
    public enum TextAlignment { Right = 2, WordBreak = 16, SingleLine = 32 }

    public class NonExistingObjectException : Exception
    {
        internal NonExistingObjectException(string what) : base("The object does not exist: " + what) { }
    }

    /// <summary>Only named by the mod (<c>using Group = GTA.Group;</c>).</summary>
    public sealed class Group { Group() { } }
}
