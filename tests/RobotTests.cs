/*
 * Checks robots built from designs in a world where nothing moves. It covers the parts each design
 * yields, the range, colour, compass and GPS readings, the LED textures and teleports. Most tests
 * build through Robot and Step from World. Readings are taken before a Step applies a pending
 * ReplaceMyPose, so a teleport shows in the readings one Step later (J9). Boxes from AddBox share
 * the robot's PhysicsEngine, and the colour tests lay a ground picture with SetGround.
 */
using System;
using System.Drawing;
using System.Linq;
using CS.Base.RobotDesign;
using Example;
using Microsoft.Ccr.Core;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework.Graphics;
using ZALVETIA.Rescue.Lib;
using Xunit;
using static Tests.World;

namespace Tests
{
    public class RobotTests
    {
        [Fact]
        public void J1_BuildsDifferentialAndOmnidirectionalRobotsFromDesigns()
        {
            // This Vector3 is the PhysicalModel type. ReplaceMyPose and Position use the XNA one,
            // spelled out in full below.
            DIY_WheelWithArm_RobotEntity robot = new DIY_WheelWithArm_RobotEntity(new Vector3(1, 0, 2), Program.BuildDesign());
            Assert.Equal("CHASSIS", robot.ToString());
            Assert.Equal(1.0f, robot.State.MassDensity.Mass);
            Assert.Equal(2f, robot.Position.Z);
            Assert.Equal(0.03f, robot.LeftWheel.Wheel.WheelState.Radius);
            Assert.Equal(-0.09f, robot.RightWheel.Wheel.WheelState.LocalPose.Position.X);
            Assert.Null(robot.FrontWheel);
            // The default design has four range sensors, three LEDs and two cameras. The robot
            // from World's Robot helper has a third camera.
            Assert.Equal(4, robot.Children.OfType<CLR_IREntity>().Count());
            Assert.Equal(3, robot.Children.OfType<LED_Light>().Count());
            Assert.Equal(2, robot.Children.OfType<CameraEntity>().Count());
            // Adding front and back wheels in the omnidirectional design raises the four actuator
            // values to six.
            Assert.Equal(6, robot.SensorPara_Num);
            Assert.Equal(4, robot.ActuatorPara_Num);
            Assert.True(robot.bComponent[(int)COMPONENT_ENUM.LED2]);
            Assert.False(robot.bComponent[(int)COMPONENT_ENUM.LED3]);
            Assert.NotNull(Child<LED_Light>(robot, COMPONENT_ENUM.TEAM_LED));
            Assert.Equal(3, Robot().Children.OfType<CameraEntity>().Count());

            RE_Interface design = Program.BuildDesign();
            design.type = RobotType.Omnidirectional;
            design.Components.Add(new RE_Component { Component = COMPONENT_ENUM.FRONT_WHEEL, Wheel = new WheelDesign { radius = 0.03f, Position = new Vector3(0, 0.03f, 0.09f) } });
            design.Components.Add(new RE_Component { Component = COMPONENT_ENUM.BACK_WHEEL, Wheel = new WheelDesign { radius = 0.03f, Position = new Vector3(0, 0.03f, -0.09f) } });
            DIY_WheelWithArm_RobotEntity omni = new DIY_WheelWithArm_RobotEntity(new Vector3(), design, false, false);
            omni.nickname = "Omni";
            // A nickname replaces the chassis name CHASSIS in ToString.
            Assert.Equal("Omni", omni.ToString());
            Assert.Equal(0.09f, omni.FrontWheel.Wheel.WheelState.LocalPose.Position.Z);
            Assert.Equal(-0.09f, omni.BackWheel.Wheel.WheelState.LocalPose.Position.Z);
            Assert.Equal(6, omni.ActuatorPara_Num);
            omni.Stop();
            // AxleSpeed is only held, so this checks the value Stop writes, not any wheel motion.
            Assert.Equal(0f, omni.BackWheel.Wheel.WheelState.AxleSpeed);
        }

