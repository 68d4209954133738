using System;
using System.Drawing;
using System.Threading;
using CS.Base.RobotDesign;
using CSR;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework.Graphics;
using ZALVETIA.Rescue.Lib;

namespace Example
{
    /// <summary>
    /// Does the simulation host's part with the stand-in engine: builds a design, sets the robot
    /// and a wall into the world, hands the robot to a control program and runs frames.
    /// Usage: Example (LIBRARY | --net PORT) [--frames N] [--wall METRES] [--ground PICTURE]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 2 when neither a library nor a port is given, 1 when the library can't be loaded
        /// and 0 after the frames have run.
        /// </summary>
        public static int Main(string[] args)
        {
            string library = null, ground = null;
            // A port of -1 means no network link; with "--net 0" the server picks a free port, and
            // that port is the one printed.
            int port = -1, frames = 20;
            float wall = 0.5f;
            for (int i = 0; i < args.Length; i++)
            {
                // Each flag takes the next argument as its value and skips it. Any argument that
                // isn't a flag is taken as the library, and the last one given wins.
                if (args[i] == "--net") port = int.Parse(args[++i]);
                else if (args[i] == "--frames") frames = int.Parse(args[++i]);
                else if (args[i] == "--wall") wall = float.Parse(args[++i]);
                else if (args[i] == "--ground") ground = args[++i];
                else library = args[i];
            }
            if (library == null && port < 0)
            {
                Console.Error.WriteLine("Usage: Example (LIBRARY | --net PORT) [--frames N] [--wall METRES] [--ground PICTURE]");
                return 2;
            }

            PhysicsEngine engine = new PhysicsEngine();
            engine.SetGround(ground != null ? new Bitmap(ground) : PlainGround(), 0.01f);
            DIY_WheelWithArm_RobotEntity robot = CreateWorld(engine, BuildDesign(), wall);
            // When both a library and "--net" are given, the port is checked first, so the library
            // is never loaded.
            if (port >= 0)
            {
                Console.WriteLine("Listening for the control program on UDP port " + AI_UDPServer.Start(robot.Team, port, robot));
                robot.bNetAI = true;
            }
            else if (!robot.LoadAI(library))
            {
                Console.Error.WriteLine("LoadAI failed: " + library);
                return 1;
            }
            robot.Start();
            robot.Play();

            string[] log = null;
            for (int frame = 1; frame <= frames; frame++)
            {
                // Each frame is 0.1 s of simulated time and the application time is the running
                // total, so frame 3 gets 0.3 s. With the 50 ms pause below, simulated time runs
                // about twice as fast as the wall clock.
                robot.Update(new FrameUpdate(0.1, frame * 0.1));
                robot.ExeAI(frame, 0, 1);
                int usF, usB, usL, usR, csL, csR, compass;
                float speedL, speedR;
                robot.GetSensorValue(out usF, out usB, out usL, out usR, out csL, out csR, out compass, out speedL, out speedR);
                // The archive string is split into CRLF-terminated lines with blank lines dropped;
                // only its last line feeds the wheel and LED1 columns of this frame's printout.
                log = robot.Get_AI_ArchiveString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                string last = log[log.Length - 1];
                Console.WriteLine("frame {0}: US F{1} B{2} L{3} R{4} CS L{5} R{6} compass {7} wheels {8} {9} LED1 {10} {11}",
                    frame, usF, usB, usL, usR, csL, csR, compass, Field(last, "W1"), Field(last, "W2"), Field(last, "LED1"), robot.RobSearchState);
                Thread.Sleep(50);
            }
            Console.WriteLine("log lines: " + log.Length);
            Console.WriteLine("last: " + log[log.Length - 1]);
            robot.Stop();
            // Called in library mode as well; with no links it only clears an empty table.
            AI_UDPServer.Stop();
            return 0;
        }

        /// <summary>
        /// Looks for the first ';'-separated field of the form name:value and returns the text
        /// after the colon, or "" when none matches. For "W1:50;W2:-20", asking for W2 gives "-20".
        /// Because the colon is part of the test, asking for W1 doesn't match a field "W10:5".
        /// </summary>
        private static string Field(string line, string name)
        {
            foreach (string field in line.Split(';'))
                if (field.StartsWith(name + ":")) return field.Substring(name.Length + 1);
            return "";
        }

        /// <summary>
        /// A 400 x 400 picture of one colour, so every ground sample reads the same value.
        /// </summary>
        private static Bitmap PlainGround()
        {
            Bitmap picture = new Bitmap(400, 400);
            using (Graphics g = Graphics.FromImage(picture)) g.Clear(Color.FromArgb(200, 180, 40));
            return picture;
        }

        /// <summary>
        /// Yaw goes into Orientation.Y and pitch into Orientation.X, the degree order SensorDesign
        /// and GetPose use, with roll left at 0.
        /// </summary>
        private static RE_Component Part(COMPONENT_ENUM kind, float x, float y, float z, float yaw = 0, float pitch = 0)
        {
            return new RE_Component { Component = kind, Sensor = new SensorDesign { Position = new Vector3(x, y, z), Orientation = new Vector3(pitch, yaw, 0) } };
        }

