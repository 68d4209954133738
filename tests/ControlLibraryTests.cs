/*
 * Drives a robot through the control library named by Library. Each test builds a robot with
 * Loaded, steps the world so the sensors hold readings, and then calls ExeAI, checking wheel
 * speeds, the search state and the archive log. Readings change only on Step, so a test moves the
 * robot with ReplaceMyPose and steps before the ExeAI calls that should see the new position.
 * Every test that loads the library ends with UnLoadAI, and two of them also check what the robot
 * reports afterwards.
 */
using System.Linq;
using CS.Base.RobotDesign;
using ZALVETIA.Rescue.Lib;
using Xunit;
using static Tests.World;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Tests
{
    public class ControlLibraryTests
    {
        /// <summary>100 at ratio 1: 0.24 m/s over a 0.03 m radius, read back as 8 * 60 / 3.14159.</summary>
        private const float FullSpeed = 8 * 60f / 3.14159f;

        /// <summary>
        /// Fails the test at once if LoadAI refuses the library. Start comes before Play, the order
        /// in which NetTests sees the state frames 0 and then 1.
        /// </summary>
        private static DIY_WheelWithArm_RobotEntity Loaded(float wall, string name)
        {
            DIY_WheelWithArm_RobotEntity robot = Robot(wall);
            robot.State.Name = name;
            Assert.True(robot.LoadAI(Library));
            robot.Start();
            robot.Play();
            return robot;
        }

        private static string[] Log(DIY_WheelWithArm_RobotEntity robot)
        {
            // RemoveEmptyEntries drops the empty piece after a trailing CRLF, so the count holds
            // only written lines.
            return robot.Get_AI_ArchiveString().Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void J5_LibraryDrivesTheRobotFromItsSensors()
        {
            DIY_WheelWithArm_RobotEntity robot = Loaded(0.5f, "J5");
            // The first Step fills the sensors at the start position, where the front reads 41
            // (see J9). ExeAI then sees those readings and drives at full speed.
            Step(robot);
            robot.ExeAI(1, 0, 1);
            Assert.Equal(FullSpeed, LeftWheelSpeed(robot), 2);
            Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.Search, robot.RobSearchState);
            Assert.Equal(0, robot.GetTeleport());

            // At z = 0.3 the front reading drops to 11, as the debug text checked below shows. Of
            // the two Steps, the first makes the move and the second takes readings there.
            robot.ReplaceMyPose(new Vector3(0, 0, 0.3f));
            Step(robot, 2);
            // Calls 2 to 39 are 38 steps in which the library stops the wheels and reaches
            // FindObjectStart. With calls 1 and 40 they make the 40 log lines counted below.
            for (int i = 0; i < 38; i++) robot.ExeAI(2 + i, 0, 1);
            Assert.Equal(0f, LeftWheelSpeed(robot));
            Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObjectStart, robot.RobSearchState);
            Assert.Contains("LED1:11;", Log(robot).Last());
            robot.ExeAI(40, 0, 1);
            Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.FindObject, robot.RobSearchState);
            // FindObject starts with the unload position set to the robot's current z of 0.3.
            Assert.Equal(0.3f, robot.RulePos_Unload.Pos.Z);
            Assert.Equal(1, robot.RulePos_Unload.ObjCat);

            Assert.Equal("CTeam", robot.GetTeamName());
            Assert.Equal("team 1 game 1 front 11", robot.GetDebugInfo());
            Assert.Equal(1, robot.GetTeleport());
            string[] log = Log(robot);
            // Two header lines, AIFile and TeamName, then one line for each of the 40 ExeAI calls.
            Assert.Equal(2 + 40, log.Length);
            Assert.StartsWith("AIFile:" + Library, log[0]);
            Assert.Equal("TeamName:CTeam", log[1]);
            Assert.Equal(Library, robot.Get_AI_FileName());

            // StartSearch returns the state to Search and sets the unload X to 100.
            robot.StartSearch();
            Assert.Equal(DIY_WheelWithArm_RobotEntity.SearchState.Search, robot.RobSearchState);
            Assert.Equal(100f, robot.RulePos_Unload.Pos.X);
            robot.UnLoadAI();
        }

        [Fact]
        public void MissingLibraryFileIsRefused()
        {
            DIY_WheelWithArm_RobotEntity robot = Robot();
            // Both a path that does not exist and an existing file that is not the library (the
            // test assembly itself) are refused.
            Assert.False(robot.LoadAI(Library + ".missing"));
            Assert.False(robot.LoadAI(typeof(ControlLibraryTests).Assembly.Location));
        }

        [Fact]
        public void AfterUnLoadAIExeAIAppliesNoCommands()
        {
            DIY_WheelWithArm_RobotEntity robot = Loaded(0.5f, "J5Unload");
            Step(robot);
            robot.ExeAI(1, 0, 1);
            Assert.NotEqual(0f, LeftWheelSpeed(robot));
            robot.UnLoadAI();
            // ExeAI after UnLoadAI still adds a log line, as the 2 + 2 count shows. The wheels
            // read 0, the team name falls back to TeamName and the debug text to the empty string.
            robot.ExeAI(2, 0, 1);
            Assert.Equal(0f, LeftWheelSpeed(robot));
            Assert.Equal("TeamName", robot.GetTeamName());
            Assert.Equal("", robot.GetDebugInfo());
            Assert.Equal(2 + 2, Log(robot).Length);
        }

        [Fact]
        public void DelayedStepsSeeOlderReadings()
        {
            DIY_WheelWithArm_RobotEntity robot = Loaded(0.5f, "J5Delay");
            // Three Steps at the start position and two at z = 0.3 leave readings from the far
            // position behind the current ones.
            Step(robot, 3);
            robot.ReplaceMyPose(new Vector3(0, 0, 0.3f));
            Step(robot, 2);
            // With 3 as the second argument, the library sees readings from before the move and
            // keeps full speed. With 0 it sees the near wall and stops.
            robot.ExeAI(1, 3, 1);
            Assert.Equal(FullSpeed, LeftWheelSpeed(robot), 2);
            robot.ExeAI(2, 0, 1);
            Assert.Equal(0f, LeftWheelSpeed(robot));
            robot.UnLoadAI();
        }
    }
}
