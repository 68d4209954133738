// Stand-in for Microsoft.Robotics.Simulation.Physics (the physics engine of Microsoft Robotics
// Developer Studio 4). Nothing moves: shapes only hold their data, and the engine answers 2D
// raycasts against the registered boxes and holds the ground picture that cameras see.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Ccr.Core;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Num = System.Numerics;

namespace Microsoft.Robotics.Simulation.Physics
{
    public class MaterialProperties
    {
        public string Name;

        public MaterialProperties(string name, float restitution, float dynamicFriction, float staticFriction)
        {
            Name = name;
        }
    }

    /// <summary>A shape's own material is named after the shape until one is given.</summary>
    public class ShapeProperties
    {
        public string Name;
        public Pose LocalPose = new Pose();
        public MaterialProperties Material;
        public Vector4 DiffuseColor;

        public ShapeProperties(string name, float mass, Pose localPose)
        {
            Name = name;
            LocalPose = localPose;
            Material = new MaterialProperties(name, 0, 0, 0);
        }
    }

    public class BoxShapeProperties : ShapeProperties
    {
        public Vector3 Dimensions;

        public BoxShapeProperties(string name, float mass, Pose localPose, Vector3 dimensions)
            : base(name, mass, localPose)
        {
            Dimensions = dimensions;
        }
    }

    public class SphereShapeProperties : ShapeProperties
    {
        public SphereShapeProperties()
            : base(null, 0, new Pose())
        {
        }

        public SphereShapeProperties(float mass, Pose localPose, float radius)
            : base(null, mass, localPose)
        {
        }
    }

    public class WheelShapeProperties : ShapeProperties
    {
        public float Radius;
        /// <summary>Held only: the stand-in's physics turns no wheel.</summary>
        public float AxleSpeed;

        public WheelShapeProperties(string name, float mass, float radius)
            : base(name, mass, new Pose())
        {
            Radius = radius;
        }
    }

    public class Shape
    {
        public ShapeProperties State;
    }

    public class BoxShape : Shape
    {
        public BoxShape(BoxShapeProperties properties)
        {
            State = properties;
        }

        public BoxShapeProperties BoxState { get { return (BoxShapeProperties)State; } }
    }

    public class SphereShape : Shape
    {
        public SphereShape(SphereShapeProperties properties)
        {
            State = properties;
        }
    }

    public class WheelShape : Shape
    {
        public WheelShape(WheelShapeProperties properties)
        {
            State = properties;
        }

        public WheelShapeProperties WheelState { get { return (WheelShapeProperties)State; } }
    }

    /// <summary>A fan of rays in degrees, from StartAngle to EndAngle by AngleIncrement.</summary>
    public class RaycastProperties
    {
        public float StartAngle, EndAngle, AngleIncrement, Range;
        public Pose OriginPose;
    }

    public class RaycastImpactPoint
    {
        public int ReadingIndex;
        public Vector3 Position;
        public MaterialProperties Material;
    }

    public class RaycastResult
    {
        public List<RaycastImpactPoint> ImpactPoints = new List<RaycastImpactPoint>();
    }

    public class PhysicsEngine
    {
        private readonly List<KeyValuePair<VisualEntity, BoxShape>> _boxes = new List<KeyValuePair<VisualEntity, BoxShape>>();
        private int[] _ground;
        private int _groundWidth, _groundHeight;
        private float _metresPerPixel;

        internal void Insert(VisualEntity owner, BoxShape box)
        {
            _boxes.Add(new KeyValuePair<VisualEntity, BoxShape>(owner, box));
        }