        /// <summary>
        /// Every wheel gets the same 0.05 kg mass; only the kind, position and radius vary.
        /// </summary>
        private static RE_Component Wheel(COMPONENT_ENUM kind, float x, float y, float z, float radius)
        {
            return new RE_Component { Component = kind, Wheel = new WheelDesign { radius = radius, Mass = 0.05f, Position = new Vector3(x, y, z) } };
        }

        /// <summary>
        /// A differential robot facing +Z (left is +X): a 16 cm chassis, wheels of 3 cm radius
        /// and a caster, range sensors on all four sides, colour sensors looking down at the front,
        /// LED1, LED2 and the team LED.
        /// </summary>
        public static RE_Interface BuildDesign()
        {
            LinkerDesign chassis = new LinkerDesign { Mass = 1.0f };
            // The box is centred 5 cm up and is 16 cm wide and deep, so its sides lie 0.08 m from
            // the centre.
            chassis.Boxes.Add(new BoxShapeProperties("Chassis", 1.0f, new Pose(new Vector3(0, 0.05f, 0)), new Vector3(0.16f, 0.06f, 0.16f)));
            RE_Interface design = new RE_Interface { type = RobotType.Differential };
            design.Components.Add(new RE_Component { Component = COMPONENT_ENUM.CHASSIS, Linker = chassis });
            // The drive wheels sit at x = ±0.09, just outside the 0.08 m chassis side. Their axle
            // height of 0.03 m equals their radius, so they touch y = 0; the caster likewise has
            // radius 0.01 at height 0.01.
            design.Components.Add(Wheel(COMPONENT_ENUM.LEFT_WHEEL, 0.09f, 0.03f, 0, 0.03f));
            design.Components.Add(Wheel(COMPONENT_ENUM.RIGHT_WHEEL, -0.09f, 0.03f, 0, 0.03f));
            design.Components.Add(Wheel(COMPONENT_ENUM.CASTER_WHEEL, 0, 0.01f, -0.07f, 0.01f));
            // Range sensors sit at 0.085 m, just past the chassis faces. Their yaw turns each one
            // outward: 180 for back, 90 for left (+X) and -90 for right.
            design.Components.Add(Part(COMPONENT_ENUM.US_SENSOR_FRONT, 0, 0.05f, 0.085f));
            design.Components.Add(Part(COMPONENT_ENUM.US_SENSOR_BACK, 0, 0.05f, -0.085f, 180));
            design.Components.Add(Part(COMPONENT_ENUM.US_SENSOR_LEFT, 0.085f, 0.05f, 0, 90));
            design.Components.Add(Part(COMPONENT_ENUM.US_SENSOR_RIGHT, -0.085f, 0.05f, 0, -90));
            // A pitch of -90 tips the colour sensors to face the ground, 1 cm above it and 7 cm
            // ahead of the centre.
            design.Components.Add(Part(COMPONENT_ENUM.COLOR_SENSOR_LEFT, 0.03f, 0.01f, 0.07f, 0, -90));
            design.Components.Add(Part(COMPONENT_ENUM.COLOR_SENSOR_RIGHT, -0.03f, 0.01f, 0.07f, 0, -90));
            design.Components.Add(Part(COMPONENT_ENUM.LED1, 0.02f, 0.09f, 0));
            design.Components.Add(Part(COMPONENT_ENUM.LED2, -0.02f, 0.09f, 0));
            design.Components.Add(Part(COMPONENT_ENUM.TEAM_LED, 0, 0.1f, -0.03f));
            return design;
        }

        /// <summary>
        /// The robot at the origin, made with competition type 0 and the front camera, and a wall
        /// whose near face is the given distance ahead of it; both initialized.
        /// </summary>
        public static DIY_WheelWithArm_RobotEntity CreateWorld(PhysicsEngine engine, RE_Interface design, float wall)
        {
            GraphicsDevice device = new GraphicsDevice();
            DIY_WheelWithArm_RobotEntity robot = new DIY_WheelWithArm_RobotEntity(0, new Vector3(0, 0, 0), design, true);
            robot.State.Name = "Robot";
            robot.Team = 0;
            robot.SpeedRatio = 1;
            BoxShape wallBox = new BoxShape(new BoxShapeProperties("Wall", 10, new Pose(), new Vector3(2, 0.3f, 0.05f)));
            // The wall is 5 cm thick, so its centre is put half a thickness beyond the requested
            // distance: with the default 0.5 the centre is at z = 0.525. A centre height of 0.15
            // m, half of its 0.3 m height, stands it on the ground.
            SingleShapeEntity wallEntity = new SingleShapeEntity(wallBox, new Vector3(0, 0.15f, wall + 0.025f));
            wallEntity.Initialize(device, engine);
            robot.Initialize(device, engine);
            return robot;
        }
    }
}