        [Fact]
        public void WheelRadiusOverrideIsClampedAndSetsTheWheelHeight()
        {
            DIY_WheelWithArm_RobotEntity big = new DIY_WheelWithArm_RobotEntity(new Vector3(), Program.BuildDesign(), 0.05f);
            // A radius of 0.05 is clamped down to 0.040 and 0.01 is raised to 0.025. The wheel's
            // local Y follows the clamped radius.
            Assert.Equal(0.040f, big.LeftWheel.Wheel.WheelState.Radius);
            Assert.Equal(0.040f, big.RightWheel.Wheel.WheelState.LocalPose.Position.Y);
            DIY_WheelWithArm_RobotEntity small = new DIY_WheelWithArm_RobotEntity(new Vector3(), Program.BuildDesign(), 0.01f);
            Assert.Equal(0.025f, small.LeftWheel.Wheel.WheelState.Radius);
        }

        [Fact]
        public void J2_RangeSensorsReadWallsAtTheirDistance()
        {
            DIY_WheelWithArm_RobotEntity robot = Robot(wall: 0.5f);
            // The box's inner face lies at x = 0.325 - 0.025 = 0.3, and the box is 2 m long and
            // 0.3 m tall.
            AddBox(robot, new Vector3(0.325f, 0.15f, 0), new Vector3(0.05f, 0.3f, 2));
            Step(robot);
            int usF, usB, usL, usR, u;
            float f;
            robot.GetSensorValue(out usF, out usB, out usL, out usR, out u, out u, out u, out f, out f);
            // The left side reads 21 for the box face. Back and right read 186, as all three sides
            // do in NetTests' sensor frame without a box.
            Assert.Equal(new[] { 41, 186, 21, 186 }, new[] { usF, usB, usL, usR });
            int[] laser = Child<CLR_IREntity>(robot, COMPONENT_ENUM.US_SENSOR_FRONT).LaserData;
            Assert.Equal(181, laser.Length);
            Assert.InRange(laser[90], 411, 412);
            // The laser gives 181 rays on about ten times the ultrasonic scale. The centre ray 90
            // reads 411 to 412 where the front reads 41, ray 180 reads about 300 at the face 0.3 m
            // away, and ray 0 reads 1860 where the right reads 186.
            Assert.Equal(1860, laser[0]);
            Assert.InRange(laser[180], 299, 300);
        }

        [Fact]
        public void LaserDistanceComesFromTheCentreRaysOnly()
        {
            DIY_WheelWithArm_RobotEntity robot = Robot(wall: 0.5f);
            // A 4 cm box at x 0.11, z 0.2 sits off the centreline, and ray 135 meets it at about
            // 130.
            AddBox(robot, new Vector3(0.11f, 0.15f, 0.2f), new Vector3(0.04f, 0.3f, 0.04f));
            Step(robot);
            CLR_IREntity front = Child<CLR_IREntity>(robot, COMPONENT_ENUM.US_SENSOR_FRONT);
            Assert.InRange(front.LaserData[135], 129, 131);
            // Distance still reports the wall at about 0.412 m, so the near box that ray 135 sees
            // does not count.
            Assert.InRange(front.Distance, 0.411f, 0.413f);
        }

        [Fact]
        public void RangeFinderNeedsAParentAndTakesOneTarget()
        {
            CLR_IREntity sensor = new CLR_IREntity(new Pose());
            sensor.Initialize(new GraphicsDevice(), new PhysicsEngine());
            // With no parent entity, Initialize leaves the sensor uninitialized and puts the
            // reason in InitError instead of throwing.
            Assert.False(sensor.HasBeenInitialized);
            Assert.Contains("must be a child", sensor.InitError);
            sensor.Register(new Port<RaycastResult>());
            // A second Register throws, so a sensor accepts only one result port.
            Assert.Throws<InvalidOperationException>(() => sensor.Register(new Port<RaycastResult>()));
        }

        private static void AddBox(VisualEntity robot, Vector3 position, Vector3 size)
        {
            // Initializing the box with the robot's PhysicsEngine lets the range sensors' raycasts
            // hit it.
            new SingleShapeEntity(new BoxShape(new BoxShapeProperties("Box", 1, new Pose(), size)), position).Initialize(new GraphicsDevice(), robot.PhysicsEngine);
        }

        /// <summary>Dark blue, with orange under the left colour sensor and green at (0, 0.032).</summary>
        private static Bitmap ColourGround()
        {
            Bitmap picture = Plain(Color.FromArgb(0, 0, 90));
            using (Graphics g = Graphics.FromImage(picture))
            {
                // Orange covers pixel columns 200 to 399 and rows 205 to 399. The green patch,
                // columns 195 to 204 by rows 200 to 204, is drawn after it.
                g.FillRectangle(new SolidBrush(Color.FromArgb(240, 120, 0)), 200, 205, 200, 195);
                g.FillRectangle(new SolidBrush(Color.FromArgb(0, 200, 0)), 195, 200, 10, 5);
            }
            return picture;
        }

