/*
 * Runs a control program over UDP on loopback against AI_UDPServer and checks frames in both
 * directions. The constructor starts the server for team 5 with the robot, connects a client to
 * the port Start returns and turns on bNetAI. Dispose stops the server, so each test gets its own
 * server and socket. The test sends command frames that open with 204,221,255,216 and close with
 * 204,221,255,217 around a command int. The robot's frames that Next accepts open with
 * 255,216,204,221, and pictures travel as JPEG bytes wrapped in 255,216 and 255,217.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CSR;
using ZALVETIA.Rescue.Lib;
using Xunit;
using static Tests.World;

namespace Tests
{
    /// <summary>A control program on loopback, speaking the robot's frames.</summary>
    public class NetTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free local port.
        /// </summary>
        private readonly UdpClient _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly DIY_WheelWithArm_RobotEntity _robot;

        public NetTests()
        {
            _robot = Robot(0.5f);
            _robot.Team = 5;
            // Connect fixes the server's port as the peer, so Send needs no address.
            _client.Connect(IPAddress.Loopback, AI_UDPServer.Start(5, 0, _robot));
            // With a three-second timeout, a missing reply makes Receive throw a SocketException
            // instead of blocking the test.
            _client.Client.ReceiveTimeout = 3000;
            _robot.bNetAI = true;
        }

        public void Dispose()
        {
            AI_UDPServer.Stop();
            _client.Close();
        }

        private static byte[] Frame(int command, params byte[][] parts)
        {
            // BitConverter writes the command in the machine's byte order, which is little-endian
            // on the usual .NET hosts.
            IEnumerable<byte> data = new byte[] { 204, 221, 255, 216 }.Concat(BitConverter.GetBytes(command));
            foreach (byte[] part in parts) data = data.Concat(part);
            return data.Concat(new byte[] { 204, 221, 255, 217 }).ToArray();
        }

        private static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private void Send(byte[] datagram)
        {
            _client.Send(datagram, datagram.Length);
        }

        /// <summary>The next command frame of that kind, as its ints.</summary>
        private int[] Next(int command)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] d = _client.Receive(ref from);
                // Skips frames of other commands and datagrams that are not command frames, such
                // as picture data. The payload is the length less 12 bytes for the opening marker,
                // the command and the closing marker, so a 20-byte frame gives two ints.
                if (d[0] == 255 && d[1] == 216 && d[2] == 204 && d[3] == 221 && BitConverter.ToInt32(d, 4) == command)
                    return Enumerable.Range(0, (d.Length - 12) / 4).Select(i => BitConverter.ToInt32(d, 8 + 4 * i)).ToArray();
            }
        }

        private static void Until(Func<bool> condition)
        {
            // Polls up to 300 times at 10 ms, about three seconds, then asserts once more so that
            // a condition still false fails the test.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(10);
            Assert.True(condition());
        }

        [Fact]
        public void J6_ClientGetsFramesAndItsRepliesDriveTheRobot()
        {
            // Command 1 carries an int and an ASCII team name. The frame is handled
            // asynchronously, so the test polls until the name changes.
            Send(Frame(1, Ints(3), Encoding.ASCII.GetBytes("NetTeam")));
            Until(() => _robot.GetTeamName() == "NetTeam");
            _robot.Start();
            // Start and Play each send command 0 with team 5, the first with state 0 and the
            // second with state 1.
            Assert.Equal(new[] { 5, 0 }, Next(0));
            _robot.Play();
            Assert.Equal(new[] { 5, 1 }, Next(0));
            Step(_robot);
            _robot.ExeAI(1, 0, 1);
            int[] sensors = Next(2);
            // The 6 matches SensorPara_Num of this design, and 41 is the front reading at the
            // start position that J2 and J9 also show.
            Assert.Equal(new[] { 1, 6, 41, 186, 186, 186, 128, 128 }, sensors);

            // Splitting after byte 9 cuts the frame inside the command int, which checks that the
            // server joins a frame sent in two datagrams.
            byte[] command = Frame(4, Ints(50, -20, 0, 0));
            Send(command.Take(9).ToArray());
            Send(command.Skip(9).ToArray());
            Until(() => LeftWheelSpeed(_robot) > 0);
            float speed = LeftWheelSpeed(_robot);
            // 50 gives 50 * 2.4 / 1000 = 0.12 m/s. Over the 0.03 m radius that is 4, and times 60
            // / 3.14159 it is about 76.39, half of the FullSpeed that ControlLibraryTests gets for
            // 100.
            Assert.Equal(50 * 2.4f / 1000 / 0.03f * 60 / 3.14159f, speed, 2);
            // This drive frame carries one int instead of four. Once the debug text sent after it
            // has arrived, the wheel speed is still the one set from 50.
            Send(Frame(4, Ints(90)));
            Send(Frame(5, Encoding.ASCII.GetBytes("hello")));
            Until(() => _robot.GetDebugInfo() == "hello");
            Assert.Equal(speed, LeftWheelSpeed(_robot));
            Send(Frame(6, Ints(4)));
            Until(() => _robot.GetTeleport() == 4);
            Assert.True(_robot.IsConnected());

            Bitmap picture = Plain(Color.Red);
            MemoryStream jpeg = new MemoryStream();
            picture.Save(jpeg, ImageFormat.Jpeg);
            // The JPEG bytes already begin with 255,216 and end with 255,217. The extra pair
            // around them marks the datagram as a picture, which the robot decodes into
            // FrontCamBMP.
            byte[] image = new byte[] { 255, 216 }.Concat(jpeg.ToArray()).Concat(new byte[] { 255, 217 }).ToArray();
            Send(image);
            Until(() => _robot.FrontCamBMP != null);
            Assert.Equal(400, _robot.FrontCamBMP.Width);
        }

        [Fact]
        public void FrontCameraFrameReachesTheClientAsJpegThenLaserData()
        {
            // Sets team int 0 with the name Cam. Setting bAICam then makes the Step send the front
            // camera picture.
            Send(Frame(1, Ints(0), Encoding.ASCII.GetBytes("Cam")));
            Until(() => _robot.GetTeamName() == "Cam");
            _robot.bAICam = true;
            Step(_robot);
            List<byte> frame = new List<byte>();
            // Starts collecting at the first datagram that begins 255,216,255, which a command
            // frame's 255,216,204 does not match, and stops when the data ends in 255,217.
            while (frame.Count < 4 || frame[frame.Count - 1] != 217 || frame[frame.Count - 2] != 255)
            {
                IPEndPoint from = null;
                byte[] d = _client.Receive(ref from);
                if (frame.Count > 0 || (d[0] == 255 && d[1] == 216 && d[2] == 255)) frame.AddRange(d);
            }
            // Skip(2) drops the outer 255,216, so the stream starts at the JPEG's own start
            // marker.
            using (Bitmap seen = new Bitmap(new MemoryStream(frame.Skip(2).ToArray())))
                Assert.Equal(new Size(320, 240), seen.Size);
            // The laser frame follows the picture with 181 values, and the centre one matches J2's
            // 411 to 412.
            int[] laser = Next(7);
            Assert.Equal(181, laser.Length);
            Assert.InRange(laser[90], 411, 412);
        }

        [Fact]
        public void GetIdRepliesAreReadOnlyWhenWellFormed()
        {
            // A reply made of 204,221, command 1, an int and then the name bytes up to the closing
            // 204,221 gives the name, since 66,111,116 are ASCII for Bot. A frame cut short, one
            // with command 5 and null all give the empty string.
            Assert.Equal("Bot", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(new byte[] { 204, 221, 1, 0, 0, 0, 9, 0, 0, 0, 66, 111, 116, 204, 221 }));
            Assert.Equal("", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(new byte[] { 204, 221, 1, 0, 0 }));
            Assert.Equal("", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(new byte[] { 204, 221, 5, 0, 0, 0, 9, 0, 0, 0, 66, 204, 221 }));
            Assert.Equal("", DIY_WheelWithArm_RobotEntity.AI_Net_GetID(null));
        }

        [Fact]
        public void ConnectionLastsThreeSecondsAfterTheLastPackage()
        {
            // No package has arrived since the constructor, so after 3.1 s the connection has
            // lapsed. ProcessPackage, called directly rather than over UDP, renews it and applies
            // command 6.
            Thread.Sleep(3100);
            Assert.False(_robot.IsConnected());
            _robot.ProcessPackage(new byte[] { 204, 221, 6, 0, 0, 0, 2, 0, 0, 0, 204, 221 });
            Assert.True(_robot.IsConnected());
            Assert.Equal(2, _robot.GetTeleport());
        }
    }
}
