/*
 * Builds the world the tests drive: a physics engine gets a ground bitmap and scale, then goes
 * with a design and wall value to Program.CreateWorld. Helpers step frames, read one slot from the
 * packed sensor data, find a child entity by component name, append components to a design and
 * read the left wheel speed. Parallel test runs are disabled for the assembly, so tests run one at
 * a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using CS.Base.RobotDesign;
using Example;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using ZALVETIA.Rescue.Lib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The example host's world: ground, wall and robot, joined as the example joins them.</summary>
    internal static class World
    {
        public static readonly string Library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libcontrol.so");

        public static DIY_WheelWithArm_RobotEntity Robot(float wall = 0.5f, RE_Interface design = null, Bitmap ground = null, float metresPerPixel = 0.01f)
        {
            PhysicsEngine engine = new PhysicsEngine();
            // The default ground is a 400×400 grey bitmap at 0.01 m a pixel, i.e. 4 m square.
            engine.SetGround(ground ?? Plain(Color.Gray), metresPerPixel);
            return Program.CreateWorld(engine, design ?? Program.BuildDesign(), wall);
        }

        public static Bitmap Plain(Color color)
        {
            Bitmap picture = new Bitmap(400, 400);
            using (Graphics g = Graphics.FromImage(picture)) g.Clear(color);
            return picture;
        }

        public static void Step(DIY_WheelWithArm_RobotEntity robot, int frames = 1)
        {
            // Each frame is a FrameUpdate(0.1, 0.1).
            for (int i = 0; i < frames; i++) robot.Update(new FrameUpdate(0.1, 0.1));
        }

        /// <summary>A sensor slot, read through the robot's own packing of the enabled sensors.</summary>
        public static int Read(DIY_WheelWithArm_RobotEntity robot, COMPONENT_ENUM slot)
        {
            int[] data;
            robot.GetData(out data);
            int index = 0;
            // Counts the enabled slots from US_SENSOR_FRONT up to, but not including, slot; with
            // the first two enabled, the third slot reads data[2].
            for (int i = (int)COMPONENT_ENUM.US_SENSOR_FRONT; i < (int)slot; i++) if (robot.bComponent[i]) index++;
            return data[index];
        }

        public static T Child<T>(VisualEntity robot, COMPONENT_ENUM part) where T : VisualEntity
        {
            // Single throws if no child, or more than one, has a name starting with the part name
            // followed by "--".
            return robot.Children.OfType<T>().Single(c => c.State.Name.StartsWith(part + "--"));
        }

        public static RE_Interface With(this RE_Interface design, params COMPONENT_ENUM[] parts)
        {
            // Components are appended in argument order, and the same design is returned for
            // chaining.
            foreach (COMPONENT_ENUM part in parts) design.Components.Add(new RE_Component { Component = part });
            return design;
        }

        public static float LeftWheelSpeed(DIY_WheelWithArm_RobotEntity robot)
        {
            int u;
            float left, right;
            // All seven int outputs go to one discarded variable; only the left value is kept.
            robot.GetSensorValue(out u, out u, out u, out u, out u, out u, out u, out left, out right);
            return left;
        }
    }
}
