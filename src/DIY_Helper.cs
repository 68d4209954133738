using System;
using System.Collections.Generic;
using CS.Base.RobotDesign;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Physics;
using Xna = Microsoft.Xna.Framework;

namespace CSR
{
    /// <summary>Reads a robot design into the simulation's types.</summary>
    public static class DIY_Helper
    {
        /// <summary>The design's first part of that kind, or null.</summary>
        public static RE_Component FindComponent(RE_Interface design, COMPONENT_ENUM component)
        {
            return design.Components.Find(c => c.Component == component);
        }

        /// <summary>Orientation in degrees: X pitch, Y yaw, Z roll.</summary>
        public static Pose GetPose(Vector3 position, Vector3 orientation)
        {
            float toRadians = (float)(Math.PI / 180);
            Xna.Quaternion q = Xna.Quaternion.CreateFromYawPitchRoll(orientation.Y * toRadians, orientation.X * toRadians, orientation.Z * toRadians);
            return new Pose(position, TypeConversion.FromXNA(q));
        }

        public static List<BoxShape> GetBoxShapes(RE_Component component)
        {
            return component.Linker.Boxes.ConvertAll(box => new BoxShape(box));
        }
    }
}
