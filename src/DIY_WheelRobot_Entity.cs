using System.Collections.Generic;
using CS.Base.RobotDesign;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework.Graphics;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// A wheeled robot: chassis boxes with two drive wheels and a caster, or with four wheels when
    /// omnidirectional. The subclass fills the fields from a design, then calls
    /// ConstructStateMembers.
    /// </summary>
    [DataContract]
    public class DIY_WheelRobot_Entity : VisualEntity
    {
        protected float MASS;
        protected List<BoxShape> chassisShapes;
        protected float DIY_WHEEL_RADIUS;
        protected float DIY_WHEEL_MASS;
        protected string WheelMesh;
        protected Vector3 DIY_LEFT_WHEEL_POSITION;
        protected Vector3 DIY_RIGHT_WHEEL_POSITION;
        protected Vector3 DIY_FRONT_WHEEL_POSITION;
        protected Vector3 DIY_BACK_WHEEL_POSITION;
        protected Vector3 DIY_CASTER_WHEEL_POSITION;
        protected float DIY_CASTER_WHEEL_RADIUS;
        protected RobotType DIY_Type;
        protected float SpeedScaling;
        protected bool bBotNRoll;

        public WheelEntity LeftWheel;
        public WheelEntity RightWheel;
        public WheelEntity FrontWheel;
        public WheelEntity BackWheel;

        protected void ConstructStateMembers()
        {
            State.PhysicsPrimitives.AddRange(chassisShapes);
            LeftWheel = CreateWheel(COMPONENT_ENUM.LEFT_WHEEL, DIY_LEFT_WHEEL_POSITION);
            RightWheel = CreateWheel(COMPONENT_ENUM.RIGHT_WHEEL, DIY_RIGHT_WHEEL_POSITION);
            if (DIY_Type == RobotType.Omnidirectional)
            {
                FrontWheel = CreateWheel(COMPONENT_ENUM.FRONT_WHEEL, DIY_FRONT_WHEEL_POSITION);
                BackWheel = CreateWheel(COMPONENT_ENUM.BACK_WHEEL, DIY_BACK_WHEEL_POSITION);
            }
            else State.PhysicsPrimitives.Add(new SphereShape(new SphereShapeProperties(0, new Pose(DIY_CASTER_WHEEL_POSITION), DIY_CASTER_WHEEL_RADIUS)));
        }

        private WheelEntity CreateWheel(COMPONENT_ENUM name, Vector3 position)
        {
            WheelShapeProperties wheel = new WheelShapeProperties(name.ToString(), DIY_WHEEL_MASS, DIY_WHEEL_RADIUS);
            wheel.LocalPose = new Pose(position);
            WheelEntity entity = new WheelEntity(wheel);
            entity.State.Assets.Mesh = WheelMesh;
            return entity;
        }

        /// <summary>
        /// Commands run from -100 to 100. A command c turns the rim at c * SpeedScaling * ratio /
        /// 1000 m/s (0.24 m/s for 100 at ratio 1), so the axle speed is that over the wheel radius
        /// in rad/s.
        /// </summary>
        protected void SetSpeedInner(float left, float right, float ratio)
        {
            LeftWheel.Wheel.WheelState.AxleSpeed = AxleSpeed(left, ratio);
            RightWheel.Wheel.WheelState.AxleSpeed = AxleSpeed(right, ratio);
        }

        private float AxleSpeed(float command, float ratio)
        {
            return command * SpeedScaling * ratio / 1000 / DIY_WHEEL_RADIUS;
        }

        public void SetSpeed(float left, float right)
        {
            SetSpeedInner(left, right, 1);
        }

        public void SetSpeed(float left, float right, float front, float back)
        {
            SetSpeedInner(left, right, 1);
            FrontWheel.Wheel.WheelState.AxleSpeed = AxleSpeed(front, 1);
            BackWheel.Wheel.WheelState.AxleSpeed = AxleSpeed(back, 1);
        }

        /// <summary>Registers the chassis boxes after the children are set up.</summary>
        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            base.Initialize(device, physicsEngine);
            CreateAndInsertPhysicsEntity(physicsEngine);
        }
    }
}
