// Stand-in for Microsoft.Xna.Framework.Graphics (XNA Framework 4): no rendering; a texture keeps
// the pixels it is given so they can be read back.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SurfaceFormat
    {
        Color
    }

    public class GraphicsDevice
    {
    }

    public class Texture2D
    {
        private Array _data;

        public Texture2D(GraphicsDevice device, int width, int height, bool mipMap, SurfaceFormat format)
        {
        }

        public void SetData<T>(T[] data) where T : struct
        {
            _data = (T[])data.Clone();
        }

        public void GetData<T>(T[] data) where T : struct
        {
            Array.Copy(_data, data, data.Length);
        }
    }
}
