using System;
using System.ComponentModel;
using Microsoft.Ccr.Core;
using Microsoft.Dss.Core.Attributes;
using Microsoft.Robotics.PhysicalModel;


using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Xna.Framework.Graphics;

namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// Base entity holding the laser rangefinder geometry and raycast state.
    /// </summary>
    [DataContract]
    [Editor(typeof(GenericObjectEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [RequiresParent]
    public class CLR_LaserRangeFinderEntity : VisualEntity
    {
        /// <summary>
        /// Time accumulated since the last raycast; subclasses reset it when they scan.
        /// </summary>
        float _elapsedSinceLastScan;
        protected float ElapsedSinceLastScan
        {
            get { return _elapsedSinceLastScan; }
            set { _elapsedSinceLastScan = value; }
        }
        float _appTime;
        protected float ApplicationTime
        {
            get { return _appTime; }
            set { _appTime = value; }
        }
        Port<RaycastResult> _raycastResultsPort;
        protected Port<RaycastResult> RaycastResultsPort
        {
            get { return _raycastResultsPort; }
            set { _raycastResultsPort = value; }
        }
        RaycastResult _lastResults;
        protected RaycastResult LastResults
        {
            get { return _lastResults; }
            set { _lastResults = value; }
        }
        /// <summary>
        /// ScanInterval exposes this constant; CLR_IREntity uses its own 0.05 second threshold
        /// instead.
        /// </summary>
        const float SCAN_INTERVAL = 0.25f;
        protected float ScanInterval
        {
            get { return SCAN_INTERVAL; }
        }
        RaycastProperties _raycastProperties;
        public RaycastProperties RaycastProperties
        {
            get { return _raycastProperties; }
            set { _raycastProperties = value; }
        }

        BoxShape _laserBox;
        /// <summary>
        /// Gets the box shape of the laser rangefinder
        /// </summary>
        [DataMember]
        [Description("The geometry representation of the laser rangefinder.")]
        public BoxShape LaserBox
        {
            get { return _laserBox; }
            set { _laserBox = value; }
        }

        /// <summary>
        /// Default Constructor.  Use Only When Deserializing
        /// </summary>
        public CLR_LaserRangeFinderEntity()
            : base()
        {

        }

        /// <summary>
        /// Constructs a new laser range finder entity with the specified pose.
        /// </summary>
        /// <param name="localPose">The laser rangefinder's pose relative to its parent.</param>
        public CLR_LaserRangeFinderEntity(Pose localPose)
            : base()
        {
            // Box of 0.15 x 0.2 x 0.18 with mass 0.5, placed at localPose relative to the parent;
            // the name becomes part of the shape properties.
            BoxShapeProperties laserBoxProperties = new BoxShapeProperties("SickLRF", 0.5f, localPose, new Vector3(0.15f, 0.2f, 0.18f));
            _laserBox = new BoxShape(laserBoxProperties);
        }

        /// <summary>
        /// Holds at most one target; Register refuses a second.
        /// </summary>
        Port<RaycastResult> _serviceNotification;

        /// <summary>
        /// Registers a notification target for raycast results
        /// </summary>
        /// <param name="notificationTarget"></param>
        public void Register(Port<RaycastResult> notificationTarget)
        {
            // Only one target may be registered; a second call throws even if it passes the same
            // port.
            if (notificationTarget == null)
                throw new ArgumentNullException("notificationTarget");

            // for now one registration allowed
            if (_serviceNotification != null)
                throw new InvalidOperationException("A notification target is already registered");
            _serviceNotification = notificationTarget;
        }

        /// <summary>
        /// The overridden initialization method for the laser rangefinder entity.  The entity must have a parent.
        /// </summary>
        public override void Initialize(GraphicsDevice device, PhysicsEngine physicsEngine)
        {
            // Failures are recorded in InitError rather than thrown, so the simulator can report
            // them without stopping.
            try
            {
                InitError = string.Empty;

                // The pose and raycast origin come from the parent, so initialization without one
                // is rejected.
                if (this.Parent == null)
                    throw new Exception("This entity must be a child of another entity.");

                // The box must be in PhysicsPrimitives before base initialization and physics
                // entity creation, or the entity has no collision shape.
                this.State.PhysicsPrimitives.Add(_laserBox);
                base.Initialize(device, physicsEngine);
                base.CreateAndInsertPhysicsEntity(physicsEngine);
            }
            catch (Exception ex)
            {
                // Marks the entity as not initialized so it is not treated as ready.
                HasBeenInitialized = false;
                InitError = ex.ToString();
            }
        }

    }
}
