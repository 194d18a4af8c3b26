// Stand-in for the game's API: vectors, block positions and the math helpers that the mod calls.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;

        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos Copy() => new BlockPos(X, Y, Z);

        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class Vec3f
    {
        public float X, Y, Z;

        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3i
    {
        public int X, Y, Z;

        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Size2i
    {
        public int Width, Height;
    }

    public static class GameMath
    {
        public const float RAD2DEG = 180f / MathF.PI;
        public const float DEG2RAD = MathF.PI / 180f;

        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;

        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Sin(float value) => MathF.Sin(value);

        public static float Cos(float value) => MathF.Cos(value);

        public static float Sqrt(float value) => MathF.Sqrt(value);

        /// <summary>Signed shortest angle from start to end, in -PI..PI.</summary>
        public static float AngleRadDistance(float start, float end)
        {
            float d = (end - start) % (2f * MathF.PI);
            if (d > MathF.PI) d -= 2f * MathF.PI;
            if (d < -MathF.PI) d += 2f * MathF.PI;
            return d;
        }
    }
}
