/*
 * Coordinates a scripted scene between three companion windows and two borderless prop windows
 * that draw a scene's subject and camera sprites. A shared CutsceneDirector holds the scene state,
 * and a Sequencer decides when an automatic scene is due. Tick either advances the running scene
 * or asks the sequencer whether to start one. SyncCompanions then copies each actor's position
 * onto its companion and redraws the props. Reset stops the scene and hands any companions still
 * in it back to their normal motion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace Companions {

	// =============================================================================
	// =============================================================================
	sealed class CompanionOverlay : IDisposable {

		readonly TrayAppContext context;
		readonly CompanionWindow[] companions;
		readonly PropWindow subjectWindow;
		readonly PropWindow cameraWindow;
		/// <summary>
		/// Shared scene state: the prop windows read its Subject and Camera sprites and its Playing
		/// and IsInVan values while they draw.
		/// </summary>
		internal readonly CutsceneDirector planner = new CutsceneDirector();
		/// <summary>
		/// When false, Tick never starts scenes on its own, though StartScene can still start one
		/// directly.
		/// </summary>
		internal bool autoAdventures = true;
		readonly Sequencer sequencer = new Sequencer();

		// .............................................................................
		internal CompanionOverlay(TrayAppContext appContext, CompanionWindow[] windows) {
			context = appContext;
			companions = windows;
			// Each prop window keeps the sprite object it is given, so it draws whatever the
			// planner writes into that sprite on later updates.
			subjectWindow = new PropWindow(this, planner.Subject);
			cameraWindow = new PropWindow(this, planner.Camera);
		}

		// .............................................................................
		internal void StartNextScene() {
			// -1 for the scene means the sequencer picks it and retries are allowed; -1 for the
			// variant leaves the layout chosen by Start.
			StartScene(-1, -1);
		}

		// .............................................................................
		internal void StartScene(int scene, int variant) {
			// Any running scene is stopped first, so an early return below still leaves no scene
			// playing.
			this.Reset();

			// Posicion de los 3 compañeros dentro de la pantalla activa
			double[] xs = new double[3];
			double[] ys = new double[3];
			double[] widths = new double[3];
			bool[] visibles = new bool[3];
			Rectangle bounds = context.GetActiveScreenBounds();

			for (int i = 0; i < 3; i++) {
				if(companions[i].Motion.State == CompanionState.Hidden)
					return;																// alguno oculto: no hay escena
				// The planner works in coordinates relative to the active screen; SyncCompanions
				// adds the screen offset back.
				xs[i] = companions[i].Motion.positionX - bounds.Left;
				ys[i] = companions[i].Motion.positionY - bounds.Top;
				widths[i] = companions[i].GetFrameWidth();										// anchos respectivos
				visibles[i] = companions[i].Visible;											// y visibilidades
			}

			// A scene index from the sequencer may fail to start, so another is drawn, up to 8
			// times; a forced index gets exactly one attempt.
			for (int attempt = 0; attempt < 8; attempt ++) {											// máximo 8 intentos
				int sceneIndex = scene >= 0 ? scene : sequencer.Next();
				if (planner.Start(sceneIndex, bounds.Width, bounds.Height, xs, ys, widths, visibles)) {	// intenta una nueva escena
					// A variant is applied only to scene 3. For example, StartScene(3, 1) sets
					// IsAlternate to true and StartScene(3, 0) sets it to false, and either call
					// redoes the Layout.
					if (sceneIndex != 3 || variant < 0)
						break;
					planner.IsAlternate = variant == 1;													// variante pedida de la escena 3
					planner.Layout();
					break;
				} // if
				if (scene >= 0)
					break;																// si es forzada no se reintenta
			}

			// Si la escena arrancó, coloca a los compañeros
			if(planner.Playing)
				this.SyncCompanions();
		}

		// .............................................................................
		// Avanza la escena en curso, o lanza una nueva cuando toca
		internal void Tick(double elapsed) {
			if(!planner.Playing) {
				// Algún compañero visible cuelga o corre
				bool active = false;
				foreach(CompanionWindow companion in companions)
					active |= companion.Visible && (companion.Motion.State == CompanionState.Hang || companion.Motion.State == CompanionState.Run);
				
				if(autoAdventures && sequencer.Tick(elapsed, active))
					StartNextScene();
				return;
			}

			// Companions are synced even on the tick that ends the scene, so they show its last
			// positions before Reset releases them.
			planner.Update(elapsed);
			this.SyncCompanions();
			if (!planner.Playing)
				this.Reset();
		}

		// .............................................................................
		void SyncCompanions() {
			Rectangle bounds = context.GetActiveScreenBounds();
			for(int i = 0; i < 3; i ++) {
				CutsceneDirector.Sprite actor = planner.Actors[i];
				// A non-null Adventure marks the companion as taken over by the scene; Reset uses
				// this to find which ones to release.
				companions[i].Adventure = actor.Visible ? actor : null;
				if(actor.Visible) {
					companions[i].Motion.positionX =		bounds.Left + actor.X;
					companions[i].Motion.positionY =		bounds.Top + actor.Y;
				}
				companions[i].Redraw();
			}

			subjectWindow.Redraw();
			cameraWindow.Redraw();
		}

		// .............................................................................
		internal void Reset() {

			planner.Stop();
			sequencer.Reset();

			foreach(CompanionWindow companion in companions)
				if (companion.Adventure != null) {
					companion.Adventure = null;
					companion.Motion.Drop();
					companion.InvalidateFrame();
					companion.Redraw();
				}

			subjectWindow.Hide();
			cameraWindow.Hide();
		}

		// .............................................................................
		#region IDisposable Members

		public void Dispose() {
			// Only the two prop windows created here are disposed; the companion windows passed in
			// are not disposed here.
			subjectWindow.Dispose();
			cameraWindow.Dispose();
		}

		#endregion



		// =========================================================================
		// =========================================================================
		sealed class PropWindow : Form {

			readonly CompanionOverlay owner;
			readonly CutsceneDirector.Sprite actor;
			readonly Bitmap logo;
			readonly Dictionary<string, Bitmap> sprites = new Dictionary<string, Bitmap>();

			// .........................................................................
			internal PropWindow(CompanionOverlay overlay, CutsceneDirector.Sprite target) {
				owner = overlay;
				actor = target;
				FormBorderStyle = FormBorderStyle.None;
				ShowInTaskbar = false;
				TopMost = true;
				StartPosition = FormStartPosition.Manual;
				this.SetStyle(ControlStyles.Selectable, false);
				// sprites de 'assets' y el logotipo
				foreach(string name in new string[] {"drone", "van", "ufo", "camera", "chupacabras", "alado"})
					sprites[name] = new Bitmap(Path.Combine(Program.AppDirectory, "assets", name + ".png"));
				logo = new Bitmap(Path.Combine(Program.AppDirectory, "assets", "logo.png"));
			}

			protected override CreateParams CreateParams { get {
				CreateParams cp = base.CreateParams;
				// The window gets no focus, is layered for per-pixel alpha painting, stays out of
				// the Alt+Tab list and lets mouse input through.
				cp.ExStyle |= PortalCompanions.Native.WS_EX_NOACTIVATE | PortalCompanions.Native.WS_EX_LAYERED | PortalCompanions.Native.WS_EX_TOOLWINDOW | 0x20;	// WS_EX_TRANSPARENT (0x20)
				return cp;
			} }

			protected override bool ShowWithoutActivation { get { return true; } }

			// .........................................................................
			protected override void WndProc(ref Message message) {
				// Hit tests and mouse activation are answered here, so clicks fall through to what
				// lies below and the window is never activated.
				if(message.Msg == 0x84)										// WM_NCHITTEST
					message.Result = (IntPtr)(-1);							// HTTRANSPARENT
				else if (message.Msg == 0x21)							// MouseActivate
					message.Result = (IntPtr)3;							// MA_NOACTIVATE
				else
					base.WndProc(ref message);
			}

			// .........................................................................
			internal void Redraw() {

				// Draws the scene sprite
				// The window hides when no scene is playing, when the sprite is nearly
				// transparent, or when it has no label.
				if(!owner.planner.Playing || actor.Alpha <= 0.01 || actor.Label.Length == 0) {
					this.Hide();
					return;
				}

				// Sizes the box that holds the rotated sprite
				double angle = actor.Angle * Math.PI / 180;															// angle
				// Size of the box around the rotated sprite plus a 4-pixel margin. At angle 0 a
				// 100x50 sprite gives 104x54.
				int	width = Math.Max(1, (int) Math.Ceiling(Math.Abs(actor.Width * Math.Cos(angle)) + Math.Abs(actor.Height * Math.Sin(angle))) + 4);
				int height = Math.Max(1, (int) Math.Ceiling(Math.Abs(actor.Width * Math.Sin(angle)) + Math.Abs(actor.Height * Math.Cos(angle))) + 4);

				// The pixel format is premultiplied ARGB, which suits the layered-window paint
				// with per-pixel alpha.
				using (Bitmap frame = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb)) {
					using (Graphics graphics = Graphics.FromImage(frame)) {
						graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
						graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
						// The transforms are center, rotate, then shift back by half the sprite
						// size, so a sprite drawn at the origin turns about its own center.
						graphics.TranslateTransform(width / 2f, height / 2f);										// Moves to center
						graphics.RotateTransform((float) actor.Angle);												// rotates
						graphics.TranslateTransform((float) -actor.Width / 2, (float) -actor.Height / 2);

						if(actor.Label == "chupacabras" || actor.Label == "alado") {									// animated
							Bitmap sheet = sprites[actor.Label];
							// The sheet is a 2x2 grid whose square cells are half the sheet width.
							// Frame 3 gives column 3 % 2 = 1 and row 3 / 2 = 1, which is cell
							// (cell, cell).
							int cell = sheet.Width / 2;
							graphics.DrawImage(sheet, new RectangleF(0, 0, (float) actor.Width, (float) actor.Height),			// Takes a single frame of the 2x2 sheet
								new RectangleF(actor.Frame % 2 * cell, actor.Frame / 2 * cell, cell, cell), GraphicsUnit.Pixel);
						} else																		// statics
							graphics.DrawImage(sprites[actor.Label], new RectangleF(0, 0, (float) actor.Width, (float) actor.Height));
						
						// The van portholes
						if(actor.Label == "van") {
							// The logo
							graphics.DrawImage(logo, new RectangleF((float) actor.Width * 0.47f, (float) actor.Height * 0.485f, (float) actor.Width * 0.1f,  (float) actor.Height * 0.214f)); 
							// Companions seen through the portholes
							for(int i = 0; i < 3; i ++)																// for all companions riding in the van
								if(owner.planner.IsInVan(i)) {
									// Porthole placements are fractions of the van size, indexed
									// by companion number, so they scale with the sprite.
									float left = (float) actor.Width * new float[] {   0.53f,  0.374f, 0.215f   }[i];			// position of each porthole
									float top = (float) actor.Height * new float[] {   0.28f,  0.264f, 0.255f   }[i];
									// A fixed pixel region of each companion's own sprite sheet is
									// drawn into its porthole.
									graphics.DrawImage(owner.companions[i].GetSpriteSheet(), new RectangleF(left, top, (float) actor.Width * new float[] {   0.095f,  0.085f, 0.09f   }[i], (float) actor.Height * 0.13f),
										new RectangleF(130, 394, 126, 138), GraphicsUnit.Pixel);
								} // if
						}

						// Centers on the sprite, within the active screen
						Rectangle bounds = owner.context.GetActiveScreenBounds();
						// The window is shown before painting so the layered paint lands on a
						// visible window.
						if(!Visible)
							Show();

						// The rotated box is centered on the sprite's center. With X=200,
						// Width=100 and a box width of 104, the left edge is 200+50-52=198. Alpha
						// 0..1 is scaled to a byte from 0 to 255.
						PortalCompanions.Native.Paint(this.Handle, frame, bounds.Left + (int) Math.Round(actor.X + actor.Width / 2.0 - width / 2.0), bounds.Top + (int) Math.Round(actor.Y + actor.Height / 2.0 - height / 2.0), (byte) (255 * actor.Alpha));		// draws it
					} // using graphics
				} // using frame
			} // Redraw

			// .........................................................................
			protected override void Dispose(bool disposing) {
				// The bitmaps are freed only on explicit disposal; the base form then releases the
				// window.
				if (disposing) {
					foreach(Bitmap bitmap in sprites.Values)
						bitmap.Dispose();
					logo.Dispose();
				}
				base.Dispose(disposing);
			}
		} // PropWindow



	} // CompanionOverlay

} // Companions
