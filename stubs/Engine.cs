// Stand-in for Microsoft.Robotics.Simulation.Engine (the simulation engine of Microsoft Robotics
// Developer Studio 4): entities in a tree, each child's State.Pose relative to its parent, with
// Initialize and Update reaching the children. Nothing is drawn; a camera samples the ground
// picture that the physics engine holds.
using System;
using System.Collections.Generic;
using Microsoft.Ccr.Core;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework.Graphics;
using XnaFramework = Microsoft.Xna.Framework;
using Num = System.Numerics;

namespace Microsoft.Robotics.Simulation
{
    public static class TypeConversion
    {
        public static XnaFramework.Vector3 ToXNA(Vector3 v) { return new XnaFramework.Vector3(v.X, v.Y, v.Z); }
        public static XnaFramework.Quaternion ToXNA(Quaternion q) { return new XnaFramework.Quaternion(q.X, q.Y, q.Z, q.W); }
        public static Vector3 FromXNA(XnaFramework.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        public static Quaternion FromXNA(XnaFramework.Quaternion q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
    }
}

namespace Microsoft.Robotics.Simulation.Engine
{
    public class GenericObjectEditor
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequiresParentAttribute : Attribute
    {
    }

    public class FrameUpdate
    {
        public FrameUpdate(double elapsedTime, double applicationTime)
        {
            ElapsedTime = elapsedTime;
            ApplicationTime = applicationTime;
        }

        public double ElapsedTime { get; private set; }
        public double ApplicationTime { get; private set; }
    }

    public class MassDensity
    {
        public float Mass;
    }

    public class EntityAssets
    {
        public string Mesh;
    }

    public class EntityState
    {
        public string Name;
        public Pose Pose = new Pose();
        public MassDensity MassDensity = new MassDensity();
        public EntityAssets Assets = new EntityAssets();
        public List<Shape> PhysicsPrimitives = new List<Shape>();
    }

    public class VisualEntityMesh
    {
        public Texture2D[] Textures = new Texture2D[1];
    }

    public class VisualEntity
    {
        private readonly List<VisualEntity> _children = new List<VisualEntity>();

        public EntityState State { get; private set; } = new EntityState();
        public EntityState EntityState { get { return State; } }
        public VisualEntity Parent { get; private set; }
        public IEnumerable<VisualEntity> Children { get { return _children; } }
        public PhysicsEngine PhysicsEngine { get; private set; }
        public bool HasBeenInitialized { get; set; }
        public string InitError { get; set; }
        public List<VisualEntityMesh> Meshes { get; } = new List<VisualEntityMesh>();
        public Vector3 MeshRotation { get; set; }
        public Vector3 MeshTranslation { get; set; }
        public Vector3 MeshScale { get; set; }

        /// <summary>State.Pose.Position.</summary>
        public XnaFramework.Vector3 Position
        {
            get { return TypeConversion.ToXNA(State.Pose.Position); }
            set { State.Pose.Position = TypeConversion.FromXNA(value); }
        }

        /// <summary>State.Pose.Orientation in degrees: X pitch, Y yaw, Z roll.</summary>
        public XnaFramework.Vector3 Rotation
        {
            get
            {
                Quaternion q = State.Pose.Orientation;
                double pitch = Math.Asin(Math.Max(-1, Math.Min(1, 2 * (q.W * q.X - q.Y * q.Z))));
                double yaw = Math.Atan2(2 * (q.X * q.Z + q.W * q.Y), 1 - 2 * (q.X * q.X + q.Y * q.Y));
                double roll = Math.Atan2(2 * (q.X * q.Y + q.W * q.Z), 1 - 2 * (q.X * q.X + q.Z * q.Z));
                return new XnaFramework.Vector3((float)(pitch * 180 / Math.PI), (float)(yaw * 180 / Math.PI), (float)(roll * 180 / Math.PI));
            }
            set
            {
                float toRadians = (float)(Math.PI / 180);
                State.Pose.Orientation = TypeConversion.FromXNA(XnaFramework.Quaternion.CreateFromYawPitchRoll(value.Y * toRadians, value.X * toRadians, value.Z * toRadians));
            }
        }

        public void InsertEntity(VisualEntity entity)
        {
            entity.Parent = this;
            _children.Add(entity);
        }

