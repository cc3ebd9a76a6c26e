/*
 * Runs three animated desktop characters as borderless, always-on-top, click-through-to-focus
 * layered windows, controlled from a tray icon. TrayAppContext builds one CompanionWindow per
 * character, a CompanionOverlay over them and a ControlPanelForm, then runs a 33 ms WinForms timer
 * whose Tick advances the overlay, then each visible character's Motion, then each window's
 * Redraw. CompanionWindow cuts a 4 × 4 sprite sheet into 16 scaled frames plus mirrored copies and
 * paints the chosen one at Motion's position. While the overlay has set a window's Adventure
 * sprite, that sprite's frame, flip and alpha replace Motion's. The control panel, the tray menu,
 * each window's menu and two global hotkeys all call into TrayAppContext, which stops any running
 * adventure before changing visibility, scale or screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: AssemblyVersion("0.7.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Companions.Tests")]

namespace Companions
{
    sealed class CompanionWindow : Form
    {
        /// <summary>
        /// Position, size, state and area of the character. Rescale and the mouse handlers write
        /// its fields directly, and Redraw can snap positionX and positionY to the area edges.
        /// </summary>
        internal readonly Companion Motion;
        /// <summary>
        /// SpriteSheet is read as a 4 × 4 grid of cells. AdventureSheet must be exactly 768 × 384
        /// and is read as two 384-pixel squares side by side.
        /// </summary>
        private readonly Bitmap SpriteSheet, AdventureSheet;
        /// <summary>
        /// Set from outside while a scene runs. When it is non-null, Redraw takes frame, flip,
        /// alpha, stationarity and pinning from it, and Tick skips Motion.Update for this window.
        /// </summary>
        internal CutsceneDirector.Sprite Adventure;
        /// <summary>
        /// Four scaled frames: indexes 0–1 are the left and right halves of AdventureSheet, and 2–3
        /// are the same halves mirrored.
        /// </summary>
        private Bitmap[] AdventureFrames;
        private bool FrameStationary;
        private readonly TrayAppContext Controller;
        private readonly double BaseScale;
        /// <summary>
        /// 32 scaled frames: 0–15 are the sheet cells in row-major order and 16–31 the same cells
        /// flipped horizontally. FrameBounds holds the opaque box of each entry at the same index.
        /// </summary>
        private Bitmap[] Frames;
        private Rectangle[] FrameBounds;
        /// <summary>
        /// Cursor offset inside the window at mouse-down, kept so the grabbed point stays under the
        /// cursor while dragging.
        /// </summary>
        private Point DragOffset;
        private bool Dragging;
        private bool FrameFlip;

        internal Bitmap GetSpriteSheet()
        {
            return SpriteSheet;
        }

        internal int GetFrameWidth()
        {
            // Width of the square frames built by the last Rescale.
            return Frames[0].Width;
        }

        /// <summary>
        /// The last painted state, compared in Redraw to skip repainting. Frame starts at -1, which
        /// no valid array index equals, so the next Redraw always paints; Rescale and
        /// InvalidateFrame reset it for that reason.
        /// </summary>
        private double FrameAlpha = -1;
        private int Frame = -1, FrameX = int.MinValue, FrameY = int.MinValue;

        /// <summary>
        /// Loads both sheets and rejects sheets of the wrong size before any window setup, then
        /// builds the frames with factor 1. Any character name other than hugo or bruno gets the
        /// dario-laptop adventure sheet.
        /// </summary>
        internal CompanionWindow(TrayAppContext owner, string character, double scale, int seed, Rectangle start)
        {
            Controller = owner;
            BaseScale = scale;
            // Copying into a new Bitmap lets the using block dispose the image loaded from the
            // file. The copy belongs to this window and is freed in Dispose.
            using (Image source = Image.FromFile(Path.Combine(Program.AppDirectory, "assets", character + ".png")))
                SpriteSheet = new Bitmap(source);
            string file = character == "hugo" ? "hugo-camera" :
                          character == "bruno" ? "bruno-pilot" : "dario-laptop";
            AdventureSheet = new Bitmap(Path.Combine(Program.AppDirectory, "assets", file + ".png"));
            if (AdventureSheet.Width != 768 || AdventureSheet.Height != 384) throw new InvalidDataException("Invalid adventure image");
            // Sides that are not multiples of 4 would give cells that do not tile the sheet
            // exactly.
            if (SpriteSheet.Width % 4 != 0 || SpriteSheet.Height % 4 != 0)
                throw new InvalidDataException("La imagen de " + character + " no contiene una cuadrícula 4 × 4.");

            // The 180 × 180 size is provisional: Rescale(1) below overwrites Motion's width and
            // height.
            Motion = new Companion(seed, 180, 180, start);
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            SetStyle(ControlStyles.Selectable, false);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Saludar", null, this.SayHello);
            menu.Items.Add("Ver próxima aventura", null, this.NextAdventure);
            menu.Items.Add("Pausar / continuar", null, this.TogglePause);
            menu.Items.Add("Controles", null, this.ShowControls);
            menu.Items.Add("Cerrar los tres", null, this.CloseAll);
            ContextMenuStrip = menu;
            Rescale(1);
        }

        protected override CreateParams CreateParams
        {
            // Adds WS_EX_LAYERED and WS_EX_NOACTIVATE. The window is painted as a per-pixel image,
            // and clicking a character never takes focus from the app the user is working in.
            get { CreateParams p = base.CreateParams; p.ExStyle |= PortalCompanions.Native.WS_EX_LAYERED | PortalCompanions.Native.WS_EX_NOACTIVATE; return p; }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0021) { message.Result = (IntPtr)3; return; }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Rebuilds every scaled frame for BaseScale × factor, then resizes the window and Motion
        /// to match. Example: BaseScale 1.0 and factor 1.3 give target 234; height becomes
        /// round(234 × 338 / 384) = round(205.97) = 206, and positionY shifts by the old height
        /// minus 206 so the bottom edge stays put.
        /// </summary>
        internal void Rescale(double factor)
        {
            // The old frames are disposed before the arrays are replaced. Rescale runs at every
            // scale change, so without this the GDI bitmaps would pile up.
            if (Frames != null) foreach (Bitmap value in Frames) value.Dispose();
            if (AdventureFrames != null) foreach (Bitmap value in AdventureFrames) value.Dispose();
            int target = (int)Math.Round(180d * BaseScale * factor);
            Frames = new Bitmap[32];
            FrameBounds = new Rectangle[32];
            int cellWidth = SpriteSheet.Width / 4, cellHeight = SpriteSheet.Height / 4;
            for (int cell = 0; cell < 16; cell++)
            {
                // Premultiplied ARGB with SourceCopy, so the cell's transparent pixels replace the
                // new bitmap's pixels instead of blending with them.
                Bitmap frame = new Bitmap(target, target, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(frame))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Cell n is column n % 4, row n / 4. For example, cell 6 comes from column 2,
                    // row 1.
                    g.DrawImage(SpriteSheet, new Rectangle(0, 0, target, target),
                        new Rectangle(cell % 4 * cellWidth, cell / 4 * cellHeight, cellWidth, cellHeight), GraphicsUnit.Pixel);
                }
                Frames[cell] = frame;
                Frames[cell + 16] = (Bitmap)frame.Clone();
                Frames[cell + 16].RotateFlip(RotateFlipType.RotateNoneFlipX);
            }
            // The bounds are measured after scaling, so they are in window pixels and match what
            // Redraw paints.
            for (int i = 0; i < Frames.Length; i++) FrameBounds[i] = VisibleBounds(Frames[i]);

            AdventureFrames = new Bitmap[4];
            for (int side = 0; side < 2; side++)
            {
                Bitmap frame = new Bitmap(target, target, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(frame))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(AdventureSheet, new Rectangle(0, 0, target, target),
                        new Rectangle(side * 384, 0, 384, 384), GraphicsUnit.Pixel);
                }
                AdventureFrames[side] = frame;
                AdventureFrames[side + 2] = (Bitmap)frame.Clone();
                AdventureFrames[side + 2].RotateFlip(RotateFlipType.RotateNoneFlipX);
            }

            // Motion's height is 338/384 of the square frame, while its width is the full frame
            // width.
            int height = (int)Math.Round(target * 338d / 384d);
            Motion.positionY += Motion.height - height;
            Motion.width = target;
            Motion.height = height;
            ClientSize = new Size(target, target);
            Frame = -1;
            if (IsHandleCreated) Redraw();
        }

        /// <summary>
        /// Returns the smallest rectangle holding every pixel with alpha above 30, with right and
        /// bottom exclusive. If only columns 10–19 pass, left is 10 and right is 20. A frame with
        /// no such pixel gets the whole bitmap. GetPixel is called once per pixel for each of the
        /// 32 frames at every Rescale.
        /// </summary>
        private static Rectangle VisibleBounds(Bitmap bitmap)
        {
            int left = bitmap.Width, right = 0, top = bitmap.Height, bottom = 0;
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y).A > 30)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x + 1);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y + 1);
                    }
            if (right <= left) return new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        internal void InvalidateFrame()
        {
            Frame = -1;
        }

        /// <summary>
        /// Chooses frame, flip and alpha from Adventure if set, otherwise from Motion. It snaps the
        /// position to the area edges for some states, then paints only if something differs from
        /// the last paint. A hidden or disposed window paints nothing.
        /// </summary>
        internal void Redraw()
        {
            if (!Visible || IsDisposed) return;
            bool stationary = Adventure != null && Adventure.Stationary;
            double alpha = Adventure == null ? 1d : Adventure.Alpha;
            int frame = Adventure == null ? Motion.GetFrame() : Adventure.Frame;
            int x = (int)Math.Round(Motion.positionX);
            int y = (int)Math.Round(Motion.positionY);
            bool flip = Adventure == null ? Motion.IsFlipped() : Adventure.Flip;
            Rectangle bounds = FrameBounds[frame + (flip ? 16 : 0)];
            if (Adventure == null && (Motion.State == CompanionState.Climb || Motion.State == CompanionState.Hang))
            {
                // While climbing or hanging, the opaque edge of the sprite, not the window edge,
                // is aligned to the side it faces. With Area.Left 0 and bounds.Left 12, x is -12.
                // The value is written back so Motion continues from the snapped position.
                x = Motion.Facing < 0 ? Motion.Area.Left - bounds.Left : Motion.Area.Right - bounds.Right;
                Motion.positionX = x;
            }
            if (Adventure == null && (Motion.State == CompanionState.Hang || Motion.State == CompanionState.Run) || Adventure != null && Adventure.Pinned)
            {
                // Hang, Run or a pinned adventure puts the opaque top at Area.Top. With Area.Top 0
                // and bounds.Top 20, y is -20, so the window's transparent margin sits above the
                // area.
                y = Motion.Area.Top - bounds.Top;
                Motion.positionY = y;
            }
            // Alpha differences under 0.003 count as equal, which is less than one step of the
            // byte alpha (1/255 ≈ 0.0039). Stationary is compared too, because the same index
            // names a different bitmap in each array.
            if (frame == Frame && x == FrameX && y == FrameY && flip == FrameFlip && stationary == FrameStationary && Math.Abs(alpha - FrameAlpha) < 0.003) return;
            // Stationary adventure frames index AdventureFrames with +2 for mirroring; all others
            // index Frames with +16. Alpha 0–1 becomes a byte 0–255.
            PortalCompanions.Native.Paint(Handle, stationary ? AdventureFrames[frame + (flip ? 2 : 0)] : Frames[frame + (flip ? 16 : 0)], x, y, (byte)(255d * alpha));
            Frame = frame; FrameX = x; FrameY = y; FrameFlip = flip; FrameAlpha = alpha; FrameStationary = stationary;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || e.Clicks > 1) return;
            // A drag takes over from any running adventure and leaves any platform behind before
            // the window starts following the cursor. The second press of a double-click starts
            // none, so the double-click can jump.
            Controller.StopAdventure();
            // Capture keeps mouse-move events arriving while the cursor outruns the window.
            Dragging = true; DragOffset = e.Location; Capture = true;
            Motion.CurrentPlatform = null;
            Motion.SetState(CompanionState.Hidden, 0d);
            Redraw();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!Dragging) return;
            Point cursor = Cursor.Position;
            // Uses the screen cursor position rather than e.Location, because the window itself
            // moves under the cursor.
            Motion.positionX = cursor.X - DragOffset.X;
            Motion.positionY = cursor.Y - DragOffset.Y;
            Redraw();
        }

        /// <summary>
        /// Re-reads the active working area and clamps only the horizontal position so the full
        /// width fits, then hands off to Motion.Drop. With an area of 0–1920 and width 180, x is
        /// kept within 0–1740.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!Dragging || e.Button != MouseButtons.Left) return;
            Dragging = false; Capture = false;
            Motion.Area = Controller.GetActiveScreenBounds();
            Motion.positionX = Math.Max(Motion.Area.Left, Math.Min(Motion.positionX, Motion.Area.Right - Motion.width));
            Motion.Drop();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left) Motion.Jump();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Frees the source sheets and the current scaled frames, which this window owns.
                SpriteSheet.Dispose();
                AdventureSheet.Dispose();
                if (AdventureFrames != null) foreach (Bitmap value in AdventureFrames) value.Dispose();
                if (Frames != null) foreach (Bitmap value in Frames) value.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The menu handlers forward to the controller, except Saludar, which makes this character
        /// jump directly.
        /// </summary>
        private void SayHello(object sender, EventArgs e) { Motion.Jump(); }

        private void NextAdventure(object sender, EventArgs e) { Controller.ShowNextAdventure(); }

        private void TogglePause(object sender, EventArgs e) { Controller.TogglePause(); }

        private void ShowControls(object sender, EventArgs e) { Controller.ShowControlPanel(); }

        private void CloseAll(object sender, EventArgs e) { Controller.Exit(); }
    }

    // -----------------------------------------------------------------
    // Main controller and user interface.
    // -----------------------------------------------------------------
    sealed class ControlPanelForm : Form
    {
        readonly TrayAppContext Controller;

        /// <summary>
        /// Lays out a fixed panel with absolute coordinates; each control writes straight to the
        /// controller through anonymous delegates. The initial states (all boxes checked, Normal
        /// size, automatic adventures on) are not read from the controller; only the screen index
        /// is.
        /// </summary>
        internal ControlPanelForm(TrayAppContext controller)
        {
            Controller = controller;
            Text = "El Portal Enigmático · Compañeros"; ClientSize = new Size(440, 535);
            AutoScroll = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(8, 24, 30); ForeColor = Color.White;
            Font = new Font("Segoe UI", 10);
            Icon = Controller.AppIcon;

            PictureBox logo = new PictureBox { Location = new Point(25, 17), Size = new Size(390, 85), SizeMode = PictureBoxSizeMode.Zoom };
            string logoPath = Path.Combine(Program.AppDirectory, "assets", "logo.png");
            if (File.Exists(logoPath)) logo.Image = Image.FromFile(logoPath);
            Controls.Add(logo);
            Controls.Add(new Label { Text = "TUS COMPAÑEROS DE ESCRITORIO", Location = new Point(25, 111), AutoSize = true, ForeColor = Color.FromArgb(190, 247, 67) });
            string[] names = { "Hugo Ferrer", "Bruno", "Darío" };
            for (int i = 0; i < names.Length; i++)
            {
                // The loop index is copied so each delegate captures its own value. Capturing i
                // would hand every box the final value 3.
                int id = i;
                CheckBox box = new CheckBox { Text = names[i], Location = new Point(25 + i * 138, 141), AutoSize = true, Checked = true };
                box.CheckedChanged += delegate { controller.SetCompanionVisible(id, box.Checked); };
                Controls.Add(box);
            }
            Controls.Add(new Label { Text = "Tamaño", Location = new Point(25, 183), AutoSize = true });
            ComboBox scale = new ComboBox { Location = new Point(110, 179), Size = new Size(120, 28), DropDownStyle = ComboBoxStyle.DropDownList };
            // SelectedIndex is set before the handler is attached, so the initial selection does
            // not call SetScale.
            scale.Items.AddRange(new object[] { "Pequeño", "Normal", "Grande" }); scale.SelectedIndex = 1;
            // List positions map to factors 0.8, 1.0 and 1.3.
            scale.SelectedIndexChanged += delegate { controller.SetScale(new[] { .8, 1.0, 1.3 }[scale.SelectedIndex]); };
            Controls.Add(scale);
            Controls.Add(new Label { Text = "Pantalla", Location = new Point(25, 221), AutoSize = true });
            ComboBox screen = new ComboBox { Location = new Point(110, 217), Size = new Size(270, 28), DropDownStyle = ComboBoxStyle.DropDownList };
            for (int i = 0; i < Screen.AllScreens.Length; i++) screen.Items.Add("Pantalla " + (i + 1) + (Screen.AllScreens[i].Primary ? " · principal" : ""));
            // Set before the handler is attached, so the initial selection does not call
            // SetScreen.
            screen.SelectedIndex = controller.ScreenIndex;
            screen.SelectedIndexChanged += delegate { controller.SetScreen(screen.SelectedIndex); };
            Controls.Add(screen);
            Button pause = new Button { Text = "Pausar / continuar", Location = new Point(25, 260), Size = new Size(183, 34) };
            pause.Click += delegate { controller.TogglePause(); };
            Controls.Add(pause);
            Button close = new Button { Text = "Dejar jugando", Location = new Point(222, 260), Size = new Size(183, 34) };
            close.Click += delegate { Hide(); };
            Controls.Add(close);
            Controls.Add(new Label { Text = "Arrastra a un personaje y suéltalo.\nClic derecho sobre él: acciones y controles.\nCtrl + Alt + P: pausa · Ctrl + Alt + Q: cerrar.", Location = new Point(25, 312), Size = new Size(390, 65) });
            // These buttons and this label lie below the 535-pixel client height; AutoScroll makes
            // them reachable by scrolling.
            Controls.Add(new Label { Text = "Versión de prueba 0.7 · Windows 10 / 11", Location = new Point(25, 715), AutoSize = true, ForeColor = Color.Silver });

            CheckBox auto = new CheckBox
            {
                Text = "Aventuras automáticas", Location = new Point(25, 387), AutoSize = true, Checked = true
            };
            auto.CheckedChanged += delegate { controller.SetAutoAdventures(auto.Checked); };
            Controls.Add(auto);
            Button next = new Button { Text = "Ver próxima aventura", Location = new Point(25, 423), Size = new Size(380, 36) };
            next.Click += delegate { controller.ShowNextAdventure(); };
            Controls.Add(next);
            string[] labels = { "Guagua: vuelta completa", "Guagua: salto desde el techo", "Cruzar el techo con las manos", "Descubrir al extraterrestre", "Visita del chupacabras", "Visita del alado" };
            // Parallel arrays: button i calls ShowAdventure(adventures[i], variants[i]). For
            // example, the second button calls ShowAdventure(3, 1).
            int[] adventures = { 3, 3, 5, 4, 6, 7 }; int[] variants = { 0, 1, -1, -1, -1, -1 };
            for (int i = 0; i < labels.Length; i++)
            {
                int adventure = adventures[i], variant = variants[i];
                Button button = new Button { Text = labels[i], Location = new Point(25, 467 + i * 39), Size = new Size(380, 35) };
                button.Click += delegate { controller.ShowAdventure(adventure, variant); Hide(); };
                Controls.Add(button);
            }
            // The panel is also MainForm, so a user close only hides it. Only after Exit sets
            // Exiting can it actually close and end the message loop.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (!controller.Exiting) { e.Cancel = true; Hide(); }
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The hotkeys are bound to this form's handle because the panel lives for the whole
            // run; ids 1 and 2 are matched in WndProc.
            PortalCompanions.Native.RegisterHotKey(Handle, 1, 0x4003, (uint)Keys.P);
            PortalCompanions.Native.RegisterHotKey(Handle, 2, 0x4003, (uint)Keys.Q);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unregisters with the same handle before it is destroyed.
            PortalCompanions.Native.UnregisterHotKey(Handle, 1); PortalCompanions.Native.UnregisterHotKey(Handle, 2);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message message)
        {
            // This message carries the ids registered above in WParam: 1 toggles pause and 2
            // exits. It is consumed and not passed to the base.
            if (message.Msg == 0x0312)
            {
                if (message.WParam.ToInt32() == 1) Controller.TogglePause();
                if (message.WParam.ToInt32() == 2) Controller.Exit();
                return;
            }
            base.WndProc(ref message);
        }
    }

    /// <summary>
    /// Owns the three character windows, the overlay, the tray icon, the control panel and the
    /// frame timer; every UI entry point calls into it.
    /// </summary>
    sealed class TrayAppContext : ApplicationContext
    {
        readonly CompanionWindow[] Pets = new CompanionWindow[3];
        CompanionOverlay Overlay;
        readonly NotifyIcon Tray;
        readonly ControlPanelForm ControlPanel;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread and can touch the windows directly.
        /// </summary>
        readonly System.Windows.Forms.Timer Loop = new System.Windows.Forms.Timer();
        readonly Stopwatch Watch = Stopwatch.StartNew();
        double Last;
        List<Platform> Platforms;
        /// <summary>
        /// Stopwatch time in seconds when Tick should next rescan platforms and the working area.
        /// </summary>
        double NextScan;
        internal int ScreenIndex;
        bool Paused;
        internal bool Exiting;
        /// <summary>
        /// Clamps ScreenIndex to the current screen count before use and stores the clamped value,
        /// so a removed monitor falls back to the last one. Index 2 with two screens becomes 1.
        /// </summary>
        internal Rectangle GetActiveScreenBounds()
        {
            Screen[] screens = Screen.AllScreens;
            ScreenIndex = Math.Min(ScreenIndex, screens.Length - 1);
            return screens[ScreenIndex].WorkingArea;
        }
        internal Icon AppIcon;

        /// <summary>
        /// The order matters: ScreenIndex is set first because the windows and panel read it, the
        /// pets exist before the overlay that takes them, and the timer starts last.
        /// </summary>
        internal TrayAppContext()
        {
            for (int i = 0; i < Screen.AllScreens.Length; i++) if (Screen.AllScreens[i].Primary) ScreenIndex = i;
            string iconPath = Path.Combine(Program.AppDirectory, "assets", "portal.ico");
            AppIcon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;
            string[] names = { "hugo", "bruno", "dario" };
            double[] scales = { 0.8900523560209425, 0.9319371727748691, 1.0 };
            // Seeds are 1927, 2106 and 2285, one per character.
            for (int i = 0; i < 3; i++) Pets[i] = new CompanionWindow(this, names[i], scales[i], 1927 + i * 179, GetActiveScreenBounds());
            Overlay = new CompanionOverlay(this, Pets);
            ControlPanel = new ControlPanelForm(this);
            // ApplicationContext ends the message loop when MainForm closes, and the panel's
            // FormClosing only allows that once Exiting is set.
            MainForm = ControlPanel;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Controles", null, this.Tray_OpenControls);
            menu.Items.Add("Pausar / continuar", null, this.Tray_TogglePause);
            menu.Items.Add("Ver próxima aventura", null, this.Tray_NextAdventure);
            menu.Items.Add("Reunir los tres", null, this.Tray_Together);
            menu.Items.Add("Cerrar", null, this.Tray_Close);
            Tray = new NotifyIcon
            {
                Text = "El Portal Enigmático · Compañeros", Icon = AppIcon, ContextMenuStrip = menu, Visible = true
            };
            Tray.DoubleClick += this.Tray_DoubleClick;

            Platforms = PortalCompanions.Native.Platforms(GetActiveScreenBounds());
            // Show comes before Redraw because Redraw returns early on a hidden window.
            foreach (CompanionWindow pet in Pets) { pet.Show(); pet.Redraw(); }
            ControlPanel.Show();
            Last = Watch.Elapsed.TotalSeconds;
            Loop.Interval = 33; Loop.Tick += this.Tick; Loop.Start();
        }

        private void Tick(object sender, EventArgs e)
        {
            // dt is capped at 0.05 s, so a stall yields one 50 ms step instead of a jump. Last
            // updates even while paused, so resuming does not produce a large step.
            double now = Watch.Elapsed.TotalSeconds, dt = Math.Min(0.05, now - Last);
            Last = now;
            if (Paused) return;
            // Every 0.4 s, rescans platforms on the active working area. Any companion whose area
            // differs stops the running adventure and is moved into the new area.
            if (now >= NextScan)
            {
                Rectangle current = GetActiveScreenBounds();
                Platforms = PortalCompanions.Native.Platforms(current);
                NextScan = now + 0.4;
                foreach (CompanionWindow pet in Pets)
                    if (pet.Motion.Area != current)
                    {
                        StopAdventure();
                        pet.Motion.UpdateArea(current);
                    }
            }
            // The overlay advances before the companions, so a scene it starts or ends this tick
            // already decides whether Motion.Update runs.
            Overlay.Tick(dt);
            foreach (CompanionWindow pet in Pets)
            {
                if (!pet.Visible) continue;
                if (pet.Adventure == null) pet.Motion.Update(dt, Platforms);
                pet.Redraw();
            }
        }

        internal void ShowAdventure(int adventure, int variant)
        {
            // Starting a scene also clears pause and restores the tray text.
            Paused = false;
            Tray.Text = "El Portal Enigmático · Compañeros";
            Overlay.StartScene(adventure, variant);
        }

        internal void ShowNextAdventure()
        {
            Paused = false;
            Tray.Text = "El Portal Enigmático · Compañeros";
            Overlay.StartNextScene();
        }

        internal void StopAdventure()
        {
            // Tolerates being called before Overlay is assigned.
            if (Overlay != null) Overlay.Reset();
        }

        internal void SetAutoAdventures(bool enabled)
        {
            Overlay.autoAdventures = enabled;
        }

        /// <summary>
        /// pet is an index 0–2 into Pets, in the panel's checkbox order. UpdateArea runs before
        /// Show, so the window reappears within the current area.
        /// </summary>
        internal void SetCompanionVisible(int pet, bool visible)
        {
            StopAdventure();
            if (visible) { Pets[pet].Motion.UpdateArea(GetActiveScreenBounds()); Pets[pet].Show(); return; }
            Pets[pet].Hide();
        }

        /// <summary>
        /// value is a factor applied on top of each character's own base scale.
        /// </summary>
        internal void SetScale(double value)
        {
            StopAdventure();
            foreach (CompanionWindow pet in Pets)
            {
                pet.Rescale(value); pet.Motion.UpdateArea(GetActiveScreenBounds());
            }
        }

        internal void SetScreen(int index)
        {
            StopAdventure(); ScreenIndex = index;
            // Platforms are rescanned at once instead of waiting for Tick's next 0.4 s scan.
            Platforms = PortalCompanions.Native.Platforms(GetActiveScreenBounds());
            foreach (CompanionWindow pet in Pets) pet.Motion.UpdateArea(GetActiveScreenBounds());
        }

        internal void TogglePause()
        {
            Paused = !Paused;
            // The tray tooltip is the only visible sign of the paused state.
            Tray.Text = "El Portal Enigmático · " + (Paused ? "En pausa" : "Compañeros");
        }

        internal void ShowControlPanel()
        {
            ControlPanel.Show(); ControlPanel.Activate();
        }

        internal void Exit()
        {
            // Guards against re-entry. ControlPanel.Close below raises FormClosing, and the hotkey,
            // tray and menus can all call Exit.
            if (Exiting) return;
            Exiting = true;
            // The timer stops first, so no Tick runs against windows that are closing.
            Loop.Stop();
            Overlay.Reset();
            Tray.Visible = false;
            foreach (CompanionWindow pet in Pets) pet.Close();
            // Exiting is already true, so the panel's FormClosing lets this close go through.
            ControlPanel.Close();
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Overlay.Dispose(); Loop.Dispose();
                Tray.Dispose(); foreach (CompanionWindow pet in Pets) pet.Dispose(); ControlPanel.Dispose();
                // The stock system icon is not owned here, so only an icon loaded from the file is
                // disposed.
                if (AppIcon != SystemIcons.Application) AppIcon.Dispose();
            }
            base.Dispose(disposing);
        }

        private void Tray_OpenControls(object sender, EventArgs e) { ShowControlPanel(); }

        private void Tray_TogglePause(object sender, EventArgs e) { TogglePause(); }

        private void Tray_NextAdventure(object sender, EventArgs e) { ShowNextAdventure(); }

        private void Tray_Together(object sender, EventArgs e)
        {
            StopAdventure();
            // Calls UpdateArea with the current working area for all three windows, hidden ones
            // included.
            foreach (CompanionWindow pet in Pets) pet.Motion.UpdateArea(GetActiveScreenBounds());
        }

        private void Tray_Close(object sender, EventArgs e) { Exit(); }

        private void Tray_DoubleClick(object sender, EventArgs e) { ShowControlPanel(); }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Returns silently on any platform other than Windows NT.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // The mutex is named in the Local namespace, so the check applies within the current
            // session. created is false when another instance already holds it, and the using
            // block keeps it held until Run returns.
            bool created; using (Mutex mutex = new Mutex(true, @"Local\ElPortalEnigmaticoDesktopPetsV1", out created))
            {
                if (!created) { MessageBox.Show("Los compañeros ya están abiertos. Busca el icono del Portal junto al reloj.", "El Portal Enigmático"); return; }
                try
                {
                    // Called before any window is created, so sizes and positions are in physical
                    // pixels.
                    PortalCompanions.Native.SetProcessDPIAware();
                    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new TrayAppContext());
                }
                catch (Exception error)
                {
                    // Catches failures from startup and from the message loop, such as a missing
                    // asset or a sheet that fails the size checks.
                    MessageBox.Show("No se pudieron iniciar los compañeros. Conserva juntas las carpetas y archivos del ZIP.\n\nDetalle: " + error.Message, "El Portal Enigmático", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// All asset paths are built from the application's base directory rather than the working
        /// directory.
        /// </summary>
        internal static readonly string AppDirectory = AppDomain.CurrentDomain.BaseDirectory;
    }
}
