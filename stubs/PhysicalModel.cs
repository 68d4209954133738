// Stand-in for Microsoft.Robotics.PhysicalModel (Microsoft Robotics Developer Studio 4): the
// plain value types of the design and the entity states.
namespace Microsoft.Robotics.PhysicalModel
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

        /// <summary>
        /// Only addition is defined here; the library's Vector3 also offers subtraction and scaling
        /// operators.
        /// </summary>
        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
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
    }

    /// <summary>Position and orientation; a new pose has no rotation.</summary>
    public class Pose
    {
        public Vector3 Position;
        public Quaternion Orientation = new Quaternion(0, 0, 0, 1);

        public Pose()
        {
        }

        public Pose(Vector3 position)
        {
            Position = position;
        }

        public Pose(Vector3 position, Quaternion orientation)
        {
            Position = position;
            Orientation = orientation;
        }
    }
}
