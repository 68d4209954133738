/*
 * Simulates a wheeled competition robot in the physics simulation and links it to a controller
 * program, either a DLL loaded through AILoader or a remote client reached over UDP. On each
 * Update the entity reads its sensors into the shared _SensorValues array and keeps a ten-frame
 * history of it. The sensors are ultrasonic rays, small color cameras, compass, tilt, field
 * position and timer. ExeAI sends a sensor snapshot to the controller. In DLL mode it applies the
 * returned actuator values to wheels and LEDs at once; in network mode, replies arriving through
 * Receive_AIData drive the same SetActuatorCommand. A front camera can feed the controller and a
 * local color-segmentation pipeline that turns frames into colored patches, and a search state
 * machine watches the LED1 command while the robot stands still.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace ZALVETIA.Rescue.Lib
{
    using Microsoft.Dss.Core.Attributes;
    using System.ComponentModel;
    using Microsoft.Robotics.Simulation;
    using Microsoft.Robotics.Simulation.Engine;    
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Robotics.Simulation.Physics;
    using Microsoft.Xna.Framework;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;
    using Drawing = System.Drawing;
    using Microsoft.Ccr.Core;
    using CSR;
    using System.IO;
    using CS.Base.RobotDesign;
    using Doc = CS.Base.Doc;

    /// <summary>
    /// Adds sensor children, controller plumbing and image processing to the wheeled robot entity.
    /// Construction builds the chassis and children from an RE_Interface. Initialize must run
    /// before frames are processed, because it allocates the color-segmentation buffers, rebinds
    /// child fields and creates the task queue the camera capture handlers run on.
    /// </summary>
    [DataContract]
    [Editor(typeof(GenericObjectEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [Browsable(false)]
    public class DIY_WheelWithArm_RobotEntity: DIY_WheelRobot_Entity
    {
        #region Recording Rule Pose Recognized
        /// <summary>
        /// Pose captured when the robot enters FindObjectStart or UnloadObjectStart; StartSearch
        /// resets its positions to (100,100,100).
        /// </summary>
        public RulePoses RulePos_Unload = new RulePoses();
        /// <summary>
        /// Refreshed at the top of every Update through SetRecPos, so it always describes the pose
        /// before this frame's physics step.
        /// </summary>
        public RulePoses RulePos_Current = new RulePoses();
        /// <summary>
        /// Snapshot of the robot pose, the two color-sensor eye positions, the time taken and an
        /// object category derived from the LED1 command.
        /// </summary>
        public class RulePoses
        {
            public DateTime time;
            public Vector3 Pos;
            public Vector3 Rot;
            public Vector3 Left_CS_Pos;
            public Vector3 Right_CS_Pos;
            /// <summary>
            /// LED1 command divided by ten; for example LED1 = 21 gives 2, while 21 % 10 = 1 is
            /// what SetActuatorCommand tests to enter FindObjectStart.
            /// </summary>
            public int ObjCat;
        }
        /// <summary>
        /// Fills the given record from the live pose and sensor state. In competition type 0 each
        /// side takes its own sensor's eye position. In type 1 only the right sensor is read, and
        /// its eye position is written to both sides, matching CreateChildren, which builds no left
        /// sensor in that type. A sensor position is left unchanged when the matching camera is
        /// null, and other competition types record no sensor positions.
        /// </summary>
        private void SetRecPos(ref RulePoses pos)
        {
            pos.time = DateTime.Now;
            pos.Pos = Position;
            pos.Rot = Rotation;
            pos.ObjCat = _SensorValues[(int)COMPONENT_ENUM.LED1] / 10;
            if (CompetitionType == 0)
            {
                if (_ColorSensor_1 != null) pos.Left_CS_Pos = _CS_Pos1;
                if (_ColorSensor_2 != null) pos.Right_CS_Pos = _CS_Pos2;
            }
            else if (CompetitionType == 1)
            {
                if (_ColorSensor_2 != null) pos.Left_CS_Pos = pos.Right_CS_Pos = _CS_Pos2;
            }
        }
        #endregion
        /// <summary>
        /// Set by ReplaceMyPose and consumed in Update after base.Update and the sensor scan, so a
        /// requested pose change is applied at one fixed point in the next frame and then cleared.
        /// </summary>
        private bool _bReplace = false;

        Vector3 _newPosition;
        Vector3 _newRotation;
        /// <summary>
        /// Queues a move to pos that keeps the current rotation; the rotation is read at this call,
        /// not when Update applies the move.
        /// </summary>
        public void ReplaceMyPose(Vector3 pos)
        {
            _newPosition = pos;
            _newRotation = Rotation;
            _bReplace = true;
        }
        /// <summary>
        /// Queues a move to pos and rot; a later call made before the next Update overwrites an
        /// earlier one.
        /// </summary>
        public void ReplaceMyPose(Vector3 pos, Vector3 rot)
        {
            _newPosition = pos;
            _newRotation = rot;
            _bReplace = true;
        }
        /// <summary>
        /// Copies the four ultrasonic readings, the two color readings and the compass reading from
        /// the last sensor scan. Wheel speeds come from the physics axle speed scaled by 60 /
        /// 3.14159; an axle speed of 1.0 gives about 19.1.
        /// </summary>
        public void GetSensorValue(out int UsF, out int UsB, out int UsL, out int UsR, out int CsL, out int CsR, out int Rot, out float RotSpL, out float RotSpR)
        {
            UsF = _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_FRONT];
            UsB = _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_BACK];
            UsL = _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_LEFT];
            UsR = _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_RIGHT];
            CsL = _SensorValues[(int)COMPONENT_ENUM.COLOR_SENSOR_LEFT];
            CsR = _SensorValues[(int)COMPONENT_ENUM.COLOR_SENSOR_RIGHT];
            Rot = _SensorValues[(int)COMPONENT_ENUM.COMPASS_SENSOR];
            RotSpL = ((WheelShape)LeftWheel.Wheel).WheelState.AxleSpeed * 60f / 3.14159f;
            RotSpR = ((WheelShape)RightWheel.Wheel).WheelState.AxleSpeed * 60f / 3.14159f;
        }
        /// <summary>
        /// Read by CreateColorSensor, CreateChildren and SetRecPos, where 0 and 1 choose between
        /// two color-sensor layouts; any other value creates no left sensor and records no sensor
        /// positions.
        /// </summary>
        private int _CompetitionType = 0;
        public int CompetitionType { get { return _CompetitionType; } set { _CompetitionType = value; } }
        /// <summary>
        /// Command codes carried as a 32-bit integer in every network packet. The code sits at
        /// offset 4 in outgoing packets and at offset 2 in incoming ones, after Receive_AIData has
        /// reduced their framing.
        /// </summary>
        private enum AI_CMD:int
        {
            SetID = 0,
            GetID = 1,
            SetSensorData = 2,
            SetSuperObj = 3,
            GetActuatorCommand = 4,
            GetDebugInfo = 5,
            GetTeleport = 6,
            SetLaserData = 7,        
        }

        /// <summary>
        /// Returns the text log that Start begins and ExeAI extends with one line per call; it is
        /// null until Start writes to it.
        /// </summary>
        public string Get_AI_ArchiveString()
        {
            return _Archive_Str;
        }
        private string _Archive_Str = null;

        /// <summary>
        /// Team number. It selects the UDP destination in Send_AIData and SendBMPtoClient, and team
        /// 1 alone runs the frame-rate check in Update. The setter also recolors the team LED when
        /// one exists.
        /// </summary>
        private int _Team = 1;
        public int Team
        {
            get { return _Team; }
            set
            {
                _Team = value;
                if (_LED_Team != null) _LED_Team.team = value;
            }

        }

        /// <summary>
        /// Current stage of the search state machine driven by SetActuatorCommand; in this class
        /// only StartSearch moves it out of FindObject or UnloadObject.
        /// </summary>
        protected SearchState _RobSearchState = SearchState.Search;
        public enum SearchState:int
        {
            Search=0,
            FindObjectStart=1,
            FindObject=2,
            UnloadObjectStart=3,
            UnloadObject=4,
        }
        public SearchState RobSearchState { get { return _RobSearchState; } }
        /// <summary>
        /// Returns the state machine to Search and sets the unload record's positions to
        /// (100,100,100); the record's time, rotation and category keep their old values.
        /// </summary>
        public void StartSearch()
        {
            _RobSearchState = SearchState.Search;
            RulePos_Unload.Left_CS_Pos = new Vector3(100, 100, 100);
            RulePos_Unload.Right_CS_Pos = new Vector3(100, 100, 100);
            RulePos_Unload.Pos = new Vector3(100, 100, 100);
        }

        /// <summary>
        /// Teammate state, copied into the MATECOMID sensor slot by each UpdateGPSSensor call.
        /// </summary>
        private int _TeammateState = 1;
        public int TeammateState { get { return _TeammateState; } set { _TeammateState = value; } }
        /// <summary>
        /// Overwritten from the PLAY_STATE actuator slot by each SetActuatorCommand call.
        /// </summary>
        private int _MyState = 1;
        public int MyState { get { return _MyState; } set { _MyState = value; } }
        /// <summary>
        /// Set by Stop, Pause and Play; Start resets it to Stop.
        /// </summary>
        PlayState play_state = PlayState.Stop;
        public PlayState GetPlayState()
        {
            return play_state;
        }
        /// <summary>
        /// Chooses the network controller over the DLL loaded by AILoader; most controller calls in
        /// this class branch on it.
        /// </summary>
        private bool _bNetAI = false;
        public bool bNetAI { get { return _bNetAI; } set { _bNetAI = value; } }
        private AILoader _AILoader = new AILoader();
        public int MyGameID { get { return _MyGameID; } }
        private int _MyGameID = 0;
        public string AI_File { get { return _AI_File; }set { _AI_File = value; } }
        private string _AI_File;
        //For net AI----------
        List<Byte> p_data = new List<Byte>();
        /// <summary>
        /// p_data buffers received bytes across calls to Receive_AIData and holds at most an
        /// unfinished packet plus an unscanned tail. p_packet is rebuilt from scratch on each call.
        /// </summary>
        List<Byte> p_packet = new List<Byte>();
        /// <summary>
        /// Sequence number sent with each sensor packet; it counts from 1 to 1024 and wraps to 0
        /// after 1024.
        /// </summary>
        private int CurTick = 0;
        /// <summary>
        /// Frames a command and optional integers as bytes 255,216,204,221, the 4-byte command, 4
        /// bytes per value in BitConverter byte order, then 204,221,255,217, and sends the result
        /// to the team's endpoint. For example, cmd 2 with five values gives 12 + 5 * 4 = 32 bytes,
        /// with the data in bytes 8 to 27. A null array gives a 12-byte packet with nothing between
        /// command and trailer.
        /// </summary>
        private void Send_AIData(int cmd, int[] data)
        {
            int num;
            if (data == null) num = 12; else num = data.Length * 4 + 12;
            Byte[] buffer = new Byte[num];
            buffer[0] = 255;
            buffer[1] = 216;
            buffer[2] = 204;
            buffer[3] = 221;
            buffer[num - 4] = 204;
            buffer[num - 3] = 221;
            buffer[num - 2] = 255;
            buffer[num - 1] = 217;
            Byte[] cm = BitConverter.GetBytes(cmd);
            buffer[4] = cm[0];
            buffer[5] = cm[1];
            buffer[6] = cm[2];
            buffer[7] = cm[3];
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    cm = BitConverter.GetBytes(data[i]);
                    buffer[4 * i + 8] = cm[0];
                    buffer[4 * i + 9] = cm[1];
                    buffer[4 * i + 10] = cm[2];
                    buffer[4 * i + 11] = cm[3];
                }
            }
            AI_UDPServer.SendToBot(Team, buffer);
        }
        /// <summary>
        /// Appends a received chunk to p_data and rescans the whole buffer, since packets may be
        /// split across chunks. Start marker 255,216,255,216 opens an image and 204,221,255,216
        /// opens a command packet; either resets p_packet to the marker's first two bytes. The
        /// matching end marker, 255,217,255,217 or 204,221,255,217, appends its first two bytes and
        /// hands p_packet to ProcessJPEG or ProcessPackage. Every packet handed on therefore has a
        /// 2-byte head and a 2-byte tail, with the payload between them.
        /// </summary>
        public void Receive_AIData(Byte[] chunk)
        {
            try
            {
                if (chunk == null) return;
                p_data.AddRange(chunk);
                p_packet.Clear();
                int start = 0;
                // Starting at 3 keeps the look-back to i - 3 in range, and stopping four bytes
                // short of the end keeps the look-ahead to i + 3 in range. The last bytes stay
                // buffered for the next chunk.
                for (int i = 3; i < p_data.Count - 3; i++)
                {
                    if (p_data[i] == 255 && p_data[i + 1] == 217 && p_data[i + 2] == 255 && p_data[i + 3] == 217)
                    {
                        p_packet.Add(255);
                        p_packet.Add(217);
                        ProcessJPEG(p_packet.ToArray());
                        p_packet.Clear();
                        // After a complete packet, start points into its end marker, so the bytes
                        // already consumed are dropped below.
                        start = i+3;
                    }
                    if (p_data[i] == 204 && p_data[i + 1] == 221 && p_data[i + 2] == 255 && p_data[i + 3] == 217)
                    {
                        p_packet.Add(204);
                        p_packet.Add(221);
                        ProcessPackage(p_packet.ToArray());
                        p_packet.Clear();
                        start = i+3;
                    }
                    p_packet.Add(p_data[i]);
                    if (p_data[i - 3] == 255 && p_data[i - 2] == 216 && p_data[i - 1] == 255 && p_data[i] == 216)
                    {
                        p_packet.Clear();
                        // An open packet moves start back to its own start marker. That marker
                        // survives trimming, and the next call, which begins with an empty
                        // p_packet, rebuilds the packet from it.
                        start = i-3;
                        p_packet.Add(255);
                        p_packet.Add(216);
                    }
                    if (p_data[i - 3] == 204 && p_data[i - 2] == 221 && p_data[i - 1] == 255 && p_data[i] == 216)
                    {
                        p_packet.Clear();
                        start = i - 3;
                        p_packet.Add(204);
                        p_packet.Add(221);
                    }
                }
                // Drops bytes before the last recorded boundary; when no marker was found nothing
                // is dropped, and a buffer grown past 100240 bytes is cleared instead.
                if (start > 0)
                {
                    p_data.RemoveRange(0, start);
                }
                if (p_data.Count > 100240)
                {
                    p_data.Clear();
                }
            }
            catch (Exception e)
            {
                // Any failure, such as an image that does not decode in ProcessJPEG, is shown to
                // the user and both buffers are emptied, discarding any partial packet.
                MessageBox.Show(e.Message);
                p_data.Clear();
                p_packet.Clear();
            }
        }
        /// <summary>
        /// Parses a GetID reply in the reduced 2-byte-head layout without touching entity state.
        /// The command is read at offset 2 and ASCII text runs from byte 10 up to the 2-byte tail.
        /// Returns an empty string when the packet is null, shorter than 8 bytes, fails the head
        /// test, carries another command or is too short to slice.
        /// </summary>
        public static string AI_Net_GetID(Byte[] packet)
        {
            if (packet == null) return "";
            if (packet.Length < 8) return "";
            if (packet[0] != 204 && packet[1] != 221) return "";
            AI_CMD Command = (AI_CMD)BitConverter.ToInt32(packet, 2);
            if (Command == AI_CMD.GetID)
            {
                try
                {
                    List<Byte> strlist = new List<byte>(packet);
                    strlist.RemoveRange(0, 10);
                    strlist.RemoveRange(strlist.Count - 2, 2);
                    return System.Text.Encoding.ASCII.GetString(strlist.ToArray());
                }
                catch { }
            }
            return "";
        }
        /// <summary>
        /// Latest values received from the network controller. The getters return them as they
        /// stand, so each reflects the reply to an earlier request.
        /// </summary>
        int[] FB_Command = null;
        string FB_DebugInfo = "";
        int FB_Teleport = 0;
        int FB_GameID = -1;
        string FB_TeamName = "";
        /// <summary>
        /// Decodes a received image packet, markers included, into FrontCamBMP; a decode failure
        /// propagates to the handler in Receive_AIData.
        /// </summary>
        public void ProcessJPEG(Byte[] packet)
        {
            FrontCamBMP = new Bitmap(new MemoryStream(packet));
        }
        /// <summary>
        /// Stamped by each command packet that passes the head checks; IsConnected compares the
        /// current time against it.
        /// </summary>
        private DateTime LastReceivedTime = DateTime.Now;
        /// <summary>
        /// Dispatches a reduced command packet by the command at offset 2, with values starting at
        /// offset 6. An actuator reply must hold exactly ActuatorPara_Num values; for example, 5
        /// values need 5 * 4 + 8 = 28 bytes. In network mode such a reply is applied at once. Debug
        /// text and team names are ASCII running up to the 2-byte tail, and a teleport reply must
        /// be exactly 12 bytes.
        /// </summary>
        public void ProcessPackage(Byte[] packet)
        {
            if (packet == null) return;
            if (packet.Length < 8) return;
            if (packet[0] != 204 && packet[1] != 221) return;
            // The timestamp is refreshed before the command is checked, so any packet passing the
            // head test keeps IsConnected true, whatever it carries.
            LastReceivedTime = DateTime.Now;
            AI_CMD Command = (AI_CMD)BitConverter.ToInt32(packet, 2);
            if (Command == AI_CMD.GetActuatorCommand)
            {
                if (packet.Length != ActuatorPara_Num * 4 + 8) return;
                if (FB_Command == null) FB_Command = new int[ActuatorPara_Num];
                for (int i = 0; i < ActuatorPara_Num; i++)
                {
                    FB_Command[i] = BitConverter.ToInt32(packet, i * 4 + 6);
                }
                if (bNetAI)
                {
                    // SetActuatorCommand calls GetActuatorCommand, which sends a new request, so
                    // in network mode each actuator reply triggers the next request.
                    SetActuatorCommand(SpeedRatio);                    
                }
                return;
            }
            if (Command == AI_CMD.GetDebugInfo)
            {
                try
                {
                    List<Byte> strlist = new List<byte>(packet);
                    strlist.RemoveRange(0, 6);
                    strlist.RemoveRange(strlist.Count - 2, 2);
                    FB_DebugInfo = System.Text.Encoding.ASCII.GetString(strlist.ToArray());
                }
                catch { }
            }
            if (Command == AI_CMD.GetID)
            {
                try
                {
                    // A GetID reply shorter than 12 bytes is ignored; a longer one yields the game
                    // ID at offset 6 and the team name from offset 10.
                    if (packet.Length < 12) return;
                    FB_GameID = BitConverter.ToInt32(packet, 6);
                    List<Byte> strlist = new List<byte>(packet);
                    strlist.RemoveRange(0, 10);
                    strlist.RemoveRange(strlist.Count - 2, 2);
                    FB_TeamName = System.Text.Encoding.ASCII.GetString(strlist.ToArray());
                }
                catch (Exception e)
                {
                    Error_Info = e.Message;
                }
            }
            if (Command == AI_CMD.GetTeleport)
            {
                try
                {
                    if (packet.Length != 12) return;
                    FB_Teleport = BitConverter.ToInt32(packet, 6);
                }
                catch { }
            }
        }
        private string Error_Info;
        /// <summary>
        /// Sends [team, game ID] as a SetID packet. It does not check bNetAI, so the call in Update
        /// sends it every frame in either mode.
        /// </summary>
        public void SetID()
        {
            int[] x = new int[2];
            x[0] = Team;
            x[1] = MyGameID;
            Send_AIData((int)AI_CMD.SetID, x);
        }
        /// <summary>
        /// Forwards a sensor snapshot to the active controller. The network form prefixes a tick
        /// and the value count, so three values a, b, c go out as [tick, 3, a, b, c] in a 32-byte
        /// packet. The DLL form passes data unchanged when a DLL is loaded and otherwise does
        /// nothing.
        /// </summary>
        private void SetSensorData(int[] data)
        {
            if (data == null) return;
            if (bNetAI)
            {
                int[] x = new int[data.Length + 2];
                CurTick++;
                // The tick runs from 1 to 1024; the increment from 1024 gives 1025, which resets
                // it to 0.
                if (CurTick > 1024) CurTick = 0;
                x[0] = CurTick;
                x[1] = data.Length;
                for (int i = 0; i < data.Length; i++) x[i + 2] = data[i];
                Send_AIData((int)AI_CMD.SetSensorData, x);
            }
            else
            {
                if (_bAILoaded_File) _AILoader.SetSensorData(data);
            }
        }
        /// <summary>
        /// Passes a point (x, y) and a count to the controller; network mode sends them as three
        /// integers, and DLL mode forwards them only when a DLL is loaded.
        /// </summary>
        public void SetSuperObj(int x, int y, int num)
        {
            if (bNetAI)
            {
                int[] xy = new int[3];
                xy[0] = x;
                xy[1] = y;
                xy[2] = num;
                Send_AIData((int)AI_CMD.SetSuperObj, xy);
            }
            else
            {
                if (_bAILoaded_File) _AILoader.SetSuperObj(x, y, num);
            }
        }
        /// <summary>
        /// Fills command with the controller's actuator values and reports success. In network mode
        /// it sends a new request but copies the reply received earlier; it fails until a reply has
        /// arrived, or when the lengths differ. In DLL mode it defers to AILoader and fails when
        /// nothing is loaded.
        /// </summary>
        private bool GetActuatorCommand(int[] command)
        {
            if (bNetAI)
            {
                Send_AIData((int)AI_CMD.GetActuatorCommand, null);
                if (FB_Command == null) return false;
                if (command == null) return false;
                if (command.Length != FB_Command.Length) return false;
                for (int i = 0; i < command.Length; i++) command[i] = FB_Command[i];
                return true;
            }
            else
            {
                if (_bAILoaded_File) return _AILoader.GetActuatorCommand(command);
                else return false;
            }
        }
        /// <summary>
        /// In network mode this returns the local game ID; in DLL mode it asks the loaded DLL, or
        /// returns 0 when none is loaded.
        /// </summary>
        private int GetGameID()
        {
            if (bNetAI)
            {
                return _MyGameID;
            }
            else
            {
                if (_bAILoaded_File) return _AILoader.GetGameID();
                else return 0;
            }
        }
        /// <summary>
        /// Returns the name from the last GetID reply in either mode.
        /// </summary>
        public string Get_FB_TeamNamee()
        {
            return FB_TeamName;
        }
        /// <summary>
        /// In DLL mode this falls back to "TeamName" when the loader's name is null or empty.
        /// </summary>
        public string GetTeamName()
        {
            if (bNetAI)
            {
                return FB_TeamName;
            }
            else
            {
                if (_AILoader.TeamName != null && _AILoader.TeamName.Length > 0) return _AILoader.TeamName;
                else return "TeamName";
            }
        }
        /// <summary>
        /// Network mode sends a request and returns the text from an earlier reply, which is empty
        /// until one arrives.
        /// </summary>
        public string GetDebugInfo()
        {
            if (bNetAI)
            {
                Send_AIData((int)AI_CMD.GetDebugInfo, null);
                return FB_DebugInfo;
            }
            else
            {
                if (_bAILoaded_File) return _AILoader.GetDebugInfo();
                else return "";
            }
        }
        /// <summary>
        /// Network mode sends a request and returns the value from an earlier reply, 0 until one
        /// arrives; DLL mode returns 0 when nothing is loaded.
        /// </summary>
        public int GetTeleport()
        {
            if (bNetAI)
            {
                Send_AIData((int)AI_CMD.GetTeleport, null);
                return FB_Teleport;
            }
            else
            {
                if (_bAILoaded_File) return _AILoader.GetTeleport();
                else return 0;
            }
        }

        /// <summary>
        /// Set by LoadAI in network mode when a packet arrived within the last 3 s; cleared by
        /// UnLoadAI.
        /// </summary>
        public bool bAILoaded_Net = false;
        /// <summary>
        /// True only between a successful DLL load and the next UnLoadAI or LoadAI; most DLL calls
        /// in this class are gated on it.
        /// </summary>
        private bool _bAILoaded_File = false;
        /// <summary>
        /// Team ID passed to the DLL after each successful load.
        /// </summary>
        public int AI_TeamID = 1;
        /// <summary>
        /// Network mode marks the link loaded only when IsConnected holds, and returns true either
        /// way. DLL mode unloads any previous DLL and copies the chosen file to
        /// Bot\vrcc\Build\&lt;State.Name&gt;.dll under the rescue application folder. It then loads
        /// that copy and passes AI_TeamID. A missing file or a failed load returns false with the
        /// loader unloaded, and exceptions are shown in a message box and return false.
        /// </summary>
        private bool LoadAI()
        {
            if (bNetAI)
            {
                if (IsConnected()) bAILoaded_Net = true;
                return true;
            }
            else
            {
                try
                {
                    _bAILoaded_File = false;
                    _AILoader.UnLoadAI();
                    if (!File.Exists(_AI_File)) return false;
                    // Remembered before loading, so Get_AI_FileName reports the file even if
                    // loading then fails.
                    _Last_AI_File = AI_File;
                    string filename = Doc.CSF.Get(Doc.CSFolder.RescueAppDirectory) + "Bot\\vrcc\\Build\\" + State.Name + ".dll";
                    // The copy is overwritten on each load, and the loader opens the copy, not
                    // AI_File itself.
                    File.Copy(_AI_File, filename, true);
                    bool bloaded = _AILoader.LoadAI(filename);
                    if (!bloaded)
                    {
                        _bAILoaded_File = false;
                        _AILoader.UnLoadAI();
                        return false;
                    }
                    _AILoader.SetTeamID(AI_TeamID);
                    _bAILoaded_File = true;
                    return true;
                }
                catch (Exception ec)
                {
                    MessageBox.Show(ec.Message);
                    return false;
                }
            }
        }
        public bool LoadAI(string AI_FileName)
        {
            _AI_File = AI_FileName;
            return LoadAI();
        }
        /// <summary>
        /// Network mode only clears the network flags, so the next LoadAI takes the DLL path. DLL
        /// mode first sets the game ID to -1, waits 60 ms, then clears the loaded flag, unloads and
        /// forgets AI_File.
        /// </summary>
        public void UnLoadAI()
        {
            if (bNetAI)
            {
                bNetAI = false;
                bAILoaded_Net = false;
            }
            else
            {
                _AILoader.SetGameID(-1);
                System.Threading.Thread.Sleep(60);
                _bAILoaded_File = false;
                _AILoader.UnLoadAI();
                _AI_File = null;
            }
        }

        /// <summary>
        /// Counts as connected while a package arrived within the last 3 s. LastReceivedTime starts
        /// at construction, so the first 3 seconds also count as connected.
        /// </summary>
        public bool IsConnected()
        {
            if ((DateTime.Now - LastReceivedTime).TotalSeconds >= 3)return false;
            return true;
        }
        /// <summary>
        /// When true, the sensor scan also captures the front camera, and SendBMPtoClient also
        /// sends the front laser data.
        /// </summary>
        private bool _bAICam = false;
        public bool bAICam { get { return _bAICam; } set { _bAICam = value; } }
        /// <summary>
        /// Packs the enabled sensor slots, in component order from US_SENSOR_FRONT to TIMER, into
        /// data starting at index 0. It returns false once more slots are enabled than
        /// _SensorPara_Num, and data must hold at least that many entries.
        /// </summary>
        private bool GetSensorData(ref int[] data)
        {
            int num = -1;

            //return data
            for (int i = (int)COMPONENT_ENUM.US_SENSOR_FRONT; i <= (int)COMPONENT_ENUM.TIMER; i++)
            {
                if (bComponent[i])
                {
                    num++;
                    if (num >= _SensorPara_Num) return false;
                    data[num] = _SensorValues[i];
                }
            }
            return true;
        }
        /// <summary>
        /// Same packing into a fresh array of _SensorPara_Num entries; on false the array holds
        /// only the values packed before the overflow.
        /// </summary>
        public virtual bool GetData(out int[] data)
        {
            int num = -1;
            data = new int[_SensorPara_Num];
            //return data
            for (int i = (int)COMPONENT_ENUM.US_SENSOR_FRONT; i <= (int)COMPONENT_ENUM.TIMER; i++)
            {
                if (bComponent[i])
                {
                    num++;
                    if (num >= _SensorPara_Num) return false;
                    data[num] = _SensorValues[i];
                }
            }
            return true;
        }
        /// <summary>
        /// Counts consecutive stopped SetActuatorCommand calls for the search state machine; it is
        /// -1 outside a start state.
        /// </summary>
        private int StoppedTimeUnits=0;
        private string _Last_AI_File = null;
        public string Get_AI_FileName()
        {
            return _Last_AI_File;
        }
        /// <summary>
        /// Variant used by ExeAI. The TIMER slot takes the given time, and every other slot reads
        /// from the history delay rows back. Delay 0 uses live values, and 1 to 9 use
        /// _SensorValuesRecord, whose rows advance once per Update frame; delay 3 thus gives the
        /// values from three frames ago. Delays of 10 or more fall outside the history and throw.
        /// </summary>
        private bool GetSensorData(ref int[] data, int time, int delay)
        {
            int num = -1;

            //return data
            for (int i = (int)COMPONENT_ENUM.US_SENSOR_FRONT; i <= (int)COMPONENT_ENUM.TIMER; i++)
            {
                if (bComponent[i])
                {
                    num++;
                    if (num >= _SensorPara_Num) return false;
                    if (i == (int)COMPONENT_ENUM.TIMER) data[num] = time;
                    else
                    {
                        if (delay == 0) data[num] = _SensorValues[i];
                        else data[num] = _SensorValuesRecord[delay, i];
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Shared state of the entity. Sensor readings and actuator commands sit side by side,
        /// indexed by COMPONENT_ENUM, and are written by the sensor scans, SetActuatorCommand and
        /// UpdateGPSSensor.
        /// </summary>
        protected int[] _SensorValues = new int[(int)COMPONENT_ENUM.TIMER + 1];
        /// <summary>
        /// Ten-frame history of _SensorValues; row 0 is the newest copy, and the rows shift once
        /// per Update.
        /// </summary>
        private int[,] _SensorValuesRecord = new int[10, (int)COMPONENT_ENUM.TIMER + 1];
        protected LED_Light _LED1;
        protected LED_Light _LED2;
        protected LED_Light _LED3;
        protected LED_Light _LED4;
        public bool bTeamLED = false;
        private LED_Light _LED_Team;
        /// <summary>
        /// Created in Initialize and used to run the capture handlers of the front camera and the
        /// color sensors; Dispose releases them.
        /// </summary>
        Dispatcher dispatcher;
        DispatcherQueue taskQueue;
        /// <summary>
        /// Passed to SetSpeedInner by each SetActuatorCommand call on a differential robot.
        /// </summary>
        public float SpeedRatio;
        /// <summary>
        /// LED indices 0 to 3 map to LED1 to LED4; other indices and missing LEDs are ignored.
        /// </summary>
        public virtual void SetLED(int LED, int state)
        {
            if (_LED1 != null && LED == 0) _LED1.color = state;
            if (_LED2 != null && LED == 1) _LED2.color = state;
            if (_LED3 != null && LED == 2) _LED3.color = state;
            if (_LED4 != null && LED == 3) _LED4.color = state;
        }

        /// <summary>
        /// Reads actuator values from the controller into their _SensorValues slots, over enabled
        /// components in order from LEFT_WHEEL to GRIPPER_SERVO. The result of GetActuatorCommand
        /// is not checked, so on failure the fresh zero array is copied and every enabled actuator
        /// reads 0. Returns false, before driving anything, when more actuators are enabled than
        /// _ActuatorPara_Num.
        /// </summary>
        private bool SetActuatorCommand(float speedRatio)
        {
            int[] Data = new int[_ActuatorPara_Num];
            GetActuatorCommand(Data);
            int num = -1;
            for (int i = (int)COMPONENT_ENUM.LEFT_WHEEL; i <= (int)COMPONENT_ENUM.GRIPPER_SERVO; i++)
            {
                if (bComponent[i])
                {
                    num++;
                    if (num >= _ActuatorPara_Num) return false;
                    _SensorValues[i] = Data[num];
                }
            }
            // Only differential robots are driven here. Wheel commands are clamped to -100..100,
            // so 150 becomes 100, and then passed to SetSpeedInner with the speed ratio. The
            // search state machine and the LED colors are also updated only in this branch.
            if (DIY_Type == RobotType.Differential)
            {
                if (_SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL] > 100) _SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL] = 100;
                if (_SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL] > 100) _SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL] = 100;
                if (_SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL] < -100) _SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL] = -100;
                if (_SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL] < -100) _SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL] = -100;
                SetSpeedInner(_SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL], _SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL],speedRatio);
                //Search States Check
                bool bStoppedState = (_SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL] == 0) && (_SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL] == 0);
                // The state machine moves only while in Search or a start state. A stopped robot
                // whose LED1 command ends in 1 enters FindObjectStart, and LED1 exactly 2 enters
                // UnloadObjectStart. Entering either state records RulePos_Unload and restarts the
                // count, which reaches 39 on the 39th consecutive stopped call and then moves on
                // to FindObject or UnloadObject. Moving, or any other LED1 value, returns the
                // machine to Search.
                if (RobSearchState != SearchState.UnloadObject && RobSearchState != SearchState.FindObject)
                {
                    if (_SensorValues[(int)COMPONENT_ENUM.LED1] % 10 == 1 & bStoppedState)
                    {
                        if (RobSearchState != SearchState.FindObjectStart)
                        {
                            StoppedTimeUnits = 0;
                            _RobSearchState = SearchState.FindObjectStart;
                            SetRecPos(ref RulePos_Unload);
                        }
                        StoppedTimeUnits++;
                        if(StoppedTimeUnits>38 && RobSearchState == SearchState.FindObjectStart)
                        {
                            _RobSearchState = SearchState.FindObject;
                            StoppedTimeUnits = -1;
                        }
                    }
                    else if (_SensorValues[(int)COMPONENT_ENUM.LED1] == 2 & bStoppedState)
                    {
                        if (RobSearchState != SearchState.UnloadObjectStart)
                        {
                            StoppedTimeUnits = 0;
                            _RobSearchState = SearchState.UnloadObjectStart;
                            SetRecPos(ref RulePos_Unload);
                        }
                        StoppedTimeUnits++;
                        if (StoppedTimeUnits > 38 && RobSearchState == SearchState.UnloadObjectStart)
                        {
                            StoppedTimeUnits = -1;
                            _RobSearchState = SearchState.UnloadObject;
                        }
                    }
                    else
                    {
                        StoppedTimeUnits = -1;
                        _RobSearchState = SearchState.Search;
                    }
                }
                
                // LED colors follow the LED slots of the command just read.
                if (_LED1 != null) _LED1.color = _SensorValues[(int)COMPONENT_ENUM.LED1];
                if (_LED2 != null) _LED2.color = _SensorValues[(int)COMPONENT_ENUM.LED2];
                if (_LED3 != null) _LED3.color = _SensorValues[(int)COMPONENT_ENUM.LED3];
                if (_LED4 != null) _LED4.color = _SensorValues[(int)COMPONENT_ENUM.LED4];
            }
            // PLAY_STATE is read for every robot type and stored as MyState.
            _MyState = _SensorValues[(int)COMPONENT_ENUM.PLAY_STATE];
            return true;
        }

        /// <summary>
        /// Turns LED1 off, stops the wheels for either drive type and reports game ID -1 through
        /// NewAction.
        /// </summary>
        public virtual void Stop()
        {
            if (_LED1 != null) _LED1.color = 0;
            if (DIY_Type == RobotType.Differential)
            {
                SetSpeed(0, 0);
            }
            else SetSpeed(0, 0, 0, 0);

            play_state = PlayState.Stop;
            NewAction(-1);
        }
        /// <summary>
        /// Pause and Start both report game ID 0, Play reports 1 and Stop reports -1.
        /// </summary>
        public virtual void Pause()
        {
            play_state = PlayState.Pause;
            NewAction(0);
        }
        /// <summary>
        /// Resets elapsed time, loads the controller again and reports game ID 0. The archive
        /// restarts with an AIFile line when AI_File is set; otherwise the earlier text is kept and
        /// the TeamName line is appended to it.
        /// </summary>
        public virtual void Start()
        {
            _elapsed = 0;
            LoadAI();
            play_state = PlayState.Stop;
            NewAction(0);
            if (AI_File != null) _Archive_Str = "AIFile:" + AI_File + "\r\n";
            if (_AILoader.TeamName != null) _Archive_Str += "TeamName:" + _AILoader.TeamName + "\r\n";
        }
        public virtual void Play()
        {
            play_state = PlayState.Playing;
            NewAction(1);
        }
        /// <summary>
        /// Resets elapsed time and sets the game ID. The ID is forwarded to a loaded DLL, or sent
        /// with SetID in network mode.
        /// </summary>
        public virtual void NewAction(int ActionID)
        {
            _elapsed = 0;
            _MyGameID = ActionID;
            if (_AILoader != null && !bNetAI && _bAILoaded_File) _AILoader.SetGameID(_MyGameID);
            if (bNetAI) SetID();
        }
        //Archieve the Action Sequences
        public virtual void ExeAI(int time, int delay, int GameID)
        {
            // Runs one controller step. It sets the game ID, stamps the elapsed time and sends a
            // sensor snapshot built with the given time and history delay. In DLL mode it applies
            // the actuator reply at once, while network mode applies replies as they arrive in
            // ProcessPackage. It then appends one line to the archive, and exceptions, including
            // an out-of-range delay, are shown in a message box.
            try
            {
                // In DLL mode the ID goes only to the loader and _MyGameID keeps its value.
                if (!bNetAI && _bAILoaded_File) _AILoader.SetGameID(GameID); else _MyGameID = GameID;
                _elapsed = time;
                int[] Data = new int[_SensorPara_Num];
                bool bOK = GetSensorData(ref Data, time, delay);
                if (bOK) SetSensorData(Data);
                if (!bNetAI) SetActuatorCommand(SpeedRatio);
                // The archive line holds the date, then position and rotation scaled by 1000 and
                // truncated, so X = 1.2345 is logged as 1234. Next come nine color slots from
                // COLOR_SENSOR_LEFT and three ultrasonic slots from US_SENSOR_FRONT. Compass,
                // timer, tilt, wheel and LED values follow, each written as key:value;.
                string ssr = ""; ssr += "DT:" + DateTime.Now + ";";
                ssr += "PX:" + ((int)(Position.X * 1000)).ToString() + ";";
                ssr += "PY:" + ((int)(Position.Y * 1000)).ToString() + ";";
                ssr += "PZ:" + ((int)(Position.Z * 1000)).ToString() + ";";
                ssr += "RX:" + ((int)(Rotation.X * 1000)).ToString() + ";";
                ssr += "RY:" + ((int)(Rotation.Y * 1000)).ToString() + ";";
                ssr += "RZ:" + ((int)(Rotation.Z * 1000)).ToString() + ";";
                for (int i = 0; i < 9; i++)ssr += "C" + i.ToString() + ":" + _SensorValues[i + (int)COMPONENT_ENUM.COLOR_SENSOR_LEFT]+";";
                for (int i = 0; i < 3; i++)ssr += "U" + i.ToString() + ":" + _SensorValues[i + (int)COMPONENT_ENUM.US_SENSOR_FRONT]+";";
                ssr += "CP:" + _SensorValues[(int)COMPONENT_ENUM.COMPASS_SENSOR] + ";";
                ssr += "T:" + _SensorValues[(int)COMPONENT_ENUM.TIMER] + ";";
                ssr += "CP:" + _SensorValues[(int)COMPONENT_ENUM.COMPASS_SENSOR] + ";";
                ssr += "TX:" + _SensorValues[(int)COMPONENT_ENUM.ANGLE_SENSOR] + ";";
                ssr += "TY:" + _SensorValues[(int)COMPONENT_ENUM.ANGLE_SENSOR1] + ";";
                ssr += "W1:" + _SensorValues[(int)COMPONENT_ENUM.LEFT_WHEEL] + ";";
                ssr += "W2:" + _SensorValues[(int)COMPONENT_ENUM.RIGHT_WHEEL] + ";";
                ssr += "LED1:" + _SensorValues[(int)COMPONENT_ENUM.LED1] + ";";
                ssr += "LED2:" + _SensorValues[(int)COMPONENT_ENUM.LED2] + ";\r\n";

                _Archive_Str += ssr;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        #region Vision Part
        /// <summary>
        /// Color-sensor pose and optics saved by CreateChildren; Update writes them back to the
        /// cameras every frame, with indices 0 to 3 for sensors 1 to 4.
        /// </summary>
        private Vector3[] _CS_Pos = new Vector3[4];
        private float[] _CS_FOV = new float[4];
        private float[] _CS_Far = new float[4];
        /// <summary>
        /// Eye positions of sensors 1 and 2, taken at each scan and recorded by SetRecPos.
        /// </summary>
        private Vector3 _CS_Pos1;
        private Vector3 _CS_Pos2;
        private bool bDriverCam = false;
        /// <summary>
        /// Adds a 16 x 16 camera with a field of view of 0.06 * PI radians when component cn
        /// exists, and reports in bRGB whether its companion component cn1 exists. When cn is
        /// missing nothing is created and bRGB is unchanged. In competition type 1 the sensor's
        /// stored position is first rewritten to X 0 and Z 0.032, keeping Y; this changes the
        /// component's own data.
        /// </summary>
        private void CreateColorSensor(COMPONENT_ENUM cn, COMPONENT_ENUM cn1,ref CameraEntity color_sensor_entity, ref bool bRGB)
        {
            RE_Component te = DIY_Helper.FindComponent(_re_interface, cn);
            RE_Component te1 = DIY_Helper.FindComponent(_re_interface, cn1);
            if (te == null) return;
            if (te1 == null) bRGB = false; else bRGB = true;
            color_sensor_entity = new CameraEntity(16, 16, (float)(Math.PI *0.06));
            // Component name plus GUID, so GetChildren can find the child by component name.
            color_sensor_entity.State.Name = cn.ToString() + "--" + System.Guid.NewGuid();
            if (CompetitionType == 1)
                te.Sensor.Position = new Microsoft.Robotics.PhysicalModel.Vector3(0f, te.Sensor.Position.Y, 0.032f);
            color_sensor_entity.State.Pose = DIY_Helper.GetPose(te.Sensor.Position, te.Sensor.Orientation);
            color_sensor_entity.Near = 0.002f;
            color_sensor_entity.Far = 2.0f;
            color_sensor_entity.IsRealTimeCamera = true;            
            InsertEntity(color_sensor_entity);
        }
        private bool bIsCoSpaceLED = false;
        /// <summary>
        /// Adds a sphere-shaped LED light at the component's position when the component exists,
        /// starting at color 1. Radius and offset depend on bIsCoSpaceLED and on whether this is
        /// the team LED. The team LED sits at the origin of its pose, and the others are shifted
        /// along Z.
        /// </summary>
        private void CreateLED(COMPONENT_ENUM cn, ref LED_Light LED, bool IsTeamLED)
        {
            RE_Component te = DIY_Helper.FindComponent(_re_interface, cn);
            if (te == null) return;
            SphereShapeProperties SSP = new SphereShapeProperties();
            if (bIsCoSpaceLED)
            {
                if (IsTeamLED)
                    SSP = new SphereShapeProperties(0.01f, new Microsoft.Robotics.PhysicalModel.Pose(new Microsoft.Robotics.PhysicalModel.Vector3(0, 0, 0)), 0.01f);
                else SSP = new SphereShapeProperties(0.01f, new Microsoft.Robotics.PhysicalModel.Pose(new Microsoft.Robotics.PhysicalModel.Vector3(0, 0, -0.02f)), 0.03f);
            }
            else
            {
                if (IsTeamLED)
                    SSP = new SphereShapeProperties(0.01f, new Microsoft.Robotics.PhysicalModel.Pose(new Microsoft.Robotics.PhysicalModel.Vector3(0, 0, 0)), 0.022f);
                else SSP = new SphereShapeProperties(0.01f, new Microsoft.Robotics.PhysicalModel.Pose(new Microsoft.Robotics.PhysicalModel.Vector3(0, 0, -0.01f)), 0.016f);
            }
            SphereShape LEDShape = new SphereShape(SSP);
            LED = new LED_Light(LEDShape, te.Sensor.Position);
            LED.color = 1;
            LED.State.Name = cn.ToString() + "--" + System.Guid.NewGuid();
            InsertEntity(LED);
        }
        /// <summary>
        /// Builds a ray sensor entity for component cn, with a 0.040 x 0.024 x 0.004 box as its
        /// body. bLaser is passed through to CLR_IREntity, and CreateChildren sets it for the front
        /// sensor only.
        /// </summary>
        private void CreateUltraSonic(COMPONENT_ENUM cn, ref CLR_IREntity _LRF_Entity,bool bLaser=false)
        {
            RE_Component te = DIY_Helper.FindComponent(_re_interface, cn);
            if (te == null) return;
            // Adds 180 to the Y orientation in the component data itself, so each construction
            // from the same interface object turns it again.
            te.Sensor.Orientation = new Microsoft.Robotics.PhysicalModel.Vector3(te.Sensor.Orientation.X, te.Sensor.Orientation.Y + 180, te.Sensor.Orientation.Z);
            Microsoft.Robotics.PhysicalModel.Pose position = DIY_Helper.GetPose(te.Sensor.Position, te.Sensor.Orientation);
            _LRF_Entity = new CLR_IREntity(position,bLaser);
            BoxShapeProperties lrfShape = new BoxShapeProperties("SickLRF", 0.010f, position,
              new Microsoft.Robotics.PhysicalModel.Vector3(0.040f, 0.024f, 0.004f));
            lrfShape.Material = new MaterialProperties("LRF_CASE_I" + Guid.NewGuid().ToString(),
              0.5f, 0.5f, 1.0f);
            _LRF_Entity.LaserBox = new BoxShape(lrfShape);
            // The ray origin is half the box depth plus 0.001 along the sensor's local -Z, rotated
            // by its orientation and added to its position. That is 0.002 + 0.001 = 0.003 from the
            // centre, just past the box face.
            Matrix m_rot = Matrix.CreateFromQuaternion(TypeConversion.ToXNA(position.Orientation));
            Vector3 forwardShift = Vector3.Transform(
                TypeConversion.ToXNA(new Microsoft.Robotics.PhysicalModel.Vector3(0, 0, -lrfShape.Dimensions.Z / 2-0.001f)), m_rot);
            _LRF_Entity.RayOffset = TypeConversion.FromXNA(forwardShift);
            _LRF_Entity.RayOffset += position.Position;
            _LRF_Entity.State.Name = cn.ToString() + "--" + System.Guid.NewGuid();

            InsertEntity(_LRF_Entity);
        }
        /// <summary>
        /// Child entities created by CreateChildren or rebound by GetChildren; a null field means
        /// the component is absent, and its updates are skipped.
        /// </summary>
        CameraEntity _ColorSensor_1;
        CameraEntity _ColorSensor_2;
        CameraEntity _ColorSensor_3;
        CameraEntity _ColorSensor_4;
        /// <summary>
        /// True when the color sensor's companion _G component exists; UpdateSingleColorSensor then
        /// writes three values instead of one.
        /// </summary>
        bool _bRGBSensor1;
        bool _bRGBSensor2;
        bool _bRGBSensor3;
        bool _bRGBSensor4;
        CLR_IREntity _UltraSonic_1;
        CLR_IREntity _UltraSonic_2;
        CLR_IREntity _UltraSonic_3;
        CLR_IREntity _UltraSonic_4;

        /// <summary>
        /// Builds every sensor and LED child from the interface, then derives the parameter counts.
        /// _ActuatorPara_Num counts components after STOP_ALL up to GRIPPER_SERVO, and
        /// _SensorPara_Num counts those from US_SENSOR_FRONT to TIMER. bComponent marks each
        /// component present. The packers and SetActuatorCommand rely on these counts and flags
        /// agreeing.
        /// </summary>
        private void CreateChildren()
        {
            if (bDriverCam) CreateDriveCam();
            //Color Sensors;
            if (_CompetitionType == 0)
                CreateColorSensor(COMPONENT_ENUM.COLOR_SENSOR_LEFT, COMPONENT_ENUM.CS_SENSOR_LEFT_G, ref _ColorSensor_1, ref _bRGBSensor1);
            // The right, front and back sensors are attempted in every competition type, and each
            // is created only where its component exists.
            CreateColorSensor(COMPONENT_ENUM.COLOR_SENSOR_RIGHT, COMPONENT_ENUM.CS_SENSOR_RIGHT_G, ref _ColorSensor_2, ref _bRGBSensor2);
            CreateColorSensor(COMPONENT_ENUM.COLOR_SENSOR_FRONT, COMPONENT_ENUM.CS_SENSOR_FRONT_G, ref _ColorSensor_3, ref _bRGBSensor3);
            CreateColorSensor(COMPONENT_ENUM.COLOR_SENSOR_BACK, COMPONENT_ENUM.CS_SENSOR_BACK_G, ref _ColorSensor_4, ref _bRGBSensor4);
            if (_ColorSensor_1 != null) //Save for resetting
            {
                _CS_Pos[0] = _ColorSensor_1.Position;
                _CS_FOV[0] = _ColorSensor_1.FieldOfView;
                _CS_Far[0] = _ColorSensor_1.Far;
            }
            if (_ColorSensor_2 != null)
            {
                _CS_Pos[1] = _ColorSensor_2.Position;
                _CS_FOV[1] = _ColorSensor_2.FieldOfView;
                _CS_Far[1] = _ColorSensor_2.Far;
            }
            if (_ColorSensor_3 != null)
            {
                _CS_Pos[2] = _ColorSensor_3.Position;
                _CS_FOV[2] = _ColorSensor_3.FieldOfView;
                _CS_Far[2] = _ColorSensor_3.Far;
            }
            if (_ColorSensor_4 != null)
            {
                _CS_Pos[3] = _ColorSensor_4.Position;
                _CS_FOV[3] = _ColorSensor_4.FieldOfView;
                _CS_Far[3] = _ColorSensor_4.Far;
            }
            //Ultrasonic Sensors
            CreateUltraSonic(COMPONENT_ENUM.US_SENSOR_FRONT, ref _UltraSonic_1,true);
            CreateUltraSonic(COMPONENT_ENUM.US_SENSOR_BACK, ref _UltraSonic_2);
            CreateUltraSonic(COMPONENT_ENUM.US_SENSOR_RIGHT, ref _UltraSonic_3);
            CreateUltraSonic(COMPONENT_ENUM.US_SENSOR_LEFT, ref _UltraSonic_4);
            //LED Lights
            CreateLED(COMPONENT_ENUM.LED1, ref _LED1, false);
            CreateLED(COMPONENT_ENUM.LED2, ref _LED2, false);
            CreateLED(COMPONENT_ENUM.LED3, ref _LED3, false);
            CreateLED(COMPONENT_ENUM.LED4, ref _LED4, false);
            CreateLED(COMPONENT_ENUM.TEAM_LED, ref _LED_Team, true);
            // The flags are cleared first, so they reflect only the current component list.
            for (int i = 0; i < (int)COMPONENT_ENUM.TIMER + 1; i++) _bComponent[i] = false;
            _SensorPara_Num = 0;
            _ActuatorPara_Num = 0;
            foreach (RE_Component rec in _re_interface.Components)
            {
                if ((int)rec.Component > (int)COMPONENT_ENUM.STOP_ALL && (int)rec.Component <= (int)COMPONENT_ENUM.GRIPPER_SERVO) _ActuatorPara_Num++;
                if ((int)rec.Component >= (int)COMPONENT_ENUM.US_SENSOR_FRONT && (int)rec.Component <= (int)COMPONENT_ENUM.TIMER) _SensorPara_Num++;
                _bComponent[(int)rec.Component] = true;
            }
        }
        /// <summary>
        /// Rebinds fields from existing children by name substring, for entities not built by
        /// CreateChildren. Test order matters if one component name contains another.
        /// </summary>
        private void GetChildren()
        {
            // The front camera child is not matched here, so FrontCamEntity is not restored by
            // this method; a child whose name matches but whose type differs throws at its cast.
            foreach (VisualEntity child in Children)
            {
                if (child.State.Name.Contains(COMPONENT_ENUM.US_SENSOR_FRONT.ToString()))
                    _UltraSonic_1 = (CLR_IREntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.US_SENSOR_BACK.ToString()))
                    _UltraSonic_2 = (CLR_IREntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.US_SENSOR_RIGHT.ToString()))
                    _UltraSonic_3 = (CLR_IREntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.US_SENSOR_LEFT.ToString()))
                    _UltraSonic_4 = (CLR_IREntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.LED1.ToString()))
                    _LED1 = (LED_Light)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.LED2.ToString()))
                    _LED2 = (LED_Light)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.LED3.ToString()))
                    _LED3 = (LED_Light)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.LED4.ToString()))
                    _LED4 = (LED_Light)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.TEAM_LED.ToString()))
                    _LED_Team = (LED_Light)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.COLOR_SENSOR_LEFT.ToString()))
                    _ColorSensor_1 = (CameraEntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.COLOR_SENSOR_RIGHT.ToString()))
                    _ColorSensor_2 = (CameraEntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.COLOR_SENSOR_FRONT.ToString()))
                    _ColorSensor_3 = (CameraEntity)child;
                else if (child.State.Name.Contains(COMPONENT_ENUM.COLOR_SENSOR_BACK.ToString()))
                    _ColorSensor_4 = (CameraEntity)child;
            }
        }
        /// <summary>
        /// Copies the bitmap's pixels, read as 32-bit ARGB, into imageDest, as many as imageDest
        /// holds; errors are swallowed.
        /// </summary>
        public void CopyBitmapToBytes(Bitmap bmp, int[] imageDest)
        {
            try
            {
                BitmapData bitmapData = bmp.LockBits(new Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, imageDest, 0, imageDest.Length);
                bmp.UnlockBits(bitmapData);
            }
            catch { }
        }
        #endregion
        #region Finding Color
        //Color Images Getting
        private int DLL_i = 0;
        /// <summary>
        /// Frame-rate measurement for team 1: timing starts at frame 100, and the rate is computed
        /// once at frame 300.
        /// </summary>
        DateTime Frame_StartTime = DateTime.Now;
        int Frame_Total = 0;
        private float Frame_PerSec = 1.0f;
        /// <summary>
        /// One-shot request: the next front-camera frame is written to BMPDataFile and the flag is
        /// cleared.
        /// </summary>
        public bool bSaveBMPData = false;
        public string BMPDataFile = "";
        public bool bShowFrontCam = false;
        /// <summary>
        /// When true, RGB color sensors report each channel; when false, the first slot gets the
        /// gray average instead.
        /// </summary>
        public bool bRGBRealBot = true;
        CameraEntity FrontCamEntity;
        public void SetFieldOffset(Vector3 offset)
        {
            FieldOffset = offset;
        }
        /// <summary>
        /// Field origin in world units; GonvertTo_PositionOnField measures positions from it.
        /// </summary>
        private Vector3 FieldOffset = new Vector3(-5f, 0, -5f);
        /// <summary>
        /// Maps a world position to field coordinates scaled by 100, with X reversed. With the
        /// default offset (-5, 0, -5), X = -7 gives (-5 + 7) * 100 = 200 and Z = -2 gives 300; Y is
        /// unchanged.
        /// </summary>
        public Vector3 GonvertTo_PositionOnField(Vector3 pos)
        {
            pos.X = (FieldOffset.X - pos.X) * 100;
            pos.Z = (pos.Z - FieldOffset.Z) * 100;
            return pos;
        }
        /// <summary>
        /// 2 gives fine coordinates, other positive values give coarse cells, and 0 or less turns
        /// position reporting off.
        /// </summary>
        private int _UpdatePosition = 2;
        public void SetAIPoseUpdate(int value)
        {
            _UpdatePosition = value;
        }
        public bool bInBlindArea = false;
        /// <summary>
        /// Writes the field position into the GPS slots. Mode 2 clamps each coordinate to 0..999
        /// and truncates it. Other positive modes divide X by 120 and Z by 90, clamp to 0..2 and
        /// truncate: X = 200 gives 1.67 and reports 1, and only values of at least 2 report 2.
        /// Reporting off or bInBlindArea writes zeros. MATECOMID is updated in every case.
        /// </summary>
        public void UpdateGPSSensor()
        {
            if (_UpdatePosition > 0 && !bInBlindArea)
            {
                Vector3 gps = GonvertTo_PositionOnField(Position);
                if (_UpdatePosition == 2)
                {
                    gps.X = gps.X < 0 ? 0 : gps.X > 999 ? 999 : gps.X;
                    gps.Z = gps.Z < 0 ? 0 : gps.Z > 999 ? 999 : gps.Z;
                    _SensorValues[(int)COMPONENT_ENUM.GPS_POS_X] = (int)gps.X;
                    _SensorValues[(int)COMPONENT_ENUM.GPS_POS_Y] = (int)gps.Z;
                }
                else
                {
                    gps.X = gps.X / 120f;
                    gps.Z = gps.Z / 90f;
                    gps.X = gps.X < 0 ? 0 : gps.X > 2 ? 2 : gps.X;
                    gps.Z = gps.Z < 0 ? 0 : gps.Z > 2 ? 2 : gps.Z;
                    _SensorValues[(int)COMPONENT_ENUM.GPS_POS_X] = (int)gps.X;
                    _SensorValues[(int)COMPONENT_ENUM.GPS_POS_Y] = (int)gps.Z;
                }
            }
            else
            {
                _SensorValues[(int)COMPONENT_ENUM.GPS_POS_X] = 0;
                _SensorValues[(int)COMPONENT_ENUM.GPS_POS_Y] = 0;
            }
            _SensorValues[(int)COMPONENT_ENUM.MATECOMID] = TeammateState;
        }
        /// <summary>
        /// _elapsed is set from the time passed to ExeAI and reset by Start and NewAction, and the
        /// scan copies it into TIMER. _elapsedAfterLastScan sums frame times for the scan test in
        /// UpdateSensors.
        /// </summary>
        double _elapsed = 0;
        float _elapsedAfterLastScan = 0;
        /// <summary>
        /// Results buffer handed to the DLL's image processing together with each front-camera
        /// frame.
        /// </summary>
        int[] ImgProc_Results = new int[128];
        public Bitmap FrontCamBMP = null;
        /// <summary>
        /// Shared 320 x 240 buffer reused for every front-camera conversion; CopyToBMP hands out a
        /// clone of it.
        /// </summary>
        Bitmap BMP = new Bitmap(320, 240, PixelFormat.Format24bppRgb);
        /// <summary>
        /// Compass and tilt slots take the rotation plus 720, truncated and taken modulo 360. Y =
        /// -30.7 gives 689 % 360 = 329, so any angle above -720 maps into 0..359.
        /// </summary>
        private void UpdateCompassAndTiltSensors(FrameUpdate update)
        {
            _SensorValues[(int)COMPONENT_ENUM.TIMER] = (int)_elapsed;
            _SensorValues[(int)COMPONENT_ENUM.COMPASS_SENSOR] = (int)(Rotation.Y + 720) % 360;
            _SensorValues[(int)COMPONENT_ENUM.ANGLE_SENSOR] = (int)(Rotation.X + 720) % 360;
            _SensorValues[(int)COMPONENT_ENUM.ANGLE_SENSOR1] = (int)(Rotation.Z + 720) % 360;
        }
        /// <summary>
        /// The scan runs on frames where the summed frame time exceeds 0.06 s, in a fixed order:
        /// ultrasonic, color, optional camera, compass and tilt, then position. The history shift
        /// below runs on every frame, so the delays in ExeAI count frames, not scans.
        /// </summary>
        private void UpdateSensors(FrameUpdate update)
        {
            _elapsedAfterLastScan += (float)update.ElapsedTime;
            if (_elapsedAfterLastScan > 0.06f)
            {
                UpdateUltraSonicSensors(update);
                UpdateColorSensors(update);
                if (_bAICam) UpdateFrontCamera(FrontCamEntity);
                UpdateCompassAndTiltSensors(update);
                int[] Data = new int[_SensorPara_Num];
                GetSensorData(ref Data); //Data for NetAI
                UpdateGPSSensor();
            }
            // Shifts the ten history rows down by one, oldest row first so no row is overwritten
            // before it is copied, then stores the current values in row 0.
            for (int j = 0; j < (int)COMPONENT_ENUM.TIMER + 1; j++)
            {
                _SensorValuesRecord[9, j] = _SensorValuesRecord[8, j];_SensorValuesRecord[8, j] = _SensorValuesRecord[7, j];_SensorValuesRecord[7, j] = _SensorValuesRecord[6, j];
                _SensorValuesRecord[6, j] = _SensorValuesRecord[5, j];_SensorValuesRecord[5, j] = _SensorValuesRecord[4, j];_SensorValuesRecord[4, j] = _SensorValuesRecord[3, j];
                _SensorValuesRecord[3, j] = _SensorValuesRecord[2, j];_SensorValuesRecord[2, j] = _SensorValuesRecord[1, j];_SensorValuesRecord[1, j] = _SensorValuesRecord[0, j];
                _SensorValuesRecord[0, j] = _SensorValues[j];
            }
            
        }
        /// <summary>
        /// Requests a capture whose result is handled later on the task queue, so its outputs
        /// arrive after this frame's Update. In network mode the frame goes to the client.
        /// Otherwise a loaded DLL receives it with the front ultrasonic's laser data, or with 181
        /// zeros when that sensor is missing. When bShowFrontCam is set the frame also feeds
        /// CopyToBMP, and the save branch writes 240 rows of 320 integers.
        /// </summary>
        private void UpdateFrontCamera(CameraEntity cs)
        {
            if (cs == null) return;
            string error_string = "";
            try
            {
                PortSet<int[], Exception> resultPort = new PortSet<int[], Exception>();
                cs.CaptureScene(resultPort);
                Arbiter.Activate(
                taskQueue,
                Arbiter.Choice(
                    resultPort,
                    delegate(int[] bmp)
                    {
                        if (bmp != null)
                        {
                            if (bSaveBMPData)
                            {
                                // Cleared before writing, so one request saves at most one frame
                                // even if the write fails.
                                bSaveBMPData = false;
                                try
                                {
                                    using (BinaryWriter Writer = new BinaryWriter(File.Open(BMPDataFile, FileMode.Create)))
                                    {
                                        for (int i = 0; i < 240; i++)
                                        {
                                            for (int j = 0; j < 320; j++) Writer.Write(bmp[j + i * 320]);
                                        }
                                        Writer.Close();
                                    }
                                    MessageBox.Show("BMP Data are saved to " + BMPDataFile + ".");
                                }
                                catch { }
                            }
                            if (bNetAI) SendBMPtoClient(bmp);
                            else
                            {
                                int[] ldata;
                                if (_UltraSonic_1 != null) ldata = _UltraSonic_1.LaserData;
                                else ldata = new int[181];
                                if(_bAILoaded_File)_AILoader.ImageProcess(bmp, ldata, ImgProc_Results);
                            }
                            if (bShowFrontCam)
                            {
                                CopyToBMP(bmp);
                            }
                            
                        }
                    },
                    delegate(Exception ex)
                    {
                        error_string = ex.ToString();
                    }
                )
                );
            }
            catch { }
        }
        /// <summary>
        /// Encodes the frame as JPEG and sends it framed by 255,216 before and 255,217 after, two
        /// bytes each, so a 5000-byte image goes out as 5004 bytes. The front sensor's laser
        /// readings follow as a SetLaserData packet when the camera feed is on.
        /// </summary>
        private void SendBMPtoClient(int[] FrontCamBMPData)
        {

            if (FrontCamBMPData == null) return;
            if (!bNetAI) return;

            BitmapData bitmapData = BMP.LockBits(new Drawing.Rectangle(0, 0, 320, 240), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            System.Runtime.InteropServices.Marshal.Copy(FrontCamBMPData, 0, bitmapData.Scan0, FrontCamBMPData.Length);
            BMP.UnlockBits(bitmapData);
            MemoryStream s = new MemoryStream();
            BMP.Save(s, ImageFormat.Jpeg);
            Byte[] buffer = s.ToArray();
            Byte[] AIData = new Byte[buffer.Length+4];
            AIData[0] = 255;
            AIData[1] = 216;
            AIData[buffer.Length + 2] = 255;
            AIData[buffer.Length + 3] = 217;
            for (int i = 0; i < buffer.Length; i++) AIData[i + 2] = buffer[i];
            AI_UDPServer.SendToBot(Team, AIData);
            s.Dispose();
            if (_bAICam && _UltraSonic_1 != null)
            {
                Send_AIData((int)AI_CMD.SetLaserData, _UltraSonic_1.LaserData);
            }
        }
        /// <summary>
        /// When bColorCodedImage is set, the frame is first replaced in place by its color-coded
        /// version and segmented into patches. The result is drawn into the shared BMP, and
        /// FrontCamBMP receives a clone, so the next frame can reuse BMP.
        /// </summary>
        private void CopyToBMP(int[] FrontCamBMPData)
        {
            if (FrontCamBMPData == null) return;
            if (bColorCodedImage)
            {
                ColorImage(FrontCamBMPData);
                GetColorPatches();
                GetObjectsInPics(); 
            }
            BitmapData bitmapData = BMP.LockBits(new Drawing.Rectangle(0, 0, 320, 240), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            System.Runtime.InteropServices.Marshal.Copy(FrontCamBMPData, 0, bitmapData.Scan0, FrontCamBMPData.Length);
            BMP.UnlockBits(bitmapData);
            FrontCamBMP = (Bitmap)BMP.Clone();
        }
        /// <summary>
        /// bColorCodedImage switches CopyToBMP to the segmented view; bRGBColorSpace makes
        /// InitLookupTable match ranges on raw channels instead of hue, saturation and lightness.
        /// </summary>
        public bool bColorCodedImage = false;
        public bool bRGBColorSpace = false;
        /// <summary>
        /// Converts one color to hue, saturation and lightness, each scaled to 0..255; note that
        /// the parameters come in the order b, g, r. Lightness is the mean of the largest and
        /// smallest channel. Saturation divides their spread by their sum, or, from lightness 0.5
        /// up, by 2 minus their sum. Pure red gives lightness 0.5 → 128, saturation 1 → 256 clamped
        /// to 255, and hue 0. Grays give hue and saturation 0.
        /// </summary>
        public void RGB2HSI(int b, int g, int r, ref int h, ref int s,ref int l)
        {
            double varR, varG, varB;
            double varMin = 0, varMax = 0;
            double del_R, del_G, del_B;
            double var_h = 0, var_s = 0, var_l = 0;
            varR = (r / 255d);
            varG = (g / 255d);
            varB = (b / 255d);
            if (r >= g && r >= b)
                varMax = varR;
            else if (g >= r && g >= b)
                varMax = varG;
            else if (b >= r && b >= g)
                varMax = varB;
            if (r <= g && r <= b)
                varMin = varR;
            else if (g <= r && g <= b)
                varMin = varG;
            else if (b <= r && b <= g)
                varMin = varB;
            var_l = (varMax + varMin) / 2;
            if (varMax == varMin)
            {
                var_h = 0;
                var_s = 0;
            }
            else
            {
                var_s = var_l >= 0.5 ? (varMax - varMin) / (2 - varMax - varMin) : (varMax - varMin) / (varMax + varMin);
                del_R = ((varMax - varR) / 6 + ((varMax - varMin) / 2)) / (varMax - varMin);
                del_G = ((varMax - varG) / 6 + (varMax - varMin) / 2) / (varMax - varMin);
                del_B = ((varMax - varB) / 6 + (varMax - varMin) / 2) / (varMax - varMin);
                if (varR == varMax)
                    var_h = del_B - del_G;
                else if (varG == varMax)
                    var_h = (1d / 3d) + del_R - del_B;
                else if (varB == varMax)
                    var_h = (2d / 3d) + del_G - del_R;
                // Hue is wrapped into [0, 1) before scaling, so the scaled hue stays below 256.
                if (var_h < 0) var_h += 1;
                if (var_h >= 1) var_h -= 1;
            }
            h = (int)(var_h * 256);
            s = (int)(var_s * 256);
            l = (int)(var_l * 256);
            h = h > 255 ? 255 : h;
            s = s > 255 ? 255 : s;
            l = l > 255 ? 255 : l;
        }
        /// <summary>
        /// A horizontal run of one color within a row, covering st_x up to but not including end_x;
        /// index is the patch the run joined, or -1.
        /// </summary>
        private class ColorSegment
        {
            public int st_x, end_x;
            public int index;
            public int color; // color value in LookUpTable
        }

        /// <summary>
        /// A connected region. CenterX and CenterY hold sums of x and y over its pixels until
        /// GetObjectsInPics divides them by total_num, and color -1 marks a patch merged into
        /// another.
        /// </summary>
        private class ColorPatch
        {
            public int MinX, MinY, MaxX, MaxY, CenterX, CenterY, total_num, color, RealX, RealY, Area;
        }


        ///the lookup table for color segmentation
        readonly byte[] LookUpTable = new byte[262144];
        /// <summary>
        /// c_img holds one class index per pixel of a 320 x 240 frame. LookUpTable, with 64 * 64 *
        /// 64 entries, maps each quantized color to the first matching range, or to colors.Count
        /// when none matches.
        /// </summary>
        readonly byte[] c_img = new byte[76800];

        /// <summary>
        /// Fills the lookup table by testing all 262144 quantized colors, each channel in steps of
        /// 4 (0, 4, ..., 252), against the ranges in list order. The first range containing a color
        /// wins, so overlapping ranges favour earlier entries. In HSI mode the color is converted
        /// first, and the three bounds apply to hue, saturation and lightness. Each range's Value
        /// becomes the average of its matched colors, first channel in bits 16 to 23, like the
        /// pixels it replaces. Does nothing when no ranges exist.
        /// </summary>
        public void InitLookupTable()
        {
            int b, g, r;
            int h = 0, s = 0, l = 0;
            if (colors == null || colors.Count < 1) return;

            Vector4[] cv_update = new Vector4[colors.Count];
            for (int i = 0; i < cv_update.Length; i++) cv_update[i] = new Vector4(0, 0, 0, 0);
            for (int i = 0; i < 64; i++)
            {
                for (int j = 0; j < 64; j++)
                {
                    for (int k = 0; k < 64; k++)
                    {
                        // The index layout (i << 12) + (j << 6) + k matches the one ColorImage
                        // builds from a pixel.
                        int num = (i << 12) + (j << 6) + k;
                        b = i << 2;
                        g = j << 2;
                        r = k << 2;
                        if (!bRGBColorSpace){ RGB2HSI(b, g, r, ref h, ref s, ref l); b = h; g = s; r = l; }
                        int min_num = colors.Count;
                        for (int num1 = 0; num1 < colors.Count; num1++)
                        {
                            if (b >= colors[num1].Min1 && b <= colors[num1].Max1 && g >= colors[num1].Min2 && g <= colors[num1].Max2
                                && r >= colors[num1].Min3 && r <= colors[num1].Max3)
                            {
                                min_num = num1;
                                break;
                            }
                        }
                        LookUpTable[num] = (byte)min_num;
                        //Color Average
                        if (min_num < colors.Count) cv_update[min_num] += new Vector4(i << 2, j << 2, k << 2, 1);
                    }
                }
            }
            // W counts the matched colors, and X, Y and Z hold the channel sums used for the
            // averages.
            for (int i = 0; i < cv_update.Length; i++)
            {
                r = (int)(cv_update[i].X / cv_update[i].W);
                g = (int)(cv_update[i].Y / cv_update[i].W);
                b = (int)(cv_update[i].Z / cv_update[i].W);
                colors[i].Value = (r << 16) + (g << 8) + b;
            }
        }

        ///convert the image to color coded image
        private void ColorImage(int[] image)
        {
            // Keeps the top six bits of each byte, so pixel 0x00FF8040 gives 63, 32 and 16 and
            // index 63 * 4096 + 32 * 64 + 16 = 260112. The class goes to c_img, and the pixel is
            // repainted with the class's average color, or with 0x888888 when unmatched. The image
            // must hold at least 76800 pixels.
            for (int m = 0; m < 76800; m++)
            {
                int pixel = image[m];
                int b = (pixel & 0x00FF0000) >> 18;
                int g = (pixel & 0x0000FF00) >> 10;
                int r = (pixel & 0x0000FF) >> 2;
                int num = LookUpTable[(b << 12) + (g << 6) + r];
                c_img[m] = (byte)num;
                if (num<colors.Count)image[m] = colors[num].Value;
                else image[m] = 0x888888;
            }

        }
        /// <summary>
        /// Number of patches created for the current frame, at most 3600; merged patches keep their
        /// slots.
        /// </summary>
        private int total_color_patches;
        private ColorPatch[] cp = new ColorPatch[3600] ;
        private ColorPatch[] cpSel = new ColorPatch[3600];
        // A row holds at most 320 runs, one a pixel, and the sentinel after them.
        private ColorSegment[] curline_cs = new ColorSegment[321];
        private ColorSegment[] preline_cs = new ColorSegment[321];
        /// <summary>
        /// Point at the current and previous row buffers; CP_NextLine swaps them by row parity.
        /// </summary>
        private ColorSegment[] preline_csp = null;
        private ColorSegment[] curline_csp = null;

        /// <summary>
        /// Opens a patch for run cs_index of the current row, with bounds from that run. A run from
        /// 3 to 6 adds an x sum of 3 + 4 + 5 = 3 * 8 / 2 = 12 and a y sum of y * 3.
        /// </summary>
        private void NewColorPatch(int cs_index, int y, int color)
        {
            int st_x = 0, end_x = 0;
            st_x = curline_csp[cs_index].st_x;
            end_x = curline_csp[cs_index].end_x;
            // Past 3600 patches no new patch is made; the run keeps index -1 and the next row skips
            // it.
            if (total_color_patches >= 3600) return;
            cp[total_color_patches].CenterX = (end_x - st_x) * (st_x + end_x - 1) / 2;
            cp[total_color_patches].CenterY = y * (end_x - st_x);
            cp[total_color_patches].total_num = end_x - st_x;
            cp[total_color_patches].MaxX = end_x - 1;
            cp[total_color_patches].MaxY = y;
            cp[total_color_patches].MinX = st_x;
            cp[total_color_patches].MinY = y;
            cp[total_color_patches].color = color;
            curline_csp[cs_index].index = total_color_patches;
            total_color_patches++;
        }

        /// <summary>
        /// Splits row 0 into runs of equal non-background color, each opening its own patch, and
        /// resets the patch count, so it must run first for each frame. A run closes when the color
        /// changes, and a run reaching the right edge closes at 320. A sentinel with start and end
        /// 326 and color -1 follows the last run, so the scans in MergeColorSegment stop there.
        /// </summary>
        private void CP_FirstLine(int background_color)
        {
            bool bbackground;
            int run_color;
            int y, run;
            int cur_color = c_img[0];
            run = 0;
            y = 0;
            total_color_patches = 0;
            curline_csp = curline_cs;
            preline_csp = preline_cs;
            run_color = cur_color;
            if (cur_color == background_color) bbackground = true;
            else
            {
                bbackground = false;
                curline_cs[run].color = cur_color;
                curline_cs[run].st_x = 0;
                curline_cs[run].end_x = -1;
            }
            for (int i = 1; i < 320; i++)
            {
                cur_color = c_img[i];
                if (bbackground)
                {
                    if (cur_color == background_color) continue;
                    curline_cs[run].color = cur_color;
                    curline_cs[run].st_x = i;
                    curline_cs[run].end_x = -1;
                    run_color = cur_color;
                    bbackground = false;
                }
                else
                {
                    if (run_color == cur_color) continue;
                    curline_cs[run].end_x = i;
                    NewColorPatch(run, y, run_color);
                    run++;
                    if (cur_color == background_color) bbackground = true;
                    else
                    {
                        curline_cs[run].color = cur_color;
                        curline_cs[run].st_x = i;
                        curline_cs[run].end_x = -1;
                        run_color = cur_color;
                    }
                }
            }
            if (curline_cs[run].end_x == -1 && !bbackground)
            {
                curline_cs[run].end_x = 320;
                NewColorPatch(run, y, curline_csp[run].color);
                run++;
            }
            curline_cs[run].end_x = 326;
            curline_cs[run].st_x = 326;
            curline_cs[run].color = -1;
        }

        /// <summary>
        /// Joins a current-row run to every same-colored previous-row run that overlaps it in x.
        /// Ranges are half-open, so runs that touch only diagonally, such as [5,10) above [10,12),
        /// stay apart. The first match adds the run to that patch. Each further match with a
        /// different patch folds that patch into the first and marks it with color -1. With no
        /// match a new patch opens.
        /// </summary>
        private void MergeColorSegment(int cs_index, int y)
        {
            int st_x = 0, end_x = 0;
            int color = curline_csp[cs_index].color;
            int index, index2;
            int i = 0;
            st_x = curline_csp[cs_index].st_x;
            end_x = curline_csp[cs_index].end_x;
            // Reset to -1 so the code below can tell whether any match was found.
            curline_csp[cs_index].index = -1;
            while (preline_csp[i].end_x <= st_x) i++;
            // The loop above skips previous runs lying wholly to the left, and this one walks the
            // overlapping ones; the sentinel's end 326 stops both.
            while (preline_csp[i].st_x < end_x)
                if (preline_csp[i].color != color || preline_csp[i].index == -1) i++;
                else
                {
                    if (curline_csp[cs_index].index == -1)
                    {
                        index = preline_csp[i].index;
                        curline_csp[cs_index].index = index;
                        cp[index].CenterX = cp[index].CenterX + (end_x - st_x) * (st_x + end_x - 1) / 2;
                        cp[index].CenterY = cp[index].CenterY + (end_x - st_x) * y;
                        cp[index].total_num = cp[index].total_num + end_x - st_x;
                        if (end_x - 1 > cp[index].MaxX) cp[index].MaxX = end_x - 1;
                        if (st_x < cp[index].MinX) cp[index].MinX = st_x;
                        cp[index].MaxY = y;
                    }
                    else
                    {
                        index = curline_csp[cs_index].index;
                        index2 = preline_csp[i].index;
                        if (index == index2)
                        {
                            i++;
                            continue;
                        }
                        // The absorbed patch keeps its slot, but color -1 makes GetObjectsInPics
                        // skip it.
                        cp[index2].color = -1;
                        cp[index].CenterX += cp[index2].CenterX;
                        cp[index].CenterY += cp[index2].CenterY;
                        cp[index].total_num += cp[index2].total_num;
                        if (cp[index].MaxX < cp[index2].MaxX) cp[index].MaxX = cp[index2].MaxX;
                        if (cp[index].MinX > cp[index2].MinX) cp[index].MinX = cp[index2].MinX;
                    }
                    i++;
                }
            if (curline_csp[cs_index].index == -1)
                NewColorPatch(cs_index, y, curline_csp[cs_index].color);
        }

        /// <summary>
        /// The two run buffers swap by row parity, leaving the previous row's runs in preline_csp.
        /// in_background is 1 while inside background, and run is the run index.
        /// </summary>
        private void CP_NextLine(int background_color, int y)
        {
            // Row y starts at y * 320 in c_img. Row 1 is odd, so it writes into preline_cs while
            // row 0's runs, which CP_FirstLine wrote into curline_cs, serve as the previous row.
            int y_pos = y * 320;
            int run_color;
            int run = 0, in_background = 0, cur_color = c_img[y_pos];

            if (y % 2 == 0)
            {
                curline_csp = curline_cs;
                preline_csp = preline_cs;
            }
            else
            {
                curline_csp = preline_cs;
                preline_csp = curline_cs;
            }
            run_color = cur_color;
            if (cur_color == background_color) in_background = 1;
            else
            {
                in_background = 0;
                curline_csp[run].color = cur_color;
                curline_csp[run].st_x = 0;
                curline_csp[run].end_x = -1;
            }
            for (int x = 1; x < 320; x++)
            {
                cur_color = c_img[x + y_pos];
                if (in_background == 1)
                {
                    if (cur_color == background_color) continue;
                    curline_csp[run].color = cur_color;
                    curline_csp[run].st_x = x;
                    curline_csp[run].end_x = -1;
                    run_color = cur_color;
                    in_background = 0;
                }
                else
                {
                    if (run_color == cur_color) continue;
                    curline_csp[run].end_x = x;
                    MergeColorSegment(run, y);
                    run++;
                    if (cur_color == background_color) in_background = 1;
                    else
                    {
                        curline_csp[run].color = cur_color;
                        curline_csp[run].st_x = x;
                        curline_csp[run].end_x = -1;
                        run_color = cur_color;
                    }
                }
            }
            if (curline_csp[run].end_x == -1 && in_background == 0)
            {
                curline_csp[run].end_x = 320;
                MergeColorSegment(run, y);
                run++;
            }
            curline_csp[run].end_x = 326;
            curline_csp[run].st_x = 326;
            curline_csp[run].color = -1;
        }

        /// <summary>
        /// Uses class colors.Count, the no-match class, as background, so unmatched pixels never
        /// form patches; ColorImage must have filled c_img first.
        /// </summary>
        private void GetColorPatches()
        {
            CP_FirstLine(colors.Count);
            for (int y = 1; y < 240; y++)
            {
                CP_NextLine(colors.Count, y);
            }
        }


        /// <summary>
        /// Turns patches of 8 or more pixels that were not merged away into objects. The mean
        /// column gives X and the mean row, flipped as 239 - row, gives Y, both clamped into the
        /// frame; a y sum of 2000 over 20 pixels gives row 100 and Y 139. X and Y index the Tan and
        /// Cos tables for RealX, RealY and Area. Colors 0, 1 and 2 keep only areas within 9..76,
        /// 4..26 and 6..46, and other colors are kept at any area.
        /// </summary>
        private void GetObjectsInPics()
        {
            int num = 0, minsize = 8;
            int X = 0, Y = 0;

            for (int i = 0; i < total_color_patches; i++)
            {
                if (cp[i].color == -1) continue;
                if (cp[i].total_num < minsize) continue;

                X = cp[i].CenterX / cp[i].total_num;
                X = X > 319 ? 319 : X < 0 ? 0 : X;
                Y = 239 - cp[i].CenterY / cp[i].total_num;
                Y = Y > 239 ? 239 : Y < 0 ? 0 : Y;
                cpSel[num].CenterX = X;
                cpSel[num].CenterY = Y;
                cpSel[num].total_num = cp[i].total_num;

                cpSel[num].RealY = (int)(16.0f * Tan_Alpha[Y]);
                cpSel[num].RealX = (int)(16.0f / Cos_Alpha[Y] * Tan_Beta[X]);

                float dis_x = 16.0f * delta_radian_per_pixel / Cos_Alpha[Y] / Cos_Alpha[Y];
                float dis_y = 16.0f * delta_radian_per_pixel / Cos_Alpha[Y] / Cos_Beta[X] / Cos_Beta[X];
                cpSel[num].Area = (int)(dis_x * dis_y * cp[i].total_num);
                int area = cpSel[num].Area;
                //Save Cell
                cpSel[num].color = cp[i].color;
                // A rejected patch is not counted, so the next accepted patch overwrites its cpSel
                // slot.
                if (cp[i].color == 0 && (area < 9 || area > 76)) continue;
                if (cp[i].color == 1 && (area < 4 || area > 26)) continue;
                if (cp[i].color == 2 && (area < 6 || area > 46)) continue;
                num++;
            }

        }

        #endregion
        #region Helper Functions
        /// <summary>
        /// A box of accepted values per channel with a display name; Value is filled by
        /// InitLookupTable with the range's average color. Clone copies the name and the six bounds
        /// only.
        /// </summary>
        [Serializable]
        public class ColorRange
        {
            public int Min1, Min2, Min3, AMin, Max1, Max2, Max3, AMax;
            public string Name;
            public int Value;

            public ColorRange(string name, int min1, int min2, int min3, int max1, int max2, int max3)
            {
                Name = name;
                Min1 = min1;
                Min2 = min2;
                Min3 = min3;
                Max1 = max1;
                Max2 = max2;
                Max3 = max3;
            }
            public ColorRange()
            {
                Name = "";
                Min1 = 0;
                Min2 = 0;
                Min3 = 0;
                Max1 = 0;
                Max2 = 0;
                Max3 = 0;
            }
            public ColorRange Clone()
            {
                return new ColorRange(Name, Min1, Min2, Min3, Max1, Max2, Max3);
            }
            public override string ToString()
            {
                if (Name == null || Name.Length == 0) return "Color";
                else return Name;
            }
        }
        /// <summary>
        /// Color classes in priority order; the index of a range is its class number in c_img.
        /// </summary>
        public List<ColorRange> colors = new List<ColorRange>();
        //Save to and Load from Colors.xml
        public void SaveColorRanges()
        {
            // Writes the list as XML to CS.R\Colors.xml under the rescue temp folder, the same
            // file LoadColorRanges reads.
            if(colors!=null)CLR.Archive.Save_XMLObj(colors, typeof(List<ColorRange>), Doc.CSF.Get(Doc.CSFolder.RescueTemp) + "CS.R\\Colors.xml");
        }

        /// <summary>
        /// Loads the ranges from that file when it exists and keeps the current list otherwise. It
        /// then rebuilds the lookup table and allocates fresh run and patch objects. The
        /// segmentation code dereferences those objects, so this must run before CopyToBMP segments
        /// a frame; Initialize calls it.
        /// </summary>
        public void LoadColorRanges()
        {
            if (File.Exists(Doc.CSF.Get(Doc.CSFolder.RescueTemp) + "CS.R\\Colors.xml")) colors = (List<ColorRange>)CLR.Archive.Load_XMLObj(Doc.CSF.Get(Doc.CSFolder.RescueTemp) + "CS.R\\Colors.xml", typeof(List<ColorRange>));
            if (colors == null)colors = new List<ColorRange>();
            InitLookupTable();
            for (int i = 0; i < 321; i++)
            {
                curline_cs[i] = new ColorSegment();
                preline_cs[i] = new ColorSegment();
            }

            for (int i = 0; i < 3600; i++)
            {
                cp[i] = new ColorPatch();
                cpSel[i] = new ColorPatch();
            }
        }
        #endregion
        /// <summary>
        /// This parameterless form builds no chassis and no children.
        /// </summary>
        public DIY_WheelWithArm_RobotEntity() { }
        /// <summary>
        /// Sets up the chassis and wheels of the entity
        /// </summary>
        void InitialBase(Microsoft.Robotics.PhysicalModel.Vector3 initialPos)
        {
            // Reads mass, name, collision boxes and mesh from the CHASSIS component; the entity
            // name set here also names the DLL copy in LoadAI.
            RE_Component te = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.CHASSIS);
            LinkerDesign link = te.Linker;
            MASS = link.Mass;
            State.Name = te.Component.ToString();
            State.MassDensity.Mass = MASS;
            State.Pose.Position = initialPos;
            chassisShapes = DIY_Helper.GetBoxShapes(te);
            //How to combin a chassi with jointed wheels
            if (te.Linker.MeshFilename != null)
            {
                // Rebuilds the mesh path under the GalnolinSim folder from the segments after the
                // one containing "Microsoft Robotics Dev Studio". A path ...\Microsoft Robotics
                // Dev Studio\store\media\bot.obj becomes <folder>\store\media\bot.obj, and is used
                // only if that file exists.
                string[] sep = { "\\" };
                string[] ss = te.Linker.MeshFilename.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                bool bStart = false;
                string sm = Doc.CSF.Get(Doc.CSFolder.GalnolinSim);
                for (int i = 0; i < ss.Length; i++)
                {
                    if (bStart) sm += "\\" + ss[i];
                    if (ss[i].Contains("Microsoft Robotics Dev Studio")) bStart = true;
                }
                if (File.Exists(sm))
                {
                    State.Assets.Mesh = sm;
                }
            }
            // Mesh transforms are applied only when the chosen mesh file exists.
            if (File.Exists(State.Assets.Mesh))
            {
                MeshRotation = te.Linker.MeshRotation;
                MeshTranslation = te.Linker.MeshTranslation;
                MeshScale = te.Linker.MeshScale;
            }
            //END How to combin a chassi with jointed wheels

            te = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.LEFT_WHEEL);
            // A nonzero _WheelRadius overrides the component's radius and, below, the Y position
            // of each drive wheel.
            DIY_WHEEL_RADIUS = te.Wheel.radius;
            if (_WheelRadius != 0.0f) DIY_WHEEL_RADIUS = _WheelRadius;
            DIY_WHEEL_MASS = te.Wheel.Mass;
            WheelMesh = te.Wheel.MeshFilename;
            // Differential robots use left, right and caster wheels; any other type is treated as
            // omnidirectional, with left, right, front and back wheels.
            if (_re_interface.type == RobotType.Differential)
            {
                DIY_Type = RobotType.Differential;
                DIY_LEFT_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.LEFT_WHEEL).Wheel.Position;
                DIY_RIGHT_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.RIGHT_WHEEL).Wheel.Position;
                DIY_CASTER_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.CASTER_WHEEL).Wheel.Position;
                DIY_CASTER_WHEEL_RADIUS = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.CASTER_WHEEL).Wheel.radius;
                if (_WheelRadius != 0.0f)
                {
                    DIY_LEFT_WHEEL_POSITION = new Microsoft.Robotics.PhysicalModel.Vector3(DIY_LEFT_WHEEL_POSITION.X, _WheelRadius, DIY_LEFT_WHEEL_POSITION.Z);
                    DIY_RIGHT_WHEEL_POSITION = new Microsoft.Robotics.PhysicalModel.Vector3(DIY_RIGHT_WHEEL_POSITION.X, _WheelRadius, DIY_RIGHT_WHEEL_POSITION.Z);
                }
            }
            else
            {
                DIY_Type = RobotType.Omnidirectional;
                DIY_LEFT_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.LEFT_WHEEL).Wheel.Position;
                DIY_RIGHT_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.RIGHT_WHEEL).Wheel.Position;
                DIY_FRONT_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.FRONT_WHEEL).Wheel.Position;
                DIY_BACK_WHEEL_POSITION = DIY_Helper.FindComponent(_re_interface, COMPONENT_ENUM.BACK_WHEEL).Wheel.Position;
                if (_WheelRadius != 0.0f)
                {
                    DIY_LEFT_WHEEL_POSITION = new Microsoft.Robotics.PhysicalModel.Vector3(DIY_LEFT_WHEEL_POSITION.X, _WheelRadius, DIY_LEFT_WHEEL_POSITION.Z);
                    DIY_RIGHT_WHEEL_POSITION = new Microsoft.Robotics.PhysicalModel.Vector3(DIY_RIGHT_WHEEL_POSITION.X, _WheelRadius, DIY_RIGHT_WHEEL_POSITION.Z);
                    DIY_FRONT_WHEEL_POSITION = new Microsoft.Robotics.PhysicalModel.Vector3(DIY_FRONT_WHEEL_POSITION.X, _WheelRadius, DIY_FRONT_WHEEL_POSITION.Z);
                    DIY_BACK_WHEEL_POSITION = new Microsoft.Robotics.PhysicalModel.Vector3(DIY_BACK_WHEEL_POSITION.X, _WheelRadius, DIY_BACK_WHEEL_POSITION.Z);
                }
            }
            SpeedScaling = 2.4f;
            ConstructStateMembers();
        }
        /// <summary>
        /// This constructor and the others set their options before InitialBase and CreateChildren,
        /// which read them.
        /// </summary>
        public DIY_WheelWithArm_RobotEntity( Microsoft.Robotics.PhysicalModel.Vector3 position, RE_Interface re_interface)
        {            
            _WheelRadius = 0.0f;
            _re_interface = re_interface;
            InitialBase(position);
            CreateChildren();
        }
        public DIY_WheelWithArm_RobotEntity(int CT,Microsoft.Robotics.PhysicalModel.Vector3 position, RE_Interface re_interface,bool bFrontCam)
        {
            // Set before CreateChildren, since sensor creation depends on both.
            CompetitionType = CT;
            bDriverCam = bFrontCam;
            _WheelRadius = 0.0f;
            _re_interface = re_interface;            
            InitialBase(position);
            CreateChildren();
        }
        /// <summary>
        /// bBNR sets bBotNRoll, and bCSLED selects the alternate LED sizes in CreateLED.
        /// </summary>
        public DIY_WheelWithArm_RobotEntity( Microsoft.Robotics.PhysicalModel.Vector3 position, RE_Interface re_interface, bool bBNR = false,bool bCSLED=false)
        {
            bBotNRoll = bBNR;
            bIsCoSpaceLED = bCSLED;
            _WheelRadius = 0.0f;
            _re_interface = re_interface;
            InitialBase(position);
            CreateChildren();
        }
        /// <summary>
        /// Stores the radius without the 0.025..0.040 clamp that the radius constructor applies;
        /// InitialBase is where the field is read.
        /// </summary>
        public void SetWheelRadius(float radius)
        {
            _WheelRadius = radius;
        }
        /// <summary>
        /// The radius is clamped to 0.025..0.040 before use, so 0.05 becomes 0.040 and 0 becomes
        /// 0.025.
        /// </summary>
        public DIY_WheelWithArm_RobotEntity( Microsoft.Robotics.PhysicalModel.Vector3 position, RE_Interface re_interface, float WheelRadius)
        {
            _WheelRadius = WheelRadius;
            if (_WheelRadius < 0.025f) _WheelRadius = 0.025f;
            if (_WheelRadius > 0.040f) _WheelRadius = 0.040f;
            _re_interface = re_interface;
            InitialBase(position);
            CreateChildren();            
        }
        private int _SensorPara_Num;
        /// <summary>
        /// Count derived in CreateChildren; it sizes the sensor arrays exchanged with the
        /// controller, and ActuatorPara_Num below does the same for actuator arrays.
        /// </summary>
        [DataMember]
        [System.ComponentModel.ReadOnly(true)]
        public int SensorPara_Num
        {
            get { return _SensorPara_Num; }
            set { _SensorPara_Num = value; }
        }

        private int _ActuatorPara_Num;
        [DataMember]
        [System.ComponentModel.ReadOnly(true)]
        public int ActuatorPara_Num
        {
            set { _ActuatorPara_Num = value; }
            get { return _ActuatorPara_Num; }
        }

        private RE_Interface _re_interface = null;

        /// <summary>
        /// Presence flag per component, indexed by COMPONENT_ENUM; the packers and
        /// SetActuatorCommand use only the slots flagged here.
        /// </summary>
        private bool[] _bComponent = new bool[(int)COMPONENT_ENUM.TIMER + 1];     
        [DataMember, Browsable(false)]
        public bool[] bComponent
        {
            get { return _bComponent; }
            set { _bComponent = value; }
        }


        public RE_Interface Get_RE_Interface()
        {
            return _re_interface;            
        }
        float _WheelRadius = 0.0f;
        private string _nickname;
        [DataMember]
        [System.ComponentModel.ReadOnly(true)]
        public string nickname { get { return _nickname; } set { _nickname = value; } }
        /// <summary>
        /// Prefers the nickname, then the entity state name.
        /// </summary>
        public override string ToString()
        {
            if (_nickname != null) return _nickname;
            else if (EntityState.Name != null) return EntityState.Name;
            else return base.ToString();
        }
        /// <summary>
        /// Per-frame step. It records the current pose, measures the frame rate for team 1, runs
        /// the base physics update and the sensor scan, and applies a queued pose. It then polls
        /// the DLL every 16 frames, writes the saved color-sensor pose and optics back, and sends
        /// SetID. Any exception ends the frame silently.
        /// </summary>
        public override void Update(FrameUpdate update)
        {
            try
            {
                SetRecPos(ref RulePos_Current);
                if (Team == 1)
                {
                    // Timing covers frames 100 to 300, which is 200 frames. For example, 25 s
                    // gives 200 / 25 = 8 frames per second, below 10, so the warning is shown,
                    // once.
                    if (Frame_Total == 100) Frame_StartTime = DateTime.Now;
                    Frame_Total++;
                    if (Frame_Total == 300) //We can calculate the frame
                    {
                        Frame_PerSec = 200f / (float)(DateTime.Now - Frame_StartTime).TotalSeconds;
                        if (Frame_PerSec < 10)
                            MessageBox.Show("Your PC's average frame rate is  " + Frame_PerSec.ToString() + " fr/sec.\r\n" +
                                    "The simulator perferomance may be affected if frame rate is below 10.\r\n" +
                                    "The FPS can also be viewed by slecting 'View->Status bar' in the " +
                                    "'Microsoft Visual Simulation Enviroment' menu.");
                    }
                }
                #region Normal
                base.Update(update);
                UpdateSensors(update);
                if (_bReplace)
                {
                    // The move is applied after the scan, so this frame's readings still reflect
                    // the old pose.
                    Position = _newPosition;
                    Rotation = _newRotation;
                    _bReplace = false;
                }
                //Poll the AI every 16 frames
                DLL_i++;
                if (DLL_i % 16 == 0 && _bAILoaded_File)_AILoader.GetGameID();

                //Color Sensor Parameter Reset
                if (_ColorSensor_1 != null)
                {
                    // These camera properties are rewritten every frame, so any change made to
                    // them elsewhere lasts only until the next Update.
                    _ColorSensor_1.Position = _CS_Pos[0];
                    _ColorSensor_1.FieldOfView = _CS_FOV[0];
                    _ColorSensor_1.Far = _CS_Far[0];
                }
                if (_ColorSensor_2 != null)
                {
                    _ColorSensor_2.Position = _CS_Pos[1];
                    _ColorSensor_2.FieldOfView = _CS_FOV[1];
                    _ColorSensor_2.Far = _CS_Far[1];
                }
                if (_ColorSensor_3 != null)
                {
                    _ColorSensor_3.Position = _CS_Pos[2];
                    _ColorSensor_3.FieldOfView = _CS_FOV[2];
                    _ColorSensor_3.Far = _CS_Far[2];
                }
                if (_ColorSensor_4 != null)
                {
                    _ColorSensor_4.Position = _CS_Pos[3];
                    _ColorSensor_4.FieldOfView = _CS_FOV[3];
                    _ColorSensor_4.Far = _CS_Far[3];
                }

                SetID();
                #endregion
            }
            catch { }
        }
        /// <summary>
        /// Adds a 320 x 240 camera with a 48-degree field of view at (0, 0.18, 0) with orientation
        /// (25, 180, 0); its frames are captured only while bAICam is set.
        /// </summary>
        void CreateDriveCam()
        {
            FrontCamEntity = new CameraEntity(320, 240, (float)(Math.PI * 48.0 / 180.0));
            FrontCamEntity.State.Name = "FrontCam--" + Guid.NewGuid();
            FrontCamEntity.State.Pose = DIY_Helper.GetPose(new Microsoft.Robotics.PhysicalModel.Vector3(0f, 0.18f, 0.0f), new Microsoft.Robotics.PhysicalModel.Vector3(25, 180 , 0));
            FrontCamEntity.Near = 0.02f;
            FrontCamEntity.Far = 30;
            FrontCamEntity.IsRealTimeCamera = true;            
            FrontCamEntity.CameraModel = CameraEntity.CameraModelType.Orbital;
            InsertEntity(FrontCamEntity);
        }
        #region Helpers
        /// <summary>
        /// Per-row and per-column factors for GetObjectsInPics, indexed by the flipped row Y and
        /// the column X.
        /// </summary>
        private float[] Tan_Alpha = { 0.999f, 1.006f, 1.012f, 1.018f, 1.024f, 1.031f, 1.037f, 1.043f, 1.05f, 1.056f, 1.063f, 1.069f, 1.076f, 1.082f, 1.089f, 1.096f, 1.102f, 1.109f, 1.116f, 1.123f, 1.13f, 1.137f, 1.144f, 1.151f, 1.158f, 1.165f, 1.172f, 1.18f, 1.187f, 1.194f, 1.202f, 1.209f, 1.217f, 1.225f, 1.232f, 1.24f, 1.248f, 1.256f, 1.263f, 1.271f, 1.279f, 1.288f, 1.296f, 1.304f, 1.312f, 1.321f, 1.329f, 1.337f, 1.346f, 1.355f, 1.363f, 1.372f, 1.381f, 1.39f, 1.399f, 1.408f, 1.417f, 1.426f, 1.436f, 1.445f, 1.455f, 1.464f, 1.474f, 1.483f, 1.493f, 1.503f, 1.513f, 1.523f, 1.533f, 1.544f, 1.554f, 1.565f, 1.575f, 1.586f, 1.597f, 1.608f, 1.619f, 1.63f, 1.641f, 1.652f, 1.664f, 1.675f, 1.687f, 1.699f, 1.711f, 1.723f, 1.735f, 1.747f, 1.76f, 1.772f, 1.785f, 1.798f, 1.811f, 1.824f, 1.837f, 1.851f, 1.864f, 1.878f, 1.892f, 1.906f, 1.92f, 1.935f, 1.949f, 1.964f, 1.979f, 1.994f, 2.01f, 2.025f, 2.041f, 2.057f, 2.073f, 2.089f, 2.105f, 2.122f, 2.139f, 2.156f, 2.174f, 2.191f, 2.209f, 2.227f, 2.246f, 2.264f, 2.283f, 2.302f, 2.321f, 2.341f, 2.361f, 2.381f, 2.402f, 2.423f, 2.444f, 2.465f, 2.487f, 2.509f, 2.532f, 2.554f, 2.578f, 2.601f, 2.625f, 2.649f, 2.674f, 2.699f, 2.725f, 2.751f, 2.777f, 2.804f, 2.831f, 2.859f, 2.887f, 2.916f, 2.945f, 2.975f, 3.006f, 3.037f, 3.068f, 3.1f, 3.133f, 3.166f, 3.2f, 3.235f, 3.27f, 3.306f, 3.343f, 3.381f, 3.419f, 3.458f, 3.498f, 3.539f, 3.581f, 3.624f, 3.667f, 3.712f, 3.758f, 3.805f, 3.852f, 3.901f, 3.951f, 4.003f, 4.055f, 4.109f, 4.165f, 4.222f, 4.28f, 4.34f, 4.401f, 4.464f, 4.529f, 4.596f, 4.664f, 4.735f, 4.807f, 4.882f, 4.959f, 5.038f, 5.12f, 5.205f, 5.292f, 5.382f, 5.475f, 5.571f, 5.671f, 5.774f, 5.881f, 5.991f, 6.106f, 6.225f, 6.349f, 6.478f, 6.612f, 6.751f, 6.896f, 7.048f, 7.206f, 7.371f, 7.544f, 7.725f, 7.915f, 8.115f, 8.324f, 8.544f, 8.776f, 9.021f, 9.28f, 9.554f, 9.844f, 10.153f, 10.481f, 10.831f, 11.204f, 11.604f, 12.034f, 12.497f, 12.996f, 13.536f, 14.123f, 14.763f, 15.463f, 16.233f, 17.083f, 18.027f };
        private float[] Cos_Alpha = { 0.707F, 0.704F, 0.702F, 0.7F, 0.698F, 0.696F, 0.694F, 0.691F, 0.689F, 0.687F, 0.685F, 0.682F, 0.68F, 0.678F, 0.676F, 0.673F, 0.671F, 0.669F, 0.667F, 0.664F, 0.662F, 0.66F, 0.658F, 0.655F, 0.653F, 0.651F, 0.648F, 0.646F, 0.644F, 0.641F, 0.639F, 0.637F, 0.634F, 0.632F, 0.629F, 0.627F, 0.625F, 0.622F, 0.62F, 0.618F, 0.615F, 0.613F, 0.61F, 0.608F, 0.605F, 0.603F, 0.601F, 0.598F, 0.596F, 0.593F, 0.591F, 0.588F, 0.586F, 0.583F, 0.581F, 0.578F, 0.576F, 0.573F, 0.571F, 0.568F, 0.566F, 0.563F, 0.561F, 0.558F, 0.556F, 0.553F, 0.551F, 0.548F, 0.546F, 0.543F, 0.54F, 0.538F, 0.535F, 0.533F, 0.53F, 0.528F, 0.525F, 0.522F, 0.52F, 0.517F, 0.515F, 0.512F, 0.509F, 0.507F, 0.504F, 0.501F, 0.499F, 0.496F, 0.493F, 0.491F, 0.488F, 0.485F, 0.483F, 0.48F, 0.477F, 0.475F, 0.472F, 0.469F, 0.467F, 0.464F, 0.461F, 0.459F, 0.456F, 0.453F, 0.45F, 0.448F, 0.445F, 0.442F, 0.439F, 0.437F, 0.434F, 0.431F, 0.428F, 0.426F, 0.423F, 0.42F, 0.417F, 0.415F, 0.412F, 0.409F, 0.406F, 0.403F, 0.401F, 0.398F, 0.395F, 0.392F, 0.389F, 0.387F, 0.384F, 0.381F, 0.378F, 0.375F, 0.372F, 0.37F, 0.367F, 0.364F, 0.361F, 0.358F, 0.355F, 0.353F, 0.35F, 0.347F, 0.344F, 0.341F, 0.338F, 0.335F, 0.332F, 0.33F, 0.327F, 0.324F, 0.321F, 0.318F, 0.315F, 0.312F, 0.309F, 0.306F, 0.304F, 0.301F, 0.298F, 0.295F, 0.292F, 0.289F, 0.286F, 0.283F, 0.28F, 0.277F, 0.274F, 0.271F, 0.268F, 0.265F, 0.263F, 0.26F, 0.257F, 0.254F, 0.251F, 0.248F, 0.245F, 0.242F, 0.239F, 0.236F, 0.233F, 0.23F, 0.227F, 0.224F, 0.221F, 0.218F, 0.215F, 0.212F, 0.209F, 0.206F, 0.203F, 0.2F, 0.197F, 0.194F, 0.191F, 0.188F, 0.185F, 0.182F, 0.179F, 0.176F, 0.173F, 0.17F, 0.167F, 0.164F, 0.161F, 0.158F, 0.155F, 0.152F, 0.149F, 0.146F, 0.143F, 0.14F, 0.137F, 0.134F, 0.131F, 0.128F, 0.125F, 0.122F, 0.119F, 0.116F, 0.113F, 0.11F, 0.107F, 0.104F, 0.101F, 0.098F, 0.094F, 0.091F, 0.088F, 0.085F, 0.082F, 0.079F, 0.076F, 0.073F, 0.07F, 0.067F, 0.064F, 0.061F, 0.058F, 0.055F };
        private float[] Tan_Beta = { -0.531f, -0.527f, -0.523f, -0.52f, -0.516f, -0.512f, -0.508f, -0.504f, -0.5f, -0.496f, -0.493f, -0.489f, -0.485f, -0.481f, -0.478f, -0.474f, -0.47f, -0.466f, -0.463f, -0.459f, -0.455f, -0.452f, -0.448f, -0.444f, -0.441f, -0.437f, -0.433f, -0.43f, -0.426f, -0.422f, -0.419f, -0.415f, -0.412f, -0.408f, -0.405f, -0.401f, -0.397f, -0.394f, -0.39f, -0.387f, -0.383f, -0.38f, -0.376f, -0.373f, -0.369f, -0.366f, -0.362f, -0.359f, -0.356f, -0.352f, -0.349f, -0.345f, -0.342f, -0.338f, -0.335f, -0.332f, -0.328f, -0.325f, -0.322f, -0.318f, -0.315f, -0.311f, -0.308f, -0.305f, -0.301f, -0.298f, -0.295f, -0.291f, -0.288f, -0.285f, -0.282f, -0.278f, -0.275f, -0.272f, -0.268f, -0.265f, -0.262f, -0.259f, -0.255f, -0.252f, -0.249f, -0.246f, -0.242f, -0.239f, -0.236f, -0.233f, -0.229f, -0.226f, -0.223f, -0.22f, -0.217f, -0.213f, -0.21f, -0.207f, -0.204f, -0.201f, -0.198f, -0.194f, -0.191f, -0.188f, -0.185f, -0.182f, -0.179f, -0.175f, -0.172f, -0.169f, -0.166f, -0.163f, -0.16f, -0.157f, -0.153f, -0.15f, -0.147f, -0.144f, -0.141f, -0.138f, -0.135f, -0.132f, -0.128f, -0.125f, -0.122f, -0.119f, -0.116f, -0.113f, -0.11f, -0.107f, -0.104f, -0.101f, -0.098f, -0.094f, -0.091f, -0.088f, -0.085f, -0.082f, -0.079f, -0.076f, -0.073f, -0.07f, -0.067f, -0.064f, -0.061f, -0.058f, -0.055f, -0.051f, -0.048f, -0.045f, -0.042f, -0.039f, -0.036f, -0.033f, -0.03f, -0.027f, -0.024f, -0.021f, -0.018f, -0.015f, -0.012f, -0.009f, -0.006f, -0.003f, 0f, 0.003f, 0.006f, 0.009f, 0.012f, 0.015f, 0.018f, 0.021f, 0.024f, 0.027f, 0.03f, 0.033f, 0.036f, 0.039f, 0.042f, 0.045f, 0.048f, 0.051f, 0.055f, 0.058f, 0.061f, 0.064f, 0.067f, 0.07f, 0.073f, 0.076f, 0.079f, 0.082f, 0.085f, 0.088f, 0.091f, 0.094f, 0.098f, 0.101f, 0.104f, 0.107f, 0.11f, 0.113f, 0.116f, 0.119f, 0.122f, 0.125f, 0.128f, 0.132f, 0.135f, 0.138f, 0.141f, 0.144f, 0.147f, 0.15f, 0.153f, 0.157f, 0.16f, 0.163f, 0.166f, 0.169f, 0.172f, 0.175f, 0.179f, 0.182f, 0.185f, 0.188f, 0.191f, 0.194f, 0.198f, 0.201f, 0.204f, 0.207f, 0.21f, 0.213f, 0.217f, 0.22f, 0.223f, 0.226f, 0.229f, 0.233f, 0.236f, 0.239f, 0.242f, 0.246f, 0.249f, 0.252f, 0.255f, 0.259f, 0.262f, 0.265f, 0.268f, 0.272f, 0.275f, 0.278f, 0.282f, 0.285f, 0.288f, 0.291f, 0.295f, 0.298f, 0.301f, 0.305f, 0.308f, 0.311f, 0.315f, 0.318f, 0.322f, 0.325f, 0.328f, 0.332f, 0.335f, 0.338f, 0.342f, 0.345f, 0.349f, 0.352f, 0.356f, 0.359f, 0.362f, 0.366f, 0.369f, 0.373f, 0.376f, 0.38f, 0.383f, 0.387f, 0.39f, 0.394f, 0.397f, 0.401f, 0.405f, 0.408f, 0.412f, 0.415f, 0.419f, 0.422f, 0.426f, 0.43f, 0.433f, 0.437f, 0.441f, 0.444f, 0.448f, 0.452f, 0.455f, 0.459f, 0.463f, 0.466f, 0.47f, 0.474f, 0.478f, 0.481f, 0.485f, 0.489f, 0.493f, 0.496f, 0.5f, 0.504f, 0.508f, 0.512f, 0.516f, 0.52f, 0.523f, 0.527f };
        private float[] Cos_Beta = { 0.882f, 0.884f, 0.885f, 0.887f, 0.888f, 0.89f, 0.891f, 0.892f, 0.894f, 0.895f, 0.896f, 0.898f, 0.899f, 0.9f, 0.902f, 0.903f, 0.904f, 0.906f, 0.907f, 0.908f, 0.909f, 0.911f, 0.912f, 0.913f, 0.914f, 0.916f, 0.917f, 0.918f, 0.919f, 0.921f, 0.922f, 0.923f, 0.924f, 0.925f, 0.926f, 0.927f, 0.929f, 0.93f, 0.931f, 0.932f, 0.933f, 0.934f, 0.935f, 0.936f, 0.937f, 0.938f, 0.939f, 0.941f, 0.942f, 0.943f, 0.944f, 0.945f, 0.946f, 0.947f, 0.948f, 0.949f, 0.949f, 0.95f, 0.951f, 0.952f, 0.953f, 0.954f, 0.955f, 0.956f, 0.957f, 0.958f, 0.959f, 0.959f, 0.96f, 0.961f, 0.962f, 0.963f, 0.964f, 0.964f, 0.965f, 0.966f, 0.967f, 0.968f, 0.968f, 0.969f, 0.97f, 0.971f, 0.971f, 0.972f, 0.973f, 0.973f, 0.974f, 0.975f, 0.975f, 0.976f, 0.977f, 0.977f, 0.978f, 0.979f, 0.979f, 0.98f, 0.98f, 0.981f, 0.982f, 0.982f, 0.983f, 0.983f, 0.984f, 0.984f, 0.985f, 0.985f, 0.986f, 0.986f, 0.987f, 0.987f, 0.988f, 0.988f, 0.989f, 0.989f, 0.99f, 0.99f, 0.99f, 0.991f, 0.991f, 0.992f, 0.992f, 0.992f, 0.993f, 0.993f, 0.993f, 0.994f, 0.994f, 0.994f, 0.995f, 0.995f, 0.995f, 0.996f, 0.996f, 0.996f, 0.996f, 0.997f, 0.997f, 0.997f, 0.997f, 0.997f, 0.998f, 0.998f, 0.998f, 0.998f, 0.998f, 0.998f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 1f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.999f, 0.998f, 0.998f, 0.998f, 0.998f, 0.998f, 0.998f, 0.997f, 0.997f, 0.997f, 0.997f, 0.997f, 0.996f, 0.996f, 0.996f, 0.996f, 0.995f, 0.995f, 0.995f, 0.994f, 0.994f, 0.994f, 0.993f, 0.993f, 0.993f, 0.992f, 0.992f, 0.992f, 0.991f, 0.991f, 0.99f, 0.99f, 0.99f, 0.989f, 0.989f, 0.988f, 0.988f, 0.987f, 0.987f, 0.986f, 0.986f, 0.985f, 0.985f, 0.984f, 0.984f, 0.983f, 0.983f, 0.982f, 0.982f, 0.981f, 0.98f, 0.98f, 0.979f, 0.979f, 0.978f, 0.977f, 0.977f, 0.976f, 0.975f, 0.975f, 0.974f, 0.973f, 0.973f, 0.972f, 0.971f, 0.971f, 0.97f, 0.969f, 0.968f, 0.968f, 0.967f, 0.966f, 0.965f, 0.964f, 0.964f, 0.963f, 0.962f, 0.961f, 0.96f, 0.959f, 0.959f, 0.958f, 0.957f, 0.956f, 0.955f, 0.954f, 0.953f, 0.952f, 0.951f, 0.95f, 0.949f, 0.949f, 0.948f, 0.947f, 0.946f, 0.945f, 0.944f, 0.943f, 0.942f, 0.941f, 0.939f, 0.938f, 0.937f, 0.936f, 0.935f, 0.934f, 0.933f, 0.932f, 0.931f, 0.93f, 0.929f, 0.927f, 0.926f, 0.925f, 0.924f, 0.923f, 0.922f, 0.921f, 0.919f, 0.918f, 0.917f, 0.916f, 0.914f, 0.913f, 0.912f, 0.911f, 0.909f, 0.908f, 0.907f, 0.906f, 0.904f, 0.903f, 0.902f, 0.9f, 0.899f, 0.898f, 0.896f, 0.895f, 0.894f, 0.892f, 0.891f, 0.89f, 0.888f, 0.887f, 0.885f, 0.884f };
        #endregion
        /// <summary>
        /// Used with the Cos tables to scale a patch's pixel count into its Area.
        /// </summary>
        private float delta_radian_per_pixel =  0.0030543f;
        /// <summary>
        /// Captures the small camera, and on the task queue averages its pixels, taking bits 16 to
        /// 23 as the first channel and bits 0 to 7 as the third. A non-RGB sensor writes the mean
        /// of the three averages to ComID1. An RGB sensor writes the three averages to ComID1,
        /// ComID2 and ComID3, except that with bRGBRealBot false, ComID1 gets the gray mean
        /// instead. Values land when the handler runs, after this call returns.
        /// </summary>
        void UpdateSingleColorSensor(CameraEntity cs, bool bRGB, int ComID1, int ComID2, int ComID3)
        {
            
            string error_string;
            if (cs == null) return;
            try
            {
                PortSet<int[], Exception> resultPort = new PortSet<int[], Exception>();
                cs.CaptureScene(resultPort);
                double averageR = 0;
                double averageG = 0;
                double averageB = 0;
                Arbiter.Activate(
                taskQueue,
                Arbiter.Choice(
                    resultPort,
                    delegate(int[] bmp)
                    {
                        if (bmp != null)
                        {
                            for (int i = 0; i < bmp.Length; i++)
                            {
                                int pixel = bmp[i];
                                averageR += (0xFF0000 & pixel) >> 16;
                                averageG += (0x00FF00 & pixel) >> 8;
                                averageB += 0x0000FF & pixel;
                            }
                            averageR = averageR / bmp.Length;
                            averageG = averageG / bmp.Length;
                            averageB = averageB / bmp.Length;
                            if (bRGB)
                            {
                                if (!bRGBRealBot)
                                {
                                    averageR = (int)((averageR + averageG + averageB) / 3.0);
                                    _SensorValues[ComID1] = (int)averageR;
                                    _SensorValues[ComID2] = (int)averageG;
                                    _SensorValues[ComID3] = (int)averageB;
                                }
                                else
                                {
                                    _SensorValues[ComID1] = (int)averageR;
                                    _SensorValues[ComID2] = (int)averageG;
                                    _SensorValues[ComID3] = (int)averageB;
                                }
                            }
                            else _SensorValues[ComID1] = (int)((averageR + averageG + averageB) / 3.0);
                        }
                    },
                    delegate(Exception ex)
                    {
                        error_string = ex.ToString();
                    }
                )
                );
            }
            catch { }

        }
        /// <summary>
        /// Sensors 1 and 2 also refresh their eye positions for SetRecPos; these are read at once,
        /// not when the capture completes.
        /// </summary>
        private void UpdateColorSensors(FrameUpdate update)
        {
            if (_ColorSensor_1 != null) 
            {
                UpdateSingleColorSensor(_ColorSensor_1, _bRGBSensor1, (int)COMPONENT_ENUM.COLOR_SENSOR_LEFT, (int)COMPONENT_ENUM.CS_SENSOR_LEFT_R, (int)COMPONENT_ENUM.CS_SENSOR_LEFT_G);
                _CS_Pos1 = _ColorSensor_1.Eye;
            }            
            if (_ColorSensor_2 != null) { 
                UpdateSingleColorSensor(_ColorSensor_2, _bRGBSensor2, (int)COMPONENT_ENUM.COLOR_SENSOR_RIGHT, (int)COMPONENT_ENUM.CS_SENSOR_RIGHT_R, (int)COMPONENT_ENUM.CS_SENSOR_RIGHT_G);
                _CS_Pos2 = _ColorSensor_2.Eye;
            }
            if (_ColorSensor_3 != null) UpdateSingleColorSensor(_ColorSensor_3, _bRGBSensor3, (int)COMPONENT_ENUM.COLOR_SENSOR_FRONT, (int)COMPONENT_ENUM.CS_SENSOR_FRONT_R, (int)COMPONENT_ENUM.CS_SENSOR_FRONT_G);
            if (_ColorSensor_4 != null) UpdateSingleColorSensor(_ColorSensor_4, _bRGBSensor4, (int)COMPONENT_ENUM.COLOR_SENSOR_BACK, (int)COMPONENT_ENUM.CS_SENSOR_BACK_R, (int)COMPONENT_ENUM.CS_SENSOR_BACK_G);
        }
        
        /// <summary>
        /// Distances are scaled by 100 and truncated, so 0.257 becomes 25.
        /// </summary>
        private void UpdateUltraSonicSensors(FrameUpdate update)
        {
            if (_UltraSonic_1 != null) 
            {
                _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_FRONT] = (int)(_UltraSonic_1.Distance*100); 
            }
            if (_UltraSonic_2 != null) _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_BACK] = (int)(_UltraSonic_2.Distance * 100);
            if (_UltraSonic_3 != null) _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_RIGHT] = (int)(_UltraSonic_3.Distance * 100);
            if (_UltraSonic_4 != null) _SensorValues[(int)COMPONENT_ENUM.US_SENSOR_LEFT] = (int)(_UltraSonic_4.Distance * 100);
        }
        #region Dispose
        /// <summary>
        /// Disposes the task queue before its dispatcher, then the base entity.
        /// </summary>
        public override void Dispose()
        {
            if (taskQueue != null) taskQueue.Dispose();
            if (dispatcher != null) dispatcher.Dispose();
            base.Dispose();
        }
        #endregion

        #region Initialize
        /// <summary>
        /// The order of these steps matters. The base setup comes first, then the color tables and
        /// segmentation buffers, then the rebinding of named children. The dispatcher and queue the
        /// capture handlers run on come last; captures requested before this point have no queue,
        /// and their errors are swallowed.
        /// </summary>
        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            base.Initialize(device, physicsEngine);
            LoadColorRanges();
            GetChildren();
            dispatcher = new Dispatcher();
            taskQueue = new DispatcherQueue("sample queue", dispatcher);
        }
        #endregion

    }

}
