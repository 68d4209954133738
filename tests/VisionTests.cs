/*
 * Checks the front camera's colour classification end to end. Colour ranges built with RGB2HSI are
 * saved and reloaded, a frame is stepped, and then both the colour-coded image and the raw frame
 * dump are inspected. The tests also check that range order decides ties, and check two RGB2HSI
 * results.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using CS.Base.Doc;
using ZALVETIA.Rescue.Lib;
using Xunit;
using static Tests.World;
using ColorRange = ZALVETIA.Rescue.Lib.DIY_WheelWithArm_RobotEntity.ColorRange;

namespace Tests
{
    public class VisionTests
    {
        /// <summary>
        /// The CS.R\\Colors.xml part is appended directly to whatever CSF.Get returns; the second
        /// test deletes this file before loading.
        /// </summary>
        private static readonly string ColorsFile = CSF.Get(CSFolder.RescueTemp) + "CS.R\\Colors.xml";

        /// <summary>A range of +-4 around the table's own h, s, l for a pixel of that colour.</summary>
        private static ColorRange Around(DIY_WheelWithArm_RobotEntity robot, string name, Color color)
        {
            int h = 0, s = 0, l = 0;
            // Each channel is masked with 0xFC, which clears its low two bits (255 becomes 252,
            // 128 stays 128), before conversion.
            robot.RGB2HSI(color.R & 0xFC, color.G & 0xFC, color.B & 0xFC, ref h, ref s, ref l);
            // Bounds are not clamped, so a value near 0 or 255 gives a bound below 0 or above 255.
            return new ColorRange(name, h - 4, s - 4, l - 4, h + 4, s + 4, l + 4);
        }

        /// <summary>
        /// Under the front camera (0.5 mm a pixel here): red where x &gt; 0, blue where x &lt; 0 and
        /// z &lt; 0, grey elsewhere; so image columns past 160 are red, and rows before 120 blue.
        /// </summary>
        private static DIY_WheelWithArm_RobotEntity CameraRobot(Bitmap ground)
        {
            DIY_WheelWithArm_RobotEntity robot = Robot(ground: ground, metresPerPixel: 0.001f);
            robot.State.Name = "J7";
            // The control library must load before the camera flags are set; the assertion stops
            // the test here if it does not.
            Assert.True(robot.LoadAI(Library));
            robot.bAICam = true;
            robot.bShowFrontCam = true;
            robot.bColorCodedImage = true;
            return robot;
        }

        private static int Shown(DIY_WheelWithArm_RobotEntity robot, int x, int y)
        {
            // Alpha is masked off so the pixel compares with 24-bit values such as 0x888888.
            return robot.FrontCamBMP.GetPixel(x, y).ToArgb() & 0xFFFFFF;
        }

        [Fact]
        public void J7_FrontCameraShowsColourClassesAndSavesARawFrame()
        {
            Bitmap ground = Plain(Color.Gray);
            using (Graphics g = Graphics.FromImage(ground))
            {
                // The red band is columns 200 to 399 of every row; blue fills the top-left 200×200
                // quarter, and grey remains in the bottom-left.
                g.FillRectangle(Brushes.Red, 200, 0, 200, 400);
                g.FillRectangle(Brushes.Blue, 0, 0, 200, 200);
            }
            DIY_WheelWithArm_RobotEntity robot = CameraRobot(ground);
            robot.colors = new List<ColorRange> { Around(robot, "red", Color.Red), Around(robot, "blue", Color.Blue) };
            // Save, clear, then load round-trips the list; the next assertion checks that names
            // and order survive.
            robot.SaveColorRanges();
            robot.colors = null;
            robot.LoadColorRanges();
            Assert.Equal(new[] { "red", "blue" }, robot.colors.ConvertAll(c => c.Name));
            robot.bSaveBMPData = true;
            robot.BMPDataFile = Path.Combine(Path.GetTempPath(), "frontcam.raw");
            Step(robot);

            // Column 240 is past 160 and row 60 is before 120, so this pixel is red.
            Assert.Equal(robot.colors[0].Value, Shown(robot, 240, 60));
            Assert.Equal(robot.colors[1].Value, Shown(robot, 80, 60));
            // Grey matches neither range, so the expected pixel is 0x888888.
            Assert.Equal(0x888888, Shown(robot, 80, 180));
            Assert.InRange(robot.colors[0].Value >> 16, 0xF0, 0xFF);
            Assert.InRange(robot.colors[1].Value & 0xFF, 0xF0, 0xFF);
            byte[] raw = File.ReadAllBytes(robot.BMPDataFile);
            Assert.Equal(320 * 240 * 4, raw.Length);
            // Row 60, column 80 starts at byte (60 × 320 + 80) × 4 = 77120; the raw frame holds
            // the blue pixel there, not a class value.
            Assert.Equal(0x0000FF, System.BitConverter.ToInt32(raw, (60 * 320 + 80) * 4));
            // The save flag is expected to be cleared once one frame has been written.
            Assert.False(robot.bSaveBMPData);
            robot.UnLoadAI();
        }

        [Fact]
        public void FirstMatchingRangeWinsAndAMissingFileKeepsTheList()
        {
            File.Delete(ColorsFile);
            DIY_WheelWithArm_RobotEntity robot = CameraRobot(Plain(Color.Gray));
            // The first range spans 0 to 255 on every axis, so grey matches both ranges.
            List<ColorRange> ranges = new List<ColorRange> { new ColorRange("any", 0, 0, 0, 255, 255, 255), Around(robot, "grey", Color.Gray) };
            robot.colors = ranges;
            robot.LoadColorRanges();
            // Same checks reference identity, so the loader must leave this exact list object in
            // place.
            Assert.Same(ranges, robot.colors);
            Step(robot);
            Assert.Equal(robot.colors[0].Value, Shown(robot, 10, 10));
            robot.UnLoadAI();
        }

        [Fact]
        public void Rgb2HsiGivesTheValuesOfItsComment()
        {
            DIY_WheelWithArm_RobotEntity robot = Robot();
            int h = -1, s = -1, l = -1;
            robot.RGB2HSI(0, 0, 255, ref h, ref s, ref l);
            // Pure blue gives h 0, s 255, l 128; mid grey gives h 0, s 0, l 128.
            Assert.Equal(new[] { 0, 255, 128 }, new[] { h, s, l });
            robot.RGB2HSI(128, 128, 128, ref h, ref s, ref l);
            Assert.Equal(new[] { 0, 0, 128 }, new[] { h, s, l });
        }
    }
}
