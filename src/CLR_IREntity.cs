/*
 * Simulates a short-range distance sensor attached to a parent entity, built on the laser
 * rangefinder base that supplies the box shape, raycast port and timing fields. The constructor
 * sets up either a narrow three-ray beam or a 181-ray half-circle sweep, both reaching 1.86 units.
 * Each Update advances a timer and, after more than 0.05 seconds, places the ray origin from the
 * parent's pose, casts a 2D ray fan through the physics engine and reduces the hits to Distance
 * and, in laser mode, to LaserData.
 */
using System;
using System.ComponentModel;
using Microsoft.Ccr.Core;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Robotics.PhysicalModel;

using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Xna = Microsoft.Xna.Framework;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// IR 센서
    /// </summary>
    [DataContract]
    [Editor(typeof(GenericObjectEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [RequiresParent]
    public class CLR_IREntity : CLR_LaserRangeFinderEntity
    {
        #region Private State

        /// <summary>
        /// Nearest hit distance from the latest scan, reset to the full range at the start of each
        /// scan.
        /// </summary>
        private float _distance;

        #endregion

        #region Constructors


        [DataMember]
        public float Distance
        {
            get { return _distance; }
            set { _distance = value; }
        }
        /// <summary>
        /// Ray origin offset in the parent's frame; Update rotates it by the parent's orientation
        /// before adding it to the parent's position.
        /// </summary>
        Vector3 _RayOffset;

        [DataMember]
        public Vector3 RayOffset
        {
            get { return _RayOffset; }
            set { _RayOffset = value; }
        }

        /// <summary>
        /// Per-ray readings in thousandths of the range unit, one slot per ray of the 181-ray
        /// sweep; every scan resets all slots, but hit distances are written only in laser mode.
        /// </summary>
        public int[] LaserData = new int[181];

        bool _bLaser=false;

        /// <summary>
        /// Default Constructor.  Use Only When Deserializing
        /// </summary>
        public CLR_IREntity()
            : base()
        {

        }

        /// <summary>
        /// Constructs a new IR sensor entity.
        /// </summary>
        /// <param name="localPose">The sensor's pose relative to its parent.</param>
        public CLR_IREntity(Pose localPose, bool bLaser = false)
            : base(localPose)
        {
            this._bLaser = bLaser;

            float range = 1.86F;
            float span = 180f;
            // Laser defaults: 181 rays over 180 degrees give an increment of 180 / 180 = 1 degree,
            // from -90 to +90.
            float rays = 181;

            // IR mode: 3 rays over 6 degrees give start -3, end +3 and increment 6 / 2 = 3
            // degrees.
            if (!bLaser)
            {
                span = 6f;
                rays = 3f;
            }

            RaycastProperties = new RaycastProperties();
            RaycastProperties.StartAngle = -span / 2;
            RaycastProperties.EndAngle = span / 2;
            RaycastProperties.AngleIncrement = span / (rays-1);
            RaycastProperties.Range = range;
            RaycastProperties.OriginPose = new Pose();
        }

        /// <summary>
        /// The overridden initialization method for the IR sensor entity.
        /// </summary>
        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            base.Initialize(device, physicsEngine);
        }
        #endregion

        public override void Update(FrameUpdate update)
        {
            base.Update(update);

            // The base update runs a second time with RaycastProperties cleared, and the
            // properties are restored before the scan logic below reads them.
            RaycastProperties savedProperties = this.RaycastProperties;
            this.RaycastProperties = null;
            base.Update(update);
            this.RaycastProperties = savedProperties;

            ElapsedSinceLastScan += (float)update.ElapsedTime;
            ApplicationTime = (float)update.ApplicationTime;

            // No scan runs while RaycastProperties is null.
            if ((ElapsedSinceLastScan > 0.05) && (RaycastProperties != null))
            {
                ElapsedSinceLastScan = 0;

                // Composes the parent's orientation, the box's local orientation and a half turn
                // about the Y axis.
                RaycastProperties.OriginPose.Orientation =

                    TypeConversion.FromXNA(
                                    TypeConversion.ToXNA(
                                    base.Parent.State.Pose.Orientation)

                                    * TypeConversion.ToXNA(LaserBox.BoxState.LocalPose.Orientation)
                                     * Xna.Quaternion.CreateFromAxisAngle(new Xna.Vector3(0, 1, 0), (float)Math.PI)
                    );

                Xna.Matrix rot = Xna.Matrix.CreateFromQuaternion(TypeConversion.ToXNA(base.Parent.State.Pose.Orientation));
                Xna.Vector3 offset = Xna.Vector3.Transform(TypeConversion.ToXNA(RayOffset), rot);

                // Example: an offset of (0, 0, 0.1) on a parent turned 180 degrees about Y lands
                // at (0, 0, -0.1) from the parent's position.
                RaycastProperties.OriginPose.Position
                    = base.Parent.State.Pose.Position
                    + TypeConversion.FromXNA(offset);

                RaycastResultsPort = PhysicsEngine.Raycast2D(RaycastProperties);
                
                RaycastResult result;
                // Test only takes a result that is already posted; if none is posted, result is
                // null and the readings stay at full range.
                RaycastResultsPort.Test(out result);
                LastResults = result;

                // With range 1.86, each slot resets to 1860.
                for (int i = 0; i < LaserData.Length; i++)
                    LaserData[i] = (int)(1000 * RaycastProperties.Range);



                _distance = RaycastProperties.Range;
                if ((LastResults == null) || (LastResults.ImpactPoints.Count == 0))
                {
                    return;
                }

                // Squared lengths are compared, so closest starts at 1.86 squared = 3.4596 and
                // only hits inside the range can lower Distance.
                float closest = RaycastProperties.Range * RaycastProperties.Range;
                Xna.Vector4 origin = new Xna.Vector4(
                    TypeConversion.ToXNA(RaycastProperties.OriginPose.Position), 1.0f);

                foreach (RaycastImpactPoint impact in LastResults.ImpactPoints)
                {

                    // Hits on a material named like the sensor's own box are ignored.
                    if (impact.Material.Name != LaserBox.BoxState.Material.Name)
                    {
                        Xna.Vector3 delta = new Xna.Vector3(
                            impact.Position.X - origin.X,
                            impact.Position.Y - origin.Y,
                            impact.Position.Z - origin.Z);

                        float dist = delta.LengthSquared();
                        
                        // ReadingIndex selects the ray's slot, so a hit 0.5 away on ray 90 stores
                        // 500.
                        if(_bLaser)
                            LaserData[impact.ReadingIndex] = (int)(1000 * Math.Sqrt(dist));

                        // In laser mode only rays 87, 90 and 93, at -3, 0 and +3 degrees like the
                        // IR rays, set Distance; IR mode uses every ray.
                        if(!_bLaser || impact.ReadingIndex == 87 || impact.ReadingIndex == 90 || impact.ReadingIndex == 93)
                        if (dist < closest)
                        {
                            // Example: a hit 0.5 away gives dist 0.25 < 3.4596, so Distance
                            // becomes 0.5 and later hits must be closer still.
                            closest = dist;
                            _distance = (float)Math.Sqrt(closest);
                        }
                    }
                }
            }
        }

    }
}
