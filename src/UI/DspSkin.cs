/*
 * Builds small white interface sprites in code for three shapes, square, chamfered and capsule,
 * each in a rim-only or filled form, and caches each one in its own Slice field on first request.
 * Every sprite property calls GetSlice, which paints an odd-sized pixel grid, uploads it to a
 * texture and wraps it in a 9-slice sprite. Dispose destroys every texture and sprite created so
 * far, and after that the properties return null. The constructor only records a label Text, and
 * IsChinese also requires that label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    // Titan Worlds' own skin of the game's panel language: thin frames, small corner
    // chamfers, and rounded capsule buttons. Generated procedurally — no binary
    // assets are shipped.
    internal sealed class DspSkin : IDisposable
    {
        /// <summary>
        /// Each Slice stays empty until GetSlice builds it on first use.
        /// </summary>
        private Slice _frame;
        private Slice _frameFill;
        private Slice _chamfer;
        private Slice _chamferFill;
        private Slice _pill;
        private Slice _pillBorder;
        private bool _disposed;

        internal DspSkin(UIGalaxySelect owner, Text labelStyle)
        {
            // Prefer the given label; otherwise fall back to the owning window's start
            // button text.
            LabelStyle = labelStyle != null
                ? labelStyle
                : owner != null ? owner.startButtonText : null;
        }

        internal Text LabelStyle { get; }

        // Game language is stored as a Windows LCID; 2052 is Simplified Chinese.
        internal bool IsChinese
        {
            get
            {
                // This is false whenever no label style was found, whatever the language.
                return LabelStyle != null && Localization.CurrentLanguageLCID == 2052;
            }
        }

        // Small source sprites whose 9-slice margin equals the center offset: the corners
        // stay native-size and only the middle stretches when a panel resizes.
        internal Sprite FrameSprite { get { return GetSlice(ref _frame, Shape.Square, true); } }
        internal Sprite FrameFillSprite { get { return GetSlice(ref _frameFill, Shape.Square, false); } }
        internal Sprite ChamferedFrameSprite { get { return GetSlice(ref _chamfer, Shape.Chamfer, true); } }
        internal Sprite ChamferedFillSprite { get { return GetSlice(ref _chamferFill, Shape.Chamfer, false); } }
        internal Sprite PillSprite { get { return GetSlice(ref _pill, Shape.Capsule, false); } }
        internal Sprite PillBorderSprite { get { return GetSlice(ref _pillBorder, Shape.Capsule, true); } }

        /// <summary>
        /// The slice is passed by ref because Slice is a struct; a copy would drop the cached
        /// texture and sprite after the call.
        /// </summary>
        private Sprite GetSlice(ref Slice slice, Shape shape, bool rimOnly)
        {
            if (_disposed)
            {
                return null;
            }
            if (slice.Sprite != null)
            {
                return slice.Sprite;
            }

            // The size is twice the center plus one: 23 for a capsule, 9 for a chamfer and 3 for a
            // square. The odd size leaves one middle pixel row and column to stretch.
            int center = shape == Shape.Capsule ? 11 : shape == Shape.Chamfer ? 4 : 1;
            int size = center * 2 + 1;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // These fold every pixel into one corner quadrant; in a 9-wide chamfer, x=7
                    // gives min(7,1)=1.
                    int radial = Math.Min(x, size - 1 - x);
                    int vertical = Math.Min(y, size - 1 - y);
                    bool filled = true;
                    bool rim = radial == 0 || vertical == 0;
                    if (shape == Shape.Capsule)
                    {
                        int dx = center - radial;
                        int dy = center - vertical;
                        int radius = dx * dx + dy * dy;
                        // For a capsule with center 11, outer is 11.5 and inner is 10.5. A corner
                        // pixel has dx=dy=11, so its radius is 242, which is more than 132.25, and
                        // it stays transparent.
                        float outer = center + 0.5f;
                        float inner = outer - 1f;
                        filled = radius <= outer * outer;
                        rim = radius > inner * inner;
                    }
                    else if (shape == Shape.Chamfer)
                    {
                        // Pixels whose edge distances sum to less than 3 are cut away, so (0,0) is
                        // clear and (0,3) is opaque. The diagonal at exactly 3 joins the rim so
                        // the outline follows the cut.
                        int distance = radial + vertical;
                        filled = distance >= 3;
                        rim |= distance == 3;
                    }
                    // A pixel is opaque only if it is filled and is either a rim pixel or part of
                    // a fill variant.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(filled && (!rimOnly || rim) ? 255 : 0));
                }
            }

            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "Titan Worlds " + shape + (rimOnly ? " rim" : " fill");
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // The texture is stored before upload so the catch block can destroy it.
            slice.Texture = texture;
            try
            {
                texture.SetPixels32(pixels);
                // This uploads without mipmaps and drops the CPU-side copy of the pixels.
                texture.Apply(false, true);
                // A border of center on every side keeps the corners native-size and stretches
                // only the middle pixel.
                slice.Sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, size, size),
                    new Vector2(0.5f, 0.5f),
                    100f,
                    0u,
                    SpriteMeshType.FullRect,
                    new Vector4(center, center, center, center));
                slice.Sprite.name = texture.name;
                return slice.Sprite;
            }
            catch
            {
                // On failure nothing is published and everything owned here is released.
                slice.Release();
                // The slice is now empty, so a later request rebuilds it.
                throw;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set first, so GetSlice returns null rather than rebuilding released
            // sprites.
            _disposed = true;
            _frame.Release();
            _frameFill.Release();
            _chamfer.Release();
            _chamferFill.Release();
            _pill.Release();
            _pillBorder.Release();
        }

        private struct Slice
        {
            internal Texture2D Texture;
            internal Sprite Sprite;

            internal void Release()
            {
                if (Sprite != null)
                {
                    UnityEngine.Object.Destroy(Sprite);
                }
                if (Texture != null)
                {
                    UnityEngine.Object.Destroy(Texture);
                }
                // Resetting to default makes a second Release do nothing.
                this = default(Slice);
            }
        }
        private enum Shape { Square, Chamfer, Capsule }
    }
}