        /// <summary>
        /// Lays the picture on the X-Z plane, centred on the origin: pixel column u lies at
        /// x = (u - width/2) * metresPerPixel and row v at z = (v - height/2) * metresPerPixel.
        /// </summary>
        public void SetGround(Bitmap picture, float metresPerPixel)
        {
            _groundWidth = picture.Width;
            _groundHeight = picture.Height;
            _metresPerPixel = metresPerPixel;
            _ground = new int[_groundWidth * _groundHeight];
            BitmapData data = picture.LockBits(new Rectangle(0, 0, _groundWidth, _groundHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int v = 0; v < _groundHeight; v++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + v * data.Stride, _ground, v * _groundWidth, _groundWidth);
            picture.UnlockBits(data);
        }

        /// <summary>The ground's colour as 0x00RRGGBB at a point; black off the picture.</summary>
        internal int GroundColor(float x, float z)
        {
            if (_ground == null) return 0;
            int u = (int)Math.Floor(x / _metresPerPixel + _groundWidth / 2f);
            int v = (int)Math.Floor(z / _metresPerPixel + _groundHeight / 2f);
            if (u < 0 || v < 0 || u >= _groundWidth || v >= _groundHeight) return 0;
            return _ground[v * _groundWidth + u] & 0xFFFFFF;
        }

        /// <summary>
        /// Angle 0 points along +Z of OriginPose and angles turn about its Y axis. Each ray reports
        /// the nearest box it enters within Range; a box that holds the origin is not seen.
        /// </summary>
        public Port<RaycastResult> Raycast2D(RaycastProperties properties)
        {
            RaycastResult result = new RaycastResult();
            Num.Matrix4x4 rotation = Num.Matrix4x4.CreateFromQuaternion(VisualEntity.ToNum(properties.OriginPose.Orientation));
            Vector3 p = properties.OriginPose.Position;
            Num.Vector3 origin = new Num.Vector3(p.X, p.Y, p.Z);
            int count = (int)Math.Round((properties.EndAngle - properties.StartAngle) / properties.AngleIncrement) + 1;
            for (int i = 0; i < count; i++)
            {
                double angle = (properties.StartAngle + i * properties.AngleIncrement) * Math.PI / 180;
                Num.Vector3 direction = Num.Vector3.TransformNormal(new Num.Vector3((float)Math.Sin(angle), 0, (float)Math.Cos(angle)), rotation);
                float nearest = properties.Range;
                BoxShape hit = null;
                foreach (KeyValuePair<VisualEntity, BoxShape> box in _boxes)
                {
                    float t = Enter(box.Value.BoxState, VisualEntity.PoseMatrix(box.Value.State.LocalPose) * box.Key.World, origin, direction);
                    if (t <= nearest)
                    {
                        nearest = t;
                        hit = box.Value;
                    }
                }
                if (hit == null) continue;
                Num.Vector3 at = origin + direction * nearest;
                result.ImpactPoints.Add(new RaycastImpactPoint { ReadingIndex = i, Position = new Vector3(at.X, at.Y, at.Z), Material = hit.State.Material });
            }
            Port<RaycastResult> port = new Port<RaycastResult>();
            port.Post(result);
            return port;
        }

        /// <summary>Distance along the ray to where it enters the box, or infinity.</summary>
        private static float Enter(BoxShapeProperties box, Num.Matrix4x4 world, Num.Vector3 origin, Num.Vector3 direction)
        {
            Num.Matrix4x4 inverse;
            Num.Matrix4x4.Invert(world, out inverse);
            Num.Vector3 o = Num.Vector3.Transform(origin, inverse);
            Num.Vector3 d = Num.Vector3.TransformNormal(direction, inverse);
            float[] half = { box.Dimensions.X / 2, box.Dimensions.Y / 2, box.Dimensions.Z / 2 };
            float[] os = { o.X, o.Y, o.Z };
            float[] ds = { d.X, d.Y, d.Z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int k = 0; k < 3; k++)
            {
                if (ds[k] == 0)
                {
                    if (Math.Abs(os[k]) > half[k]) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (-half[k] - os[k]) / ds[k], t2 = (half[k] - os[k]) / ds[k];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter > 0 && enter <= exit ? enter : float.PositiveInfinity;
        }
    }
}
