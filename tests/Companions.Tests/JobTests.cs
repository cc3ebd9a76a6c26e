/*
 * Runs whole user scenarios against the live program through Desktop: companion windows, tray
 * menu, control panel, hotkeys and the overlay's cutscene director. Each test builds its own
 * Desktop, so timer, sequencer and pause state start fresh. Time advances through Desktop.Run in
 * 0.05 s ticks rather than by waiting. OnFloor and Positions are the shared checks: the first asks
 * whether a companion stands on the floor ledge, the second snapshots every coordinate to tell
 * moving from still. The ledge test also opens foreign windows through Desktop.OpenWindow and
 * hides them again in its finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Companions.Tests
{
    /// <summary>One test a job, each through a TrayAppContext as Program.Main builds it.</summary>
    public class JobTests
    {
        static bool OnFloor(CompanionWindow pet, Rectangle area)
        {
            // The floor ledge is the one with handle zero, and the feet must be at the area's
            // bottom to within 0.001 px.
            return pet.Motion.CurrentPlatform != null && pet.Motion.CurrentPlatform.Handle == IntPtr.Zero && Math.Abs(pet.Motion.positionY + pet.Motion.height - area.Bottom) < 0.001;
        }

        /// <summary>
        /// Six numbers: x then y for each of the three companions.
        /// </summary>
        static double[] Positions(Desktop desktop) { return desktop.Pets.SelectMany(p => new[] { p.Motion.positionX, p.Motion.positionY }).ToArray(); }

        [Fact]
        public void StartShowsThreeCompanionsAndThePanelAndTheyFallOntoTheFloor()
        {
            using (var desktop = new Desktop())
            {
                Assert.Equal(3, desktop.Pets.Count(p => p.Visible));
                Assert.True(desktop.Panel.Visible);
                // Companions start wholly above the area's top, and 2.5 s, or 50 ticks, is enough
                // for all three to land on the floor.
                Assert.All(desktop.Pets, p => Assert.True(p.Motion.positionY + p.Motion.height <= desktop.Area.Top));
                desktop.Run(2.5);
                Assert.All(desktop.Pets, p => Assert.True(OnFloor(p, desktop.Area)));
            }
        }

        [Fact]
        public void OtherProgramsWindowsBecomeLedgesThatCompanionsLandOn()
        {
            uint other = 4242, own = (uint)Process.GetCurrentProcess().Id;
            // Front to back: A covers part of B's top edge, D covers all but 40 px of C's, and the
            // rest are skipped.
            var windows = new[]
            {
                new { Handle = 101, Box = Rectangle.FromLTRB(300, 400, 420, 700), Pid = other, Hidden = false, Minimised = false, Cloaked = false },
                new { Handle = 102, Box = Rectangle.FromLTRB(100, 500, 600, 900), Pid = other, Hidden = false, Minimised = false, Cloaked = false },
                new { Handle = 103, Box = Rectangle.FromLTRB(740, 550, 1100, 800), Pid = other, Hidden = false, Minimised = false, Cloaked = false },
                new { Handle = 104, Box = Rectangle.FromLTRB(700, 600, 1100, 900), Pid = other, Hidden = false, Minimised = false, Cloaked = false },
                new { Handle = 105, Box = Rectangle.FromLTRB(200, 200, 600, 300), Pid = own, Hidden = false, Minimised = false, Cloaked = false },
                new { Handle = 106, Box = Rectangle.FromLTRB(200, 210, 600, 300), Pid = other, Hidden = true, Minimised = false, Cloaked = false },
                new { Handle = 107, Box = Rectangle.FromLTRB(200, 220, 600, 300), Pid = other, Hidden = false, Minimised = true, Cloaked = false },
                new { Handle = 108, Box = Rectangle.FromLTRB(200, 230, 600, 300), Pid = other, Hidden = false, Minimised = false, Cloaked = true },
                new { Handle = 109, Box = Rectangle.FromLTRB(200, 240, 300, 300), Pid = other, Hidden = false, Minimised = false, Cloaked = false },
                new { Handle = 110, Box = Rectangle.FromLTRB(1100, 10, 1280, 300), Pid = other, Hidden = false, Minimised = false, Cloaked = false },
            };
            foreach (var w in windows) Desktop.OpenWindow((IntPtr)w.Handle, w.Box.Left, w.Box.Top, w.Box.Right, w.Box.Bottom, w.Pid, w.Hidden, w.Minimised, w.Cloaked);
            try
            {
                // The scan keeps front-to-back order and ends with the floor, handle 0, along the
                // area's bottom at 1024. 101 is whole. 102's top at 500 loses 300 to 420 to 101,
                // which reaches down to 700, and splits in two. 103 is whole. 104 gives nothing,
                // though 700 to 740 of its top at 600 lies outside 103. 105 belongs to this
                // process, and 106 to 108 are hidden, minimised or cloaked. 109's top at 240 lies
                // inside 105's box, and 110 gives nothing.
                var ledges = PortalCompanions.Native.Platforms(new Rectangle(0, 0, 1280, 1024)).Select(p => new[] { p.Left, p.Right, p.Top, (int)p.Handle });
                Assert.Equal(new[] { new[] { 300, 420, 400, 101 }, new[] { 100, 300, 500, 102 }, new[] { 420, 600, 500, 102 }, new[] { 740, 1100, 550, 103 }, new[] { 0, 1280, 1024, 0 } }, ledges);

                using (var desktop = new Desktop())
                {
                    Companion hugo = desktop.Pets[0].Motion;
                    // Placed above 102's left piece (100 to 300), Hugo falls for 1.5 s and lands
                    // with his feet at 500.
                    hugo.positionX = 120; hugo.positionY = 200; hugo.velocityX = 0;
                    desktop.Run(1.5);
                    Assert.Equal((IntPtr)102, hugo.CurrentPlatform.Handle);
                    Assert.Equal(500, hugo.positionY + hugo.height, 3);
                }
            }
            finally
            {
                // Reopening each handle hidden with an empty box keeps these windows out of later
                // tests' scans.
                foreach (var w in windows) Desktop.OpenWindow((IntPtr)w.Handle, 0, 0, 0, 0, other, true, false, false);
            }
        }

        [Fact]
        public void DragStopsTheAdventureFollowsTheCursorAndDropsInsideTheArea()
        {
            using (var desktop = new Desktop())
            {
                CompanionWindow hugo = desktop.Pets[0], bruno = desktop.Pets[1];
                desktop.Run(2.5);
                desktop.TrayClick("Ver próxima aventura");
                desktop.Run(1);
                // Grabbing a companion stops the running adventure and lifts it off its ledge.
                Desktop.Mouse(hugo, "MouseDown");
                Assert.False(desktop.Planner.Playing);
                Assert.Null(hugo.Motion.CurrentPlatform);
                Cursor.Position = new Point(400, 300);
                Desktop.Mouse(hugo, "MouseMove");
                // The grab point at 10, 10 stays under the cursor: 400 − 10 = 390 and 300 − 10 =
                // 290.
                Assert.Equal(new[] { 390d, 290d }, new[] { hugo.Motion.positionX, hugo.Motion.positionY });
                Cursor.Position = new Point(desktop.Area.Right - 1, 300);
                Desktop.Mouse(hugo, "MouseMove");
                Desktop.Mouse(hugo, "MouseUp");
                // Released at the right edge, the companion is pulled back fully inside, its left
                // at Area.Right − width, and starts to fall.
                Assert.Equal(desktop.Area.Right - hugo.Motion.width, hugo.Motion.positionX);
                Assert.Equal(CompanionState.Fall, hugo.Motion.State);
                desktop.Run(0.2);
                Assert.True(hugo.Motion.positionY > 290);

                desktop.Run(2);
                Desktop.Mouse(bruno, "MouseDown");
                Desktop.Mouse(bruno, "MouseUp");
                desktop.Run(0.5);
                // The double click reaches OnMouseDown, OnMouseDoubleClick and OnMouseUp, each
                // with a count of 2, and makes Bruno jump.
                Desktop.Mouse(bruno, "MouseDown", 2);
                Desktop.Mouse(bruno, "MouseDoubleClick", 2);
                Desktop.Mouse(bruno, "MouseUp", 2);
                Assert.Equal(CompanionState.Jump, bruno.Motion.State);
                desktop.Run(3);
                // Three seconds later Hugo is on a ledge again, so the greeting from his own menu
                // can start a jump.
                Desktop.Click(hugo.ContextMenuStrip, "Saludar");
                Assert.Equal(CompanionState.Jump, hugo.Motion.State);
            }
        }

        [Fact]
        public void PauseHoldsTheCompanionsFromEveryControlUntilContinued()
        {
            using (var desktop = new Desktop())
            {
                Action[] toggles =
                {
                    () => Desktop.Click(desktop.Pets[2].ContextMenuStrip, "Pausar / continuar"),
                    () => desktop.TrayClick("Pausar / continuar"),
                    () => desktop.Button("Pausar / continuar"),
                    () => desktop.Hotkey(1),
                };
                // Even steps pause and odd steps continue, so each control flips the same shared
                // pause state the previous one left. While paused, no coordinate changes in 0.2 s
                // and the tray text ends in En pausa.
                for (int i = 0; i < toggles.Length; i++)
                {
                    double[] before = Positions(desktop);
                    toggles[i]();
                    desktop.Run(0.2);
                    bool paused = i % 2 == 0;
                    Assert.Equal(paused, before.SequenceEqual(Positions(desktop)));
                    Assert.Equal(paused, desktop.Tray.Text.EndsWith("En pausa"));
                }
            }
        }

        [Fact]
        public void ControlPanelOpensFromMenusAndTrayAndHidesWhileTheProgramGoesOn()
        {
            using (var desktop = new Desktop())
            {
                Action[] opens =
                {
                    () => desktop.TrayClick("Controles"),
                    () => Desktop.Click(desktop.Pets[0].ContextMenuStrip, "Controles"),
                    () => Desktop.Call(desktop.App, "Tray_DoubleClick", desktop.Tray, EventArgs.Empty),
                };
                foreach (Action open in opens)
                {
                    // Dejar jugando hides the panel before each way of opening it is tried.
                    desktop.Button("Dejar jugando");
                    Assert.False(desktop.Panel.Visible);
                    open();
                    Assert.True(desktop.Panel.Visible);
                }
                // Closing the panel only hides it. The form is not disposed, and the companions
                // keep moving.
                desktop.Panel.Close();
                Assert.False(desktop.Panel.Visible);
                Assert.False(desktop.Panel.IsDisposed);
                double[] before = Positions(desktop);
                desktop.Run(0.2);
                Assert.NotEqual(before, Positions(desktop));
            }
        }

        [Fact]
        public void HiddenCompanionStaysStillAndOutOfAdventuresUntilShownAgain()
        {
            using (var desktop = new Desktop())
            {
                CompanionWindow bruno = desktop.Pets[1];
                CheckBox box = desktop.Control<CheckBox>(c => c.Text == "Bruno");
                box.Checked = false;
                Assert.False(bruno.Visible);
                double y = bruno.Motion.positionY;
                desktop.TrayClick("Ver próxima aventura");
                desktop.Run(1);
                Assert.True(desktop.Planner.Playing);
                // The adventure still plays, but Bruno is marked absent, gets no actor and does
                // not move.
                Assert.False(desktop.Planner.Present[1]);
                Assert.Null(bruno.Adventure);
                Assert.Equal(y, bruno.Motion.positionY);

                // Showing him again while he is far off the right side stops the adventure and
                // pulls him back to Area.Right − width; he then falls to the floor.
                bruno.Motion.positionX = desktop.Area.Right + 500;
                box.Checked = true;
                Assert.True(bruno.Visible);
                Assert.False(desktop.Planner.Playing);
                Assert.Equal(desktop.Area.Right - bruno.Motion.width, bruno.Motion.positionX);
                desktop.Run(2.5);
                Assert.True(OnFloor(bruno, desktop.Area));
            }
        }

        [Fact]
        public void SizeChangesTheFramesAndKeepsTheFeet()
        {
            using (var desktop = new Desktop())
            {
                CompanionWindow hugo = desktop.Pets[0];
                desktop.Run(2.5);
                ComboBox size = desktop.Combo("Grande");
                // Indexes 0, 2 and 1 give frame widths of 128, 208 and 160. Each change keeps
                // positionY + height, so the feet stay on the floor.
                foreach (var choice in new[] { Tuple.Create(0, 128), Tuple.Create(2, 208), Tuple.Create(1, 160) })
                {
                    double feet = hugo.Motion.positionY + hugo.Motion.height;
                    size.SelectedIndex = choice.Item1;
                    Assert.Equal(choice.Item2, hugo.GetFrameWidth());
                    Assert.Equal(feet, hugo.Motion.positionY + hugo.Motion.height, 6);
                }
            }
        }

        [Fact]
        public void ScreenOrWorkAreaChangeStopsTheAdventureAndMovesTheCompanions()
        {
            using (var desktop = new Desktop())
            {
                ComboBox screen = desktop.Combo("Pantalla 1 · principal");
                Assert.True(screen.Items.Count > 1, "the test command gives Xvfb a second screen");
                desktop.TrayClick("Ver próxima aventura");
                // Choosing the second screen stops the adventure and gives every companion that
                // screen's working area.
                screen.SelectedIndex = 1;
                Assert.False(desktop.Planner.Playing);
                Rectangle second = Screen.AllScreens[1].WorkingArea;
                Assert.All(desktop.Pets, p => Assert.Equal(second, p.Motion.Area));
                desktop.Run(2.5);
                Assert.All(desktop.Pets, p => Assert.True(OnFloor(p, second)));

                // The work area changes under the companions: the next tick moves them into it.
                desktop.TrayClick("Ver próxima aventura");
                // Giving each companion a 3000 × 2000 area and x 2500 makes its area differ from
                // the screen's. A single tick, Run(0.05), restores the screen's area, clamps x
                // into it and stops the adventure.
                foreach (CompanionWindow pet in desktop.Pets) { pet.Motion.Area = new Rectangle(0, 0, 3000, 2000); pet.Motion.positionX = 2500; }
                desktop.Run(0.05);
                Assert.False(desktop.Planner.Playing);
                Assert.All(desktop.Pets, p => Assert.Equal(second, p.Motion.Area));
                Assert.All(desktop.Pets, p => Assert.InRange(p.Motion.positionX, second.Left, second.Right - p.Motion.width));
            }
        }

        [Fact]
        public void GatherBringsAllThreeIntoTheActiveArea()
        {
            using (var desktop = new Desktop())
            {
                desktop.Run(2.5);
                // With each companion far to the left in an area reaching x −3000, gathering puts
                // all three at the active area's left edge, falling.
                foreach (CompanionWindow pet in desktop.Pets) { pet.Motion.Area = new Rectangle(-3000, 0, 6000, 1024); pet.Motion.positionX = -2000; }
                desktop.TrayClick("Reunir los tres");
                Assert.All(desktop.Pets, p => Assert.Equal(desktop.Area.Left, p.Motion.positionX));
                Assert.All(desktop.Pets, p => Assert.Equal(CompanionState.Fall, p.Motion.State));
            }
        }

        [Fact]
        public void AutomaticAdventuresStartAfterThreeSecondsUnlessSwitchedOff()
        {
            using (var desktop = new Desktop())
            {
                // 58 ticks, or 2.9 s, are too few. Three more make 3.05 s, past the sequencer's
                // first due time at 3 s.
                desktop.Run(2.9);
                Assert.False(desktop.Planner.Playing);
                desktop.Run(0.15);
                Assert.True(desktop.Planner.Playing);
            }
            using (var desktop = new Desktop())
            {
                desktop.Control<CheckBox>(c => c.Text == "Aventuras automáticas").Checked = false;
                // With automatic adventures off, 10 s, or 200 ticks, start nothing.
                desktop.Run(10);
                Assert.False(desktop.Planner.Playing);
            }
        }

        [Fact]
        public void NextAdventureStartsTheSequencersSceneAndReleasesTheCompanionsAtItsEnd()
        {
            using (var desktop = new Desktop())
            {
                desktop.Run(2.5);
                // The first request takes Sequence[0] whichever control makes it. The tray and
                // panel requests below take the next two entries, so all controls share one
                // sequence.
                Desktop.Click(desktop.Pets[1].ContextMenuStrip, "Ver próxima aventura");
                Assert.Equal(Sequencer.Sequence[0], desktop.Planner.Scene);
                desktop.Run(5);
                for (int i = 0; i < 3; i++)
                {
                    Assert.Same(desktop.Planner.Actors[i], desktop.Pets[i].Adventure);
                    // After 5 s each companion is driven by its actor, its x being the actor's X
                    // offset from the area's left.
                    Assert.Equal(desktop.Area.Left + desktop.Planner.Actors[i].X, desktop.Pets[i].Motion.positionX);
                }
                while (desktop.Planner.Playing) desktop.Run(0.05);
                Assert.All(desktop.Pets, p => Assert.Null(p.Adventure));
                // At the scene's end every companion is released and left falling or landing.
                Assert.All(desktop.Pets, p => Assert.Contains(p.Motion.State, new[] { CompanionState.Fall, CompanionState.Land }));

                desktop.TrayClick("Ver próxima aventura");
                Assert.Equal(Sequencer.Sequence[1], desktop.Planner.Scene);
                desktop.Button("Ver próxima aventura");
                Assert.Equal(Sequencer.Sequence[2], desktop.Planner.Scene);
            }
        }

        [Fact]
        public void EachAdventureButtonStartsItsSceneAndShowsItsProp()
        {
            using (var desktop = new Desktop())
            {
                var buttons = new[]
                {
                    Tuple.Create("Guagua: vuelta completa", 3, false), Tuple.Create("Guagua: salto desde el techo", 3, true),
                    Tuple.Create("Cruzar el techo con las manos", 5, false), Tuple.Create("Descubrir al extraterrestre", 4, false),
                    Tuple.Create("Visita del chupacabras", 6, false), Tuple.Create("Visita del alado", 7, false),
                };
                foreach (var button in buttons)
                {
                    // The panel is opened before each button, since pressing one hides it.
                    desktop.App.ShowControlPanel();
                    desktop.Button(button.Item1);
                    Assert.False(desktop.Panel.Visible);
                    Assert.Equal(button.Item2, desktop.Planner.Scene);
                    if (button.Item2 == 3) Assert.Equal(button.Item3, desktop.Planner.IsAlternate);
                    desktop.Run(1);
                    // On the way to the ceiling crossing's edges, each companion faces the way it walks.
                    double[] walked = desktop.Pets.Select(p => p.Adventure.X).ToArray();
                    desktop.Run(0.5);
                    // The X recorded after 1 s is compared half a second later. In scene 5, Flip
                    // is set exactly when the actor has moved left.
                    if (button.Item2 == 5) for (int i = 0; i < 3; i++) Assert.Equal(desktop.Pets[i].Adventure.X < walked[i], desktop.Pets[i].Adventure.Flip);
                    desktop.Run(1.5);
                    Assert.True(desktop.Planner.Playing);
                    // The ceiling crossing has no prop.
                    bool shown = Desktop.Get<Form>(desktop.Overlay, "subjectWindow").Visible || Desktop.Get<Form>(desktop.Overlay, "cameraWindow").Visible;
                    Assert.Equal(button.Item2 != 5, shown);
                }
            }
        }

        [Fact]
        public void CloseEndsEveryWindowOnceFromEachControl()
        {
            foreach (int path in new[] { 0, 1, 2 })
                using (var desktop = new Desktop())
                {
                    // The three companion windows plus the panel, with a counter for each form's
                    // FormClosed.
                    Form[] forms = desktop.Pets.Concat(new Form[] { desktop.Panel }).ToArray();
                    int[] closed = new int[forms.Length];
                    // index copies i so each handler counts its own form rather than the loop
                    // variable's final value.
                    for (int i = 0; i < forms.Length; i++) { int index = i; forms[i].FormClosed += delegate { closed[index]++; }; }
                    Action[] closes = { () => Desktop.Click(desktop.Pets[0].ContextMenuStrip, "Cerrar los tres"), () => desktop.TrayClick("Cerrar"), () => desktop.Hotkey(2) };
                    closes[path]();
                    // A second close from another control (the tray, or the pet menu after the
                    // tray) must neither close nor fail on the forms already disposed.
                    closes[path == 1 ? 0 : 1]();
                    Assert.All(closed, count => Assert.Equal(1, count));
                    Assert.All(forms, f => Assert.True(f.IsDisposed));
                    Assert.False(desktop.Tray.Visible);
                }
        }
    }
}
