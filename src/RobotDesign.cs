using System.Collections.Generic;
using Microsoft.Robotics.PhysicalModel;
using Microsoft.Robotics.Simulation.Physics;

namespace CS.Base.RobotDesign
{
    public enum RobotType
    {
        Differential,
        Omnidirectional
    }

    /// <summary>
    /// Slots of the robot's value array. Parts come before STOP_ALL; actuators lie after it up to
    /// GRIPPER_SERVO, and sensors from US_SENSOR_FRONT to TIMER, the last slot. A colour sensor
    /// owns three slots in a row, its R and G entries marking an RGB sensor in a design.
    /// </summary>
    public enum COMPONENT_ENUM
    {
        CHASSIS,
        CASTER_WHEEL,
        TEAM_LED,
        STOP_ALL,
        LEFT_WHEEL,
        RIGHT_WHEEL,
        FRONT_WHEEL,
        BACK_WHEEL,
        LED1,
        LED2,
        LED3,
        LED4,
        PLAY_STATE,
        GRIPPER_SERVO,
        US_SENSOR_FRONT = 25,
        US_SENSOR_BACK = 26,
        US_SENSOR_LEFT = 27,
        US_SENSOR_RIGHT = 28,
        ANGLE_SENSOR,
        ANGLE_SENSOR1,
        GPS_POS_X,
        GPS_POS_Y,
        COLOR_SENSOR_LEFT = 33,
        CS_SENSOR_LEFT_R = 34,
        CS_SENSOR_LEFT_G = 35,
        COLOR_SENSOR_RIGHT = 36,
        CS_SENSOR_RIGHT_R = 37,
        CS_SENSOR_RIGHT_G = 38,
        COLOR_SENSOR_FRONT = 39,
        CS_SENSOR_FRONT_R = 40,
        CS_SENSOR_FRONT_G = 41,
        COLOR_SENSOR_BACK = 42,
        CS_SENSOR_BACK_R = 43,
        CS_SENSOR_BACK_G = 44,
        MATECOMID,
        COMPASS_SENSOR = 51,
        TIMER = 52
    }

    /// <summary>A robot design: its drive and its parts.</summary>
    public class RE_Interface
    {
        public RobotType type;
        public List<RE_Component> Components = new List<RE_Component>();
    }

    /// <summary>One part; only the entry that fits its kind is set.</summary>
    public class RE_Component
    {
        public COMPONENT_ENUM Component;
        public LinkerDesign Linker;
        public WheelDesign Wheel;
        public SensorDesign Sensor;
    }

    /// <summary>The chassis: its mass, mesh and collision boxes.</summary>
    public class LinkerDesign
    {
        public float Mass;
        public string MeshFilename;
        public Vector3 MeshRotation;
        public Vector3 MeshTranslation;
        public Vector3 MeshScale;
        public List<BoxShapeProperties> Boxes = new List<BoxShapeProperties>();
    }

    public class WheelDesign
    {
        public float radius;
        public float Mass;
        public string MeshFilename;
        public Vector3 Position;
    }

    /// <summary>Position in metres and Orientation in degrees, relative to the chassis.</summary>
    public class SensorDesign
    {
        public Vector3 Position;
        public Vector3 Orientation;
    }
}