        public virtual void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            PhysicsEngine = physicsEngine;
            foreach (VisualEntity child in _children) child.Initialize(device, physicsEngine);
            HasBeenInitialized = true;
        }

        public virtual void Update(FrameUpdate update)
        {
            foreach (VisualEntity child in _children) child.Update(update);
        }

        public virtual void Dispose()
        {
        }

        /// <summary>Registers the entity's boxes, so raycasts see them where the entity is.</summary>
        public void CreateAndInsertPhysicsEntity(PhysicsEngine physicsEngine)
        {
            foreach (Shape shape in State.PhysicsPrimitives)
                if (shape is BoxShape) physicsEngine.Insert(this, (BoxShape)shape);
        }

        internal static Num.Quaternion ToNum(Quaternion q)
        {
            return new Num.Quaternion(q.X, q.Y, q.Z, q.W);
        }

        internal static Num.Matrix4x4 PoseMatrix(Pose pose)
        {
            return Num.Matrix4x4.CreateFromQuaternion(ToNum(pose.Orientation))
                * Num.Matrix4x4.CreateTranslation(pose.Position.X, pose.Position.Y, pose.Position.Z);
        }

        /// <summary>Local to world, through the parents' poses.</summary>
        internal Num.Matrix4x4 World
        {
            get { return Parent == null ? PoseMatrix(State.Pose) : PoseMatrix(State.Pose) * Parent.World; }
        }
    }

    /// <summary>One shape at a position; Initialize gives it one mesh with one texture slot.</summary>
    public class SingleShapeEntity : VisualEntity
    {
        public SingleShapeEntity()
        {
        }

        public SingleShapeEntity(Shape shape, Vector3 position)
        {
            State.PhysicsPrimitives.Add(shape);
            State.Pose.Position = position;
        }

        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            base.Initialize(device, physicsEngine);
            Meshes.Add(new VisualEntityMesh());
            CreateAndInsertPhysicsEntity(physicsEngine);
        }
    }

    public class WheelEntity : VisualEntity
    {
        public WheelEntity(WheelShapeProperties properties)
        {
            Wheel = new WheelShape(properties);
        }

        public WheelShape Wheel { get; private set; }
    }

    /// <summary>
    /// Looks straight down whatever its orientation: a capture is Width x Height pixels of the
    /// ground around the point under the world Eye, as wide as the field of view at Eye's height.
    /// </summary>
    public class CameraEntity : VisualEntity
    {
        public enum CameraModelType
        {
            Orbital
        }

        private readonly int _width, _height;

        public CameraEntity(int width, int height, float fieldOfView)
        {
            _width = width;
            _height = height;
            FieldOfView = fieldOfView;
        }

        public float Near { get; set; }
        public float Far { get; set; }
        public float FieldOfView { get; set; }
        public bool IsRealTimeCamera { get; set; }
        public CameraModelType CameraModel { get; set; }

        public XnaFramework.Vector3 Eye
        {
            get
            {
                Num.Vector3 t = World.Translation;
                return new XnaFramework.Vector3(t.X, t.Y, t.Z);
            }
        }

        /// <summary>Posts the pixels as 0x00RRGGBB ints, row by row.</summary>
        public void CaptureScene(PortSet<int[], Exception> result)
        {
            // The Robotics Developer Studio camera renders the scene it faces through the graphics
            // device, walls and robots included. This stub reads only the physics engine's ground
            // picture, so entities never appear in its images.
            if (PhysicsEngine == null)
            {
                result.Post(new InvalidOperationException("The camera has not been initialized."));
                return;
            }
            XnaFramework.Vector3 eye = Eye;
            // The real camera's image doesn't depend on a ground picture; here each pixel covers a
            // patch of ground that grows with the eye's height, and an eye at or below the ground
            // makes every pixel sample the same point.
            float pixel = 2 * Math.Max(eye.Y, 0) * (float)Math.Tan(FieldOfView / 2) / _width;
            int[] image = new int[_width * _height];
            for (int row = 0; row < _height; row++)
                for (int column = 0; column < _width; column++)
                    image[row * _width + column] = PhysicsEngine.GroundColor(
                        eye.X + (column + 0.5f - _width / 2f) * pixel, eye.Z + (row + 0.5f - _height / 2f) * pixel);
            result.Post(image);
        }
    }
}