        [Fact]
        public void J3_ColourSensorsReadTheGroundUnderThem()
        {
            RE_Interface design = Program.BuildDesign().With(COMPONENT_ENUM.CS_SENSOR_LEFT_R, COMPONENT_ENUM.CS_SENSOR_LEFT_G);
            DIY_WheelWithArm_RobotEntity robot = Robot(design: design, ground: ColourGround());
            Step(robot);
            // With bRGBRealBot at its default, the left sensor reads 240 while the added R and G
            // channels read 120 and 0, and the right sensor reads 30.
            Assert.Equal(240, Read(robot, COMPONENT_ENUM.COLOR_SENSOR_LEFT));
            Assert.Equal(120, Read(robot, COMPONENT_ENUM.CS_SENSOR_LEFT_R));
            Assert.Equal(0, Read(robot, COMPONENT_ENUM.CS_SENSOR_LEFT_G));
            Assert.Equal(30, Read(robot, COMPONENT_ENUM.COLOR_SENSOR_RIGHT));
            robot.bRGBRealBot = false;
            Step(robot);
            // Turning bRGBRealBot off changes the same left reading from 240 to 120.
            Assert.Equal(120, Read(robot, COMPONENT_ENUM.COLOR_SENSOR_LEFT));
        }

        [Fact]
        public void CompetitionType1HasOnlyTheRightColourSensorOnTheCentreline()
        {
            PhysicsEngine engine = new PhysicsEngine();
            engine.SetGround(ColourGround(), 0.01f);
            // The leading 1 selects competition type 1, which builds only one camera.
            DIY_WheelWithArm_RobotEntity robot = new DIY_WheelWithArm_RobotEntity(1, new Vector3(), Program.BuildDesign(), false);
            robot.Initialize(new GraphicsDevice(), engine);
            Step(robot);
            Assert.Single(robot.Children.OfType<CameraEntity>());
            // The right sensor, on the centreline, reads 66, and the left reads 0 because none is
            // fitted.
            Assert.Equal(66, Read(robot, COMPONENT_ENUM.COLOR_SENSOR_RIGHT));
            Assert.Equal(0, Read(robot, COMPONENT_ENUM.COLOR_SENSOR_LEFT));
        }

        [Fact]
        public void J4_CompassAndGpsFollowATeleport()
        {
            RE_Interface design = Program.BuildDesign().With(COMPONENT_ENUM.COMPASS_SENSOR, COMPONENT_ENUM.GPS_POS_X, COMPONENT_ENUM.GPS_POS_Y, COMPONENT_ENUM.MATECOMID);
            DIY_WheelWithArm_RobotEntity robot = Robot(design: design);
            robot.TeammateState = 7;
            robot.ReplaceMyPose(new Microsoft.Xna.Framework.Vector3(-6, 0, -4), new Microsoft.Xna.Framework.Vector3(0, -90, 0));
            // The first Step still reads the old pose: compass 0 and GPS Y 500. The teleport to
            // (-6, 0, -4), turned -90 about Y, shows only on the second Step as 270 and 100, 100.
            Step(robot);
            Assert.Equal(0, Read(robot, COMPONENT_ENUM.COMPASS_SENSOR));
            Assert.Equal(500, Read(robot, COMPONENT_ENUM.GPS_POS_Y));
            Step(robot);
            Assert.Equal(270, Read(robot, COMPONENT_ENUM.COMPASS_SENSOR));
            Assert.Equal(100, Read(robot, COMPONENT_ENUM.GPS_POS_X));
            Assert.Equal(100, Read(robot, COMPONENT_ENUM.GPS_POS_Y));
            Assert.Equal(7, Read(robot, COMPONENT_ENUM.MATECOMID));
        }

