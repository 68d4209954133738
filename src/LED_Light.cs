/*
 * Simulated LED whose mesh texture is swapped every simulation step to show either a team colour
 * or a status colour picked from color. Initialize builds one 16 by 16 solid-colour texture per
 * colour before the base initialization. Update calls MyUpdate before the base update. While team
 * is negative, MyUpdate counts frames and chooses a texture from color according to which half of
 * a six-frame cycle the counter is in. A team of 0 or 1 shows fixed blue or red instead.
 */
using Microsoft.Dss.Core.Attributes;
using Microsoft.Robotics.Simulation;
using Microsoft.Robotics.Simulation.Engine;
using Microsoft.Robotics.Simulation.Physics;
using Microsoft.Robotics.PhysicalModel;
using System.Drawing;

using Microsoft.Xna.Framework.Graphics;


namespace ZALVETIA.Rescue.Lib
{
    /// <summary>
    /// The custom entity corresponding to an LED light.
    /// </summary>
    [DataContract]
    [System.ComponentModel.Editor(typeof(GenericObjectEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [System.ComponentModel.Browsable(false)]
    public class LED_Light
        : SingleShapeEntity
    {
        #region private states
        private int _color = 0;          // 0: 끔, 1: 흰색
        /// <summary>
        /// A negative team selects the blinking path in MyUpdate. Values above 1 match no branch,
        /// so the texture is left unchanged.
        /// </summary>
        private int _team = -1;
        /// <summary>
        /// Counts MyUpdate calls while team is negative; only its value modulo 6 is used.
        /// </summary>
        private int _blinkFrame = 0;
        /// <summary>
        /// Solid-colour textures filled by InitTexture. They stay null if Initialize receives no
        /// graphics device.
        /// </summary>
        private Texture2D red_texture;
        private Texture2D blue_texture;
        private Texture2D green_texture;
        private Texture2D yellow_texture;
        private Texture2D purple_texture;
        private Texture2D white_texture;
        private Texture2D gray_texture;
        private Texture2D cyan_texture;
        private Texture2D black_texture;


        #endregion

        /// <summary>
        /// 0: 끔, 1: 흰색
        /// </summary>
        [DataMember]
        public int color
        {
            get { return this._color; }

            set
            {
                this._color = value;
            }
        }

        /// <summary>
        /// Setting team to 0 or 1 overrides color from the next Update on.
        /// </summary>
        [DataMember]
        public int team
        {
            get { return this._team; }
            set
            {
                this._team = value;
            }
        }

        #region constructors
        /// <summary>
        /// Creates a new LED light
        /// </summary>
        public LED_Light()
            : base()
        {
        }

        /// <summary>
        /// Creates a new LED light.  This constructor is the one called when the entity is inserted into the world.
        /// </summary>
        /// <param name="shape">Shape type</param>
        /// <param name="position">Position</param>
        public LED_Light(Shape shape, Vector3 position)
            : base(shape, position)
        {
            // A new light starts with no team, so it takes the blinking path. Its shape's diffuse
            // colour is set to mid grey.
            this._team = -1;
            shape.State.DiffuseColor = new Vector4(0.6F, 0.6F, 0.6F, 1);
        }
        #endregion


        /// <summary>
        /// 텍스처 만들기
        /// </summary>
        private void CreateTexture(GraphicsDevice device,
            ref Texture2D new_texture, uint color)
        {
            // The same value is written to all 256 texels, which gives one flat colour.
            new_texture = new Texture2D(device, 16, 16, false, SurfaceFormat.Color);
            uint[] data = new uint[16 * 16];
            for (int index = 0; index < 16 * 16; ++index)
                data[index] = color;

            new_texture.SetData<uint>(data);
        }

        /// <summary>
        /// 초기화
        /// </summary>
        private void InitTexture(GraphicsDevice device)
        {
            // SurfaceFormat.Color read as a little-endian uint has red in the lowest byte and
            // alpha in the highest. So 0xFF0000FF is opaque red, 0xFFFF0000 is opaque blue and
            // 0xFF00FFFF is opaque yellow.
            CreateTexture(device, ref this.red_texture, 0xFF0000FF);
            CreateTexture(device, ref this.blue_texture, 0xFFFF0000);
            CreateTexture(device, ref this.green_texture, 0xFF00FF00);
            CreateTexture(device, ref this.white_texture, 0xFFFFFFFF);
            CreateTexture(device, ref this.gray_texture, 0xFF888888);
            CreateTexture(device, ref this.yellow_texture, 0xFF00FFFF);
            CreateTexture(device, ref this.purple_texture, 0xFFFF00FF);
            CreateTexture(device, ref this.cyan_texture, 0xFFFFFF00);
            CreateTexture(device, ref this.black_texture, 0xFF000000);
        }


        /// <summary>
        /// 나의 업데이트
        /// </summary>
        public void MyUpdate()
        {
            if (this._team < 0) {
                this._blinkFrame++;
                // A counter modulo 6 of 0 to 2 uses this first set. For example, a counter of 4
                // gives 4 and falls to the second set, so each half lasts three steps.
                if (this._blinkFrame % 6 < 3) {
                    // Only colors 0, 1 and 2 have a first-half texture. Colors 11 to 71 keep the
                    // texture set in the second half, so they show steadily. Color 1 alternates
                    // white and red, while 0 and 2 stay grey and red.
                    if (this._color == 0)
                        this.Meshes[0].Textures[0] = this.gray_texture;
                    else if (this._color == 1)
                        this.Meshes[0].Textures[0] = this.white_texture;
                    else if (this._color == 2)
                        this.Meshes[0].Textures[0] = this.red_texture;
                }
                else {
                    // A value that is not listed here, such as 3, leaves the texture as it was.
                    if (this._color == 0)
                        this.Meshes[0].Textures[0] = this.gray_texture;
                    else if (this._color == 1)
                        this.Meshes[0].Textures[0] = this.red_texture;
                    else if (this._color == 11)
                        this.Meshes[0].Textures[0] = this.black_texture;
                    else if (this._color == 21)
                        this.Meshes[0].Textures[0] = this.cyan_texture;
                    else if (this._color == 31)
                        this.Meshes[0].Textures[0] = this.red_texture;
                    else if (this._color == 41)
                        this.Meshes[0].Textures[0] = this.yellow_texture;
                    else if (this._color == 51)
                        this.Meshes[0].Textures[0] = this.purple_texture;
                    else if (this._color == 61)
                        this.Meshes[0].Textures[0] = this.green_texture;
                    else if (this._color == 71)
                        this.Meshes[0].Textures[0] = this.blue_texture;
                    else if (this._color == 2)
                        this.Meshes[0].Textures[0] = this.red_texture;
                }

            }
            else {
                // Team colours ignore color and do not advance the blink counter.
                if (this._team == 0) {
                    this.Meshes[0].Textures[0] = this.blue_texture;
                }
                else if (this._team == 1) {
                    this.Meshes[0].Textures[0] = this.red_texture;
                }
            }
        }


        /// <summary>
        /// Initializes the LED light object
        /// </summary>
        /// <param name="device">The graphics device</param>
        /// <param name="physicsEngine">The default physics engine</param>
        public override void Initialize(GraphicsDevice device,
                                PhysicsEngine physicsEngine)
        {
            // Without a device no textures are built.
            if (device != null)
                InitTexture(device);

            base.Initialize(device, physicsEngine);
        }

        /// <summary>
        /// Called once per simulation time step to update the LED texture
        /// </summary>
        /// <param name="update">Simulation frame update</param>
        public override void Update(FrameUpdate update)
        {
            // MyUpdate sets the texture for this step before base.Update runs.
            MyUpdate();
            base.Update(update);
        }
    }
}
