/*
 * Keeps a borderless layered window over the owner MainForm's client area, draws a skin image on
 * it and turns mouse input on the skin into owner actions. SyncBounds is the entry point. It hides
 * the overlay whenever the owner hides the skin or is hidden or minimized. Otherwise it copies the
 * owner's client rectangle in screen coordinates, renders, and shows the overlay owned by the
 * owner. RenderLayer scales and centers the skin, punches a fully transparent hole where the owner
 * reports its content, draws minimize and close buttons, and pushes the bitmap with
 * UpdateLayeredWindow. Hit testing shares the layout math from TryGetImageLayout and
 * MapSkinRatioBounds, so clickable areas stay aligned with the drawn buttons.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalroLio.ThreeClientLauncher
{
    internal sealed class SkinOverlayForm : Form
    {
        /// <summary>
        /// Extended styles: layered, so the pixels come only from UpdateLayeredWindow, and
        /// no-activate, so clicking the overlay does not take activation.
        /// </summary>
        private const int WsExLayered = 0x00080000;
        private const int WsExNoActivate = 0x08000000;
        private const int UlwAlpha = 0x00000002;
        private const int WmNcHitTest = 0x0084;
        private const int WmLButtonDown = 0x0201;
        private const int WmLButtonDblClk = 0x0203;
        /// <summary>
        /// Hit-test results. Transparent passes the mouse to the window beneath in the same thread;
        /// client keeps it here so button messages arrive.
        /// </summary>
        private const int HtTransparent = -1;
        private const int HtClient = 1;
        /// <summary>
        /// Reference size of the skin artwork; the button rectangles below are stored as fractions
        /// of it.
        /// </summary>
        private const float SkinReferenceWidth = 1791f;
        private const float SkinReferenceHeight = 913f;
        /// <summary>
        /// Fractions are later multiplied by the actual skin size, so the buttons track skins of
        /// other dimensions. For example, minimize starts at 1537/1791 ≈ 0.858 of the width and
        /// 78/913 ≈ 0.085 of the height.
        /// </summary>
        private static readonly RectangleF MinimizeButtonSkinRatio =
            new RectangleF(1537f / SkinReferenceWidth, 78f / SkinReferenceHeight, 80f / SkinReferenceWidth, 78f / SkinReferenceHeight);

        /// <summary>
        /// Same size and row as minimize, shifted 95 reference pixels to the right.
        /// </summary>
        private static readonly RectangleF CloseButtonSkinRatio =
            new RectangleF(1632f / SkinReferenceWidth, 78f / SkinReferenceHeight, 80f / SkinReferenceWidth, 78f / SkinReferenceHeight);

        private readonly MainForm ownerForm;
        /// <summary>
        /// Private copy of the source image, owned by this form and disposed in OnFormClosed.
        /// </summary>
        private readonly Bitmap skin;

        public SkinOverlayForm(MainForm owner, Image source)
        {
            ownerForm = owner ?? throw new ArgumentNullException("owner");
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            skin = new Bitmap(source);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ControlBox = false;
            TopMost = false;
            BackColor = Color.Black;
        }

        /// <summary>
        /// The layered style must be present when the handle is created; UpdateLayeredWindow does
        /// nothing useful on a non-layered window.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExLayered | WsExNoActivate;
                return parameters;
            }
        }

        public void SyncBounds()
        {
            // The skin is turned off, so the overlay must not cover the owner.
            if (!ownerForm.IsLauncherSkinVisible)
            {
                Hide();
                return;
            }

            // Nothing to cover: the owner is gone, has no handle yet, is hidden or is minimized.
            if (ownerForm.IsDisposed || !ownerForm.IsHandleCreated || !ownerForm.Visible ||
                ownerForm.WindowState == FormWindowState.Minimized)
            {
                Hide();
                return;
            }

            // Covers only the owner's client area, in screen coordinates, leaving its non-client
            // frame uncovered.
            Bounds = ownerForm.RectangleToScreen(ownerForm.ClientRectangle);
            // Rendered before Show so the first visible frame already has content; the render
            // needs the window handle, which Show would create only afterwards.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            RenderLayer();
            if (!Visible)
            {
                Show(ownerForm);
            }
            BringToFront();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            skin.Dispose();
            base.OnFormClosed(e);
        }

        protected override void WndProc(ref Message message)
        {
            // Button areas always report client, even inside the content region, so they stay
            // clickable. Other points inside the owner's content report transparent, so input
            // falls through to the content beneath. Everything else is client, so it receives the
            // button-down handling below.
            if (message.Msg == WmNcHitTest)
            {
                Point clientPoint = PointToClient(Cursor.Position);
                if (HitTestSkinButton(clientPoint) != SkinButton.None)
                {
                    message.Result = (IntPtr)HtClient;
                    return;
                }

                message.Result = ownerForm.IsLauncherContentPoint(clientPoint) ? (IntPtr)HtTransparent : (IntPtr)HtClient;
                return;
            }

            if (message.Msg == WmLButtonDown)
            {
                // Any press on the skin outside the two buttons starts a move of the owner window.
                SkinButton skinButton = HitTestSkinButton(PointToClient(Cursor.Position));
                if (skinButton == SkinButton.Minimize)
                {
                    ownerForm.MinimizeFromSkin();
                    return;
                }

                if (skinButton == SkinButton.Close)
                {
                    ownerForm.CloseFromSkin();
                    return;
                }

                ownerForm.BeginMoveFromSkin();
                return;
            }

            if (message.Msg == WmLButtonDblClk)
            {
                // A double-click on a button is swallowed, so clicking a button quickly twice does
                // not also toggle maximize.
                if (HitTestSkinButton(PointToClient(Cursor.Position)) != SkinButton.None)
                {
                    return;
                }

                ownerForm.ToggleMaximizeFromSkin();
                return;
            }

            base.WndProc(ref message);
        }

        private void RenderLayer()
        {
            // A zero-sized Bitmap cannot be created, and without a handle UpdateLayeredWindow has
            // no target window.
            if (Width <= 0 || Height <= 0 || !IsHandleCreated)
            {
                return;
            }

            // Premultiplied ARGB matches the per-pixel alpha format requested in the blend
            // function below.
            using (Bitmap bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Letterbox margins outside the scaled image stay fully transparent.
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                float scale;
                int imageLeft;
                int imageTop;
                if (!TryGetImageLayout(out scale, out imageLeft, out imageTop))
                {
                    return;
                }

                // Recomputed exactly as in TryGetImageLayout, so the drawn image matches the
                // hit-test layout.
                int drawWidth = Math.Max(1, (int)Math.Round(skin.Width * scale));
                int drawHeight = Math.Max(1, (int)Math.Round(skin.Height * scale));
                graphics.DrawImage(
                    skin,
                    new Rectangle(imageLeft, imageTop, drawWidth, drawHeight),
                    0,
                    0,
                    skin.Width,
                    skin.Height,
                    GraphicsUnit.Pixel);

                // The bounds are used as overlay client coordinates. SourceCopy writes transparent
                // pixels outright; under SourceOver a transparent brush would change nothing. The
                // mode is restored so the buttons blend normally.
                Rectangle contentOverlayBounds = ownerForm.GetLauncherContentOverlayBounds();
                if (!contentOverlayBounds.IsEmpty)
                {
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.FillRectangle(Brushes.Transparent, contentOverlayBounds);
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                }

                // Drawn after the hole is cleared, so the buttons stay visible even where they
                // overlap the content bounds.
                DrawSkinButtons(graphics, scale, imageLeft, imageTop);

                IntPtr screenDc = GetDC(IntPtr.Zero);
                IntPtr memoryDc = CreateCompatibleDC(screenDc);
                // GetHbitmap creates a separate GDI bitmap that must be deleted. It is selected
                // into a memory DC so it can serve as the source surface.
                IntPtr bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0));
                IntPtr oldBitmap = SelectObject(memoryDc, bitmapHandle);

                try
                {
                    PointNative sourcePoint = new PointNative(0, 0);
                    // Destination is the overlay's screen position, which SyncBounds set just
                    // before rendering.
                    PointNative destinationPoint = new PointNative(Left, Top);
                    SizeNative size = new SizeNative(Width, Height);
                    // Source-over blending with constant alpha 255, so only per-pixel alpha
                    // applies. AlphaFormat 1 marks the bitmap as carrying alpha.
                    BlendFunction blend = new BlendFunction
                    {
                        BlendOp = 0,
                        BlendFlags = 0,
                        SourceConstantAlpha = 255,
                        AlphaFormat = 1
                    };

                    UpdateLayeredWindow(
                        Handle,
                        screenDc,
                        ref destinationPoint,
                        ref size,
                        memoryDc,
                        ref sourcePoint,
                        0,
                        ref blend,
                        UlwAlpha);
                }
                finally
                {
                    // The old bitmap is selected back before the GDI bitmap is deleted, because a
                    // bitmap still selected into a DC should not be deleted.
                    SelectObject(memoryDc, oldBitmap);
                    DeleteObject(bitmapHandle);
                    DeleteDC(memoryDc);
                    ReleaseDC(IntPtr.Zero, screenDc);
                }
            }
        }

        private bool TryGetImageLayout(out float scale, out int imageLeft, out int imageTop)
        {
            scale = 0f;
            imageLeft = 0;
            imageTop = 0;
            if (Width <= 0 || Height <= 0 || skin.Width <= 0 || skin.Height <= 0)
            {
                return false;
            }

            // Uniform fit that preserves the aspect ratio. Example: overlay 1200×700, skin
            // 1791×913. Scale = min(0.670, 0.767) = 0.670, draw size 1200×612, imageLeft 0,
            // imageTop (700−612)/2 = 44.
            scale = Math.Min((float)Width / skin.Width, (float)Height / skin.Height);
            int drawWidth = Math.Max(1, (int)Math.Round(skin.Width * scale));
            int drawHeight = Math.Max(1, (int)Math.Round(skin.Height * scale));
            imageLeft = (Width - drawWidth) / 2;
            imageTop = (Height - drawHeight) / 2;
            return scale > 0f;
        }

        /// <summary>
        /// Maps ratio to skin pixels, then to scaled pixels, then adds the image offset, rounding
        /// each edge. Using the example above, minimize becomes left round(1537×0.670) = 1030, top
        /// 44+52 = 96, right 1083, bottom 149. The rectangle is kept at least 1 px wide and high.
        /// </summary>
        private Rectangle MapSkinRatioBounds(RectangleF ratio, float scale, int imageLeft, int imageTop)
        {
            int left = (int)Math.Round(imageLeft + skin.Width * ratio.Left * scale);
            int top = (int)Math.Round(imageTop + skin.Height * ratio.Top * scale);
            int right = (int)Math.Round(imageLeft + skin.Width * ratio.Right * scale);
            int bottom = (int)Math.Round(imageTop + skin.Height * ratio.Bottom * scale);
            return Rectangle.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));
        }

        private SkinButton HitTestSkinButton(Point point)
        {
            // Buttons are inactive whenever the skin is off, matching SyncBounds hiding the
            // overlay.
            if (!ownerForm.IsLauncherSkinVisible)
            {
                return SkinButton.None;
            }

            float scale;
            int imageLeft;
            int imageTop;
            if (!TryGetImageLayout(out scale, out imageLeft, out imageTop))
            {
                return SkinButton.None;
            }

            // Minimize is tested first, so it wins if the two rectangles ever overlap.
            if (MapSkinRatioBounds(MinimizeButtonSkinRatio, scale, imageLeft, imageTop).Contains(point))
            {
                return SkinButton.Minimize;
            }

            if (MapSkinRatioBounds(CloseButtonSkinRatio, scale, imageLeft, imageTop).Contains(point))
            {
                return SkinButton.Close;
            }

            return SkinButton.None;
        }

        private void DrawSkinButtons(Graphics graphics, float scale, int imageLeft, int imageTop)
        {
            DrawSkinButton(graphics, MapSkinRatioBounds(MinimizeButtonSkinRatio, scale, imageLeft, imageTop), SkinButton.Minimize);
            DrawSkinButton(graphics, MapSkinRatioBounds(CloseButtonSkinRatio, scale, imageLeft, imageTop), SkinButton.Close);
        }

        private static void DrawSkinButton(Graphics graphics, Rectangle bounds, SkinButton button)
        {
            // Below 4 px the rounded shape and icon cannot be drawn legibly, so the button is
            // skipped.
            if (bounds.Width < 4 || bounds.Height < 4)
            {
                return;
            }

            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Corner radius is one fifth of the shorter side, at least 4; a 53 px button gets 10.
            int radius = Math.Max(4, Math.Min(bounds.Width, bounds.Height) / 5);
            using (System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedRectanglePath(bounds, radius))
            using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(190, 20, 12, 10)))
            using (Pen borderPen = new Pen(Color.FromArgb(230, 0xE8, 0xB8, 0x52), Math.Max(1f, Math.Min(bounds.Width, bounds.Height) / 22f)))
            {
                graphics.FillPath(fillBrush, path);
                graphics.DrawPath(borderPen, path);
            }

            // Icon stroke scales with the button, at least 2 px; a 53 px button gets about 4.1.
            float lineWidth = Math.Max(2f, Math.Min(bounds.Width, bounds.Height) / 13f);
            using (Pen iconPen = new Pen(Color.FromArgb(255, 0xFF, 0xE8, 0xAA), lineWidth))
            {
                iconPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                iconPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                if (button == SkinButton.Minimize)
                {
                    // Minimize icon: a horizontal bar at 62% of the height, spanning the middle
                    // 46% of the width.
                    float y = bounds.Top + bounds.Height * 0.62f;
                    graphics.DrawLine(iconPen, bounds.Left + bounds.Width * 0.27f, y, bounds.Right - bounds.Width * 0.27f, y);
                }
                else if (button == SkinButton.Close)
                {
                    // Close icon: two diagonals inside a box inset 30% from each edge.
                    float left = bounds.Left + bounds.Width * 0.30f;
                    float right = bounds.Right - bounds.Width * 0.30f;
                    float top = bounds.Top + bounds.Height * 0.30f;
                    float bottom = bounds.Bottom - bounds.Height * 0.30f;
                    graphics.DrawLine(iconPen, left, top, right, bottom);
                    graphics.DrawLine(iconPen, right, top, left, bottom);
                }
            }
        }

        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius)
        {
            // The diameter is clamped to the shorter side so corner arcs never exceed the bounds.
            // Arcs are traced clockwise from the top-left corner; AddArc joins consecutive arcs
            // with straight edges, and CloseFigure closes the last edge.
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            Rectangle arc = new Rectangle(bounds.Left, bounds.Top, diameter, diameter);
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        private enum SkinButton
        {
            None,
            Minimize,
            Close
        }

        /// <summary>
        /// Layouts mirror the Win32 POINT, SIZE and BLENDFUNCTION structures passed to
        /// UpdateLayeredWindow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PointNative
        {
            public int X;
            public int Y;

            public PointNative(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SizeNative
        {
            public int Width;
            public int Height;

            public SizeNative(int width, int height)
            {
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// Pack 1 keeps the structure at exactly four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BlendFunction
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        /// <summary>
        /// Native calls used only by RenderLayer to obtain and release the DCs and bitmap for the
        /// layered update.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteDC(IntPtr hDc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr SelectObject(IntPtr hDc, IntPtr hObject);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr hWnd,
            IntPtr hDcDst,
            ref PointNative pointDst,
            ref SizeNative size,
            IntPtr hDcSrc,
            ref PointNative pointSrc,
            int colorKey,
            ref BlendFunction blend,
            int flags);
    }
}
