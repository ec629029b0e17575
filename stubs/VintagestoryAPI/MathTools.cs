// Plain stand-in for Vintage Story: math tools (positions, vectors, faces, decor bits). Not the game.
using System;

namespace Vintagestory.API.MathTools
{
    public class AngleConstraint
    {
        public float Center, Range;
        public AngleConstraint(float center, float range) { Center = center; Range = range; }
    }

    public class BlockFacing
    {
        public int Index;
        private BlockFacing(int index) { Index = index; }
        public static readonly BlockFacing NORTH = new BlockFacing(0), EAST = new BlockFacing(1), SOUTH = new BlockFacing(2),
            WEST = new BlockFacing(3), UP = new BlockFacing(4), DOWN = new BlockFacing(5);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
    }

    public class BlockPos
    {
        public int X, Y, Z, dimension;
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    }

    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
    }

    // A decor's position index (face + 6 * sub-position on a 16x16x16 grid, 0 for the whole face) and its rotation.
    public struct DecorBits
    {
        private int index;
        public DecorBits(int decorIndex) { index = decorIndex; Rotation = 0; }
        public DecorBits(BlockFacing face, int x, int y, int z) { index = face.Index + 6 * (1 + x + 16 * y + 256 * z); Rotation = 0; }
        public int Rotation { get; set; }
        public static explicit operator int(DecorBits bits) => bits.index | (bits.Rotation << 28);
        public static int IndexOf(int bits) => bits & 0xFFFFFFF;
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float TWOPI = (float)(2 * Math.PI);
        public static float Mod(float k, float n) => ((k % n) + n) % n;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
    }

    /// <summary>
    /// An empty class here, unlike the game's Matrixf, which holds a 4x4 float matrix and its
    /// operations.
    /// </summary>
    public class Matrixf { }

    public class Vec2i
    {
        public int X, Y;
        public Vec2i(int x, int y) { X = x; Y = y; }
    }

    public class Vec3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }
}
