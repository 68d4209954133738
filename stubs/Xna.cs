// Stand-in for Microsoft.Xna.Framework (XNA Framework 4): the maths types the entities call, with
// the arithmetic handed to System.Numerics.
using Num = System.Numerics;

namespace Microsoft.Xna.Framework
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float LengthSquared()
        {
            return X * X + Y * Y + Z * Z;
        }

        public static Vector3 Transform(Vector3 position, Matrix matrix)
        {
            Num.Vector3 v = Num.Vector3.Transform(new Num.Vector3(position.X, position.Y, position.Z), matrix.M);
            return new Vector3(v.X, v.Y, v.Z);
        }
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Vector4(Vector3 v, float w)
            : this(v.X, v.Y, v.Z, w)
        {
        }

        public static Vector4 operator +(Vector4 a, Vector4 b)
        {
            return new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
        }
    }

    public struct Quaternion
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        internal Num.Quaternion N { get { return new Num.Quaternion(X, Y, Z, W); } }

        internal static Quaternion From(Num.Quaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle)
        {
            return From(Num.Quaternion.CreateFromAxisAngle(new Num.Vector3(axis.X, axis.Y, axis.Z), angle));
        }

        /// <summary>Roll about Z first, then pitch about X, then yaw about Y; angles in radians.</summary>
        public static Quaternion CreateFromYawPitchRoll(float yaw, float pitch, float roll)
        {
            return From(Num.Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll));
        }

        /// <summary>The rotation b followed by the rotation a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return From(a.N * b.N);
        }
    }

    public struct Matrix
    {
        /// <summary>
        /// Unlike XNA's Matrix, which exposes its sixteen entries as public fields M11 to M44, this
        /// stub keeps them in one internal System.Numerics matrix.
        /// </summary>
        internal Num.Matrix4x4 M;

        public static Matrix CreateFromQuaternion(Quaternion quaternion)
        {
            return new Matrix { M = Num.Matrix4x4.CreateFromQuaternion(quaternion.N) };
        }
    }
}
