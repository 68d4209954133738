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

        private float _distance;

        #endregion

        #region Constructors


        [DataMember]
        public float Distance
        {
            get { return _distance; }
            set { _distance = value; }
        }
        Vector3 _RayOffset;

        [DataMember]
        public Vector3 RayOffset
        {
            get { return _RayOffset; }
            set { _RayOffset = value; }
        }

        /// <summary>
        /// One reading in millimetres per degree of the 181-ray laser scan; IR mode never writes
        /// it.
        /// </summary>
        public int[] LaserData = new int[181];

        bool _bLaser=false;

        /// <summary>
        /// Default Constructor.  Use Only When Desearlizing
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
            // Laser mode fills LaserData; IR mode only updates Distance.
            this._bLaser = bLaser;

            // Laser defaults: 180 degree span, 181 rays, 1 degree apart; the range of 1.86 is the
            // same in both modes.
            float range = 1.86F;
            float rate = 180f;
            float reach = 181;

            // IR: a 6 degree span with 3 rays gives an increment of 6/(3-1) = 3 degrees, so the
            // rays point at -3, 0 and +3 degrees.
            if (!bLaser)
            {
                range = 1.86F;
                rate = 6f;
                reach = 3f;
            }

            RaycastProperties = new RaycastProperties(); ;
            RaycastProperties.StartAngle = -rate / 2;
            RaycastProperties.EndAngle = rate / 2;
            RaycastProperties.AngleIncrement = rate / (reach-1);
            RaycastProperties.Range = range;
            RaycastProperties.OriginPose = new Pose();
        }

        /// <summary>
        /// The overridden initalization method for the IR sensor entity.
        /// </summary>
        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            base.Initialize(device, physicsEngine);
        }
        #endregion

        public override void Update(FrameUpdate update)
        {
            base.Update(update);

            // RaycastProperties is null during the second base update and restored right after it.
            RaycastProperties undefProp = this.RaycastProperties;
            this.RaycastProperties = null;
            base.Update(update);
            this.RaycastProperties = undefProp;

            ElapsedSinceLastScan += (float)update.ElapsedTime;
            ApplicationTime = (float)update.ApplicationTime;

            // Raycasts at most once per 0.05 seconds of accumulated simulation time.
            if ((ElapsedSinceLastScan > 0.05) && (RaycastProperties != null))
            {
                ElapsedSinceLastScan = 0;

                // Ray direction is the parent orientation times the box's local orientation, then
                // turned 180 degrees about Y.
                RaycastProperties.OriginPose.Orientation =

                    TypeConversion.FromXNA(
                                    TypeConversion.ToXNA(
                                    base.Parent.State.Pose.Orientation)

                                    * TypeConversion.ToXNA(LaserBox.BoxState.LocalPose.Orientation)
                                     * Xna.Quaternion.CreateFromAxisAngle(new Xna.Vector3(0, 1, 0), (float)Math.PI)
                    );

                // RayOffset is given in the parent's frame, so it is rotated by the parent
                // orientation before being added to its position.
                Xna.Matrix rot = Xna.Matrix.CreateFromQuaternion(TypeConversion.ToXNA(base.Parent.State.Pose.Orientation));
                Xna.Vector3 tt = Xna.Vector3.Transform(TypeConversion.ToXNA(RayOffset), rot);

                RaycastProperties.OriginPose.Position
                    = base.Parent.State.Pose.Position
                    + TypeConversion.FromXNA(tt);

                RaycastResultsPort = PhysicsEngine.Raycast2D(RaycastProperties);
                
                RaycastResult rr;
                // Test only takes a result that is already posted; if none is posted, rr is null
                // and the readings stay at full range.
                RaycastResultsPort.Test(out rr);
                LastResults = rr;

                // Each reading starts at the range in millimetres, for example 1.86 becomes 1860,
                // so rays that hit nothing report maximum range.
                for (int i = 0; i < LaserData.Length; i++)
                    LaserData[i] = (int)(1000 * RaycastProperties.Range);



                // Distance also defaults to the full range when nothing is hit.
                _distance = RaycastProperties.Range;
                if ((LastResults == null) || (LastResults.ImpactPoints.Count == 0))
                {
                    return;
                }

                // Squared distances are compared so only the closest hit needs a square root.
                float r = RaycastProperties.Range * RaycastProperties.Range;
                Xna.Vector4 v = new Xna.Vector4(
                    TypeConversion.ToXNA(RaycastProperties.OriginPose.Position), 1.0f);

                foreach (RaycastImpactPoint impP in LastResults.ImpactPoints)
                {

                    // Hits on surfaces with the sensor box's material are skipped, so the sensor
                    // does not measure its own housing.
                    if (impP.Material.Name == LaserBox.BoxState.Material.Name)
                    {
                    }
                    else
                    {
                        Xna.Vector3 v2 = new Xna.Vector3(
                            impP.Position.X - v.X,
                            impP.Position.Y - v.Y,
                            impP.Position.Z - v.Z);

                        float dist = v2.LengthSquared();
                        
                        if(_bLaser)
                            LaserData[impP.ReadingIndex] = (int)(1000 * Math.Sqrt(dist));

                        // In laser mode only rays 87, 90 and 93, at -3, 0 and +3 degrees like the
                        // IR rays, set Distance; IR mode uses every ray.
                        if(!_bLaser || impP.ReadingIndex == 87 || impP.ReadingIndex == 90 || impP.ReadingIndex == 93)
                        if (dist < r)
                        {
                            r = dist;
                            _distance = (float)Math.Sqrt((double)r);
                        }
                    }
                }
            }
        }

    }
}
