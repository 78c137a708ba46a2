// Stand-in for Managed DirectX 9 (namespace Microsoft.DirectX): vectors, matrices and the
// exception type, with only the members the viewer calls. Written from the viewer's calls.
using System;
using System.Numerics;

namespace Microsoft.DirectX
{
    /// <summary>
    /// A point or direction in the plane.
    /// </summary>
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float X, float Y)
        {
            this.X = X;
            this.Y = Y;
        }

        public static Vector2 operator -(Vector2 Left, Vector2 Right)
        {
            return new Vector2(Left.X - Right.X, Left.Y - Right.Y);
        }

        /// <summary>
        /// The 2D cross product: positive when Right lies counter-clockwise of Left.
        /// </summary>
        public static float Ccw(Vector2 Left, Vector2 Right)
        {
            return Left.X * Right.Y - Left.Y * Right.X;
        }
    }

    /// <summary>
    /// A point or direction in space.
    /// </summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float X, float Y, float Z)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }

        public static Vector3 operator +(Vector3 Left, Vector3 Right)
        {
            return new Vector3(Left.X + Right.X, Left.Y + Right.Y, Left.Z + Right.Z);
        }

        public static Vector3 operator *(float Scale, Vector3 Vector)
        {
            return new Vector3(Scale * Vector.X, Scale * Vector.Y, Scale * Vector.Z);
        }

        internal System.Numerics.Vector3 ToNumerics()
        {
            return new System.Numerics.Vector3(X, Y, Z);
        }
    }

    /// <summary>
    /// A 4x4 transform in row-vector form, as Direct3D uses it.
    /// </summary>
    public struct Matrix
    {
        internal Matrix4x4 Value;

        internal static readonly Matrix Identity = new Matrix { Value = Matrix4x4.Identity };

        /// <summary>
        /// A right-handed view matrix looking from CameraPosition at CameraTarget.
        /// </summary>
        public static Matrix LookAtRH(Vector3 CameraPosition, Vector3 CameraTarget, Vector3 CameraUpVector)
        {
            return new Matrix { Value = Matrix4x4.CreateLookAt(CameraPosition.ToNumerics(), CameraTarget.ToNumerics(), CameraUpVector.ToNumerics()) };
        }

        /// <summary>
        /// A right-handed perspective projection mapping depth to 0..1.
        /// </summary>
        public static Matrix PerspectiveFovRH(float FieldOfViewY, float AspectRatio, float ZNearPlane, float ZFarPlane)
        {
            return new Matrix { Value = Matrix4x4.CreatePerspectiveFieldOfView(FieldOfViewY, AspectRatio, ZNearPlane, ZFarPlane) };
        }
    }

    public class DirectXException : Exception
    {
    }
}