        [Fact]
        public void GpsFollowsItsModesAndClamps()
        {
            RE_Interface design = Program.BuildDesign().With(COMPONENT_ENUM.GPS_POS_X, COMPONENT_ENUM.GPS_POS_Y);
            DIY_WheelWithArm_RobotEntity robot = Robot(design: design);
            // Calls UpdateGPSSensor directly, so the reading follows Position without a Step.
            Func<int[]> gps = () => { robot.UpdateGPSSensor(); return new[] { Read(robot, COMPONENT_ENUM.GPS_POS_X), Read(robot, COMPONENT_ENUM.GPS_POS_Y) }; };
            robot.Position = new Microsoft.Xna.Framework.Vector3(-20, 0, 10);
            // At (-20, 0, 10) both axes read 999.
            Assert.Equal(new[] { 999, 999 }, gps());
            robot.Position = new Microsoft.Xna.Framework.Vector3(0, 0, -6);
            Assert.Equal(new[] { 0, 0 }, gps());
            robot.Position = new Microsoft.Xna.Framework.Vector3(-7.5f, 0, -4.1f);
            // Mode 1 reads 2, 1 at (-7.5, 0, -4.1). A blind area zeroes the reading, and mode 0
            // also reads 0, 0.
            robot.SetAIPoseUpdate(1);
            Assert.Equal(new[] { 2, 1 }, gps());
            robot.bInBlindArea = true;
            Assert.Equal(new[] { 0, 0 }, gps());
            robot.bInBlindArea = false;
            robot.SetAIPoseUpdate(0);
            Assert.Equal(new[] { 0, 0 }, gps());
            robot.SetFieldOffset(new Microsoft.Xna.Framework.Vector3(0, 0, 0));
            // With a zero field offset, x = -1 m maps to field X 100, so one metre is 100 units
            // with the X sign reversed.
            Assert.Equal(100f, robot.GonvertTo_PositionOnField(new Microsoft.Xna.Framework.Vector3(-1, 0, 2)).X);
        }

        private static uint Pixel(VisualEntity led)
        {
            // The texture stub copies as many values as this array holds, so the LED texture must
            // have at least 256 pixels or Array.Copy throws.
            uint[] pixels = new uint[256];
            led.Meshes[0].Textures[0].GetData(pixels);
            return pixels[0];
        }

        [Fact]
        public void J8_LedTexturesFollowColourCodesAndTeam()
        {
            // Colours are packed with alpha in the high byte and red in the low byte, so Red is
            // 0xFF0000FF and Blue 0xFFFF0000.
            const uint White = 0xFFFFFFFF, Red = 0xFF0000FF, Gray = 0xFF888888, Blue = 0xFFFF0000;
            DIY_WheelWithArm_RobotEntity robot = Robot();
            LED_Light led = Child<LED_Light>(robot, COMPONENT_ENUM.LED1);
            Func<int, uint[]> frames = color =>
            {
                robot.SetLED(0, color);
                return Enumerable.Range(0, 6).Select(i => { Step(robot); return Pixel(led); }).ToArray();
            };
            // The cases run in order on one robot. Each sets a code and takes six Steps, so it
            // starts from the LED state the previous case left.
            Assert.Equal(new[] { White, White, Red, Red, Red, White }, frames(1));
            Assert.Equal(new[] { Gray, Gray, Gray, Gray, Gray, Gray }, frames(0));
            Assert.Equal(new[] { Gray, Gray, Blue, Blue, Blue, Blue }, frames(71));
            Assert.Equal(new[] { Red, Red, Red, Red, Red, Red }, frames(2));
            LED_Light team = Child<LED_Light>(robot, COMPONENT_ENUM.TEAM_LED);
            Step(robot);
            // The team LED shows blue before Team is set and red after Team is 1 and a Step.
            Assert.Equal(Blue, Pixel(team));
            robot.Team = 1;
            Step(robot);
            Assert.Equal(Red, Pixel(team));
        }

        [Fact]
        public void J9_TeleportTakesEffectAfterTheFramesReadings()
        {
            DIY_WheelWithArm_RobotEntity robot = Robot(wall: 0.5f);
            robot.ReplaceMyPose(new Microsoft.Xna.Framework.Vector3(0, 0, 0.2f));
            // ReplaceMyPose only queues the move, and Position changes at the next Step.
            Assert.Equal(0f, robot.Position.Z);
            Step(robot);
            Assert.Equal(0.2f, robot.Position.Z);
            // That Step's front reading, 41, is still from z = 0. The next Step shows 21 for z =
            // 0.2.
            Assert.Equal(41, Read(robot, COMPONENT_ENUM.US_SENSOR_FRONT));
            Step(robot);
            Assert.Equal(21, Read(robot, COMPONENT_ENUM.US_SENSOR_FRONT));
        }
    }
}
