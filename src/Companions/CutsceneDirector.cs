/*
 * Animates short scripted cutscenes for up to three actor sprites, one prop sprite (Subject) and
 * one camera sprite, and picks which scene plays next. Start copies the actors' starting positions
 * and sizes and poses them. Update advances a clamped clock and calls Layout. Layout rebuilds
 * every sprite from Elapsed, so a pose depends only on elapsed time, the Start inputs and the van
 * variant flag. Scenes 0 to 2 are scripted inside Layout, scenes 3, 4 and 5 go to PlayVan, PlayUfo
 * and PlayCeiling, and any higher scene goes to PlayCreature; Sequencer supplies a fixed scene
 * order and the timing of the gaps between scenes.
 */
using System;
using System.Windows.Forms;

namespace Companions
{
    /// <summary>
    /// Keeps all sprite state in public mutable objects; its methods only write positions, sizes,
    /// frames and alphas and draw nothing themselves.
    /// </summary>
    public sealed class CutsceneDirector
    {
        /// <summary>
        /// Limits value to min..max. If max is below min, the upper bound collapses to min, so
        /// Clamp(5, 10, 3) returns 10. This pins a sprite wider than the screen to the left edge
        /// when the bound is Width - size.
        /// </summary>
        public static double Clamp(double value, double min, double max) { return Math.Max(min, Math.Min(value, Math.Max(min, max))); }

        /// <summary>
        /// Cubic ease 3t² − 2t³ on a clamped t, so t = 0.5 gives 0.5 and t = 0.25 gives 0.15625.
        /// Because t is clamped, callers can pass raw progress such as t / 2.0 and the move holds
        /// at its end once that passes 1.
        /// </summary>
        private static double SmoothStep(double t) { t = Clamp(t, 0.0, 1.0); return t * t * (3.0 - 2.0 * t); }
        /// <summary>
        /// Returns exactly from when t ≤ 0 and exactly to when t ≥ 1, following the SmoothStep
        /// curve in between.
        /// </summary>
        private static double Ease(double from, double to, double t) { return from + (to - from) * SmoothStep(t); }

        /// <summary>
        /// Ground placement sets Y to Height − StandHeight(size). For size 384 the box top sits 338
        /// above the bottom edge, so the box overhangs that edge by 46.
        /// </summary>
        private static double StandHeight(double size) { return size * 338.0 / 384.0; }

        /// <summary>
        /// Scene length in seconds: 23 for scene 0, 21 for scenes 1 and 2 and any negative scene,
        /// 48 for the van, 30 for the UFO, 25 for the ceiling, and 28 for scene 6 and above. Update
        /// stops at this time, and scenes 0 to 2 start their closing bounce 2 seconds earlier.
        /// </summary>
        public static double SceneDuration(int scene) { return scene < 6 ? scene == 5 ? 25 : scene == 4 ? 30 : scene == 3 ? 48 : scene == 0 ? 23 : 21 : 28; }

        /// <summary>
        /// Each scene script addresses actors by index 0, 1 and 2, so the order here must match the
        /// arrays passed to Start.
        /// </summary>
        public readonly Sprite[] Actors = new Sprite[] { new Sprite(), new Sprite(), new Sprite() };
        public readonly Sprite Subject = new Sprite();
        public readonly Sprite Camera = new Sprite();

        /// <summary>
        /// Start copies values into these arrays, so later changes to the caller's arrays do not
        /// affect a running scene. Every walk eases away from OriginX and OriginY.
        /// </summary>
        public readonly double[] OriginX = new double[3];
        public readonly double[] OriginY = new double[3];
        public readonly double[] Sizes = new double[3];
        public readonly bool[] Present = new bool[3];

        /// <summary>
        /// X and Y are the top-left of the unrotated box and Angle is in degrees. Scripts choose
        /// Frame and Label per sprite. Layout resets Stationary and Pinned on every call.
        /// </summary>
        public sealed class Sprite
        {
            public double X;
            public double Y;
            public double Width;
            public double Height;
            public double Angle;
            public double Alpha = 1.0;
            public int Frame;
            public string Label = "";
            public bool Visible;
            public bool Stationary;
            public bool Flip, Pinned;
        }

        /// <summary>
        /// Stays −1 until the first successful Start.
        /// </summary>
        public int Scene = -1;
        public double Width, Height, Elapsed;
        public bool Playing;

        /// <summary>
        /// Set on every second van scene. In the alternate run the actors drop out while the van
        /// drives along the top edge, instead of hopping out after it parks again.
        /// </summary>
        public bool IsAlternate;
        private int alternateCount;

        /// <summary>
        /// Returns false and changes nothing when the lead actor of scene 0, 1 or 2 is absent, or
        /// when no actor is present. Each array must hold at least three entries. The values are
        /// copied before Layout runs, so the sprites are posed for t = 0 right away.
        /// </summary>
        public bool Start(int scene, double width, double height, double[] originX, double[] originY, double[] sizes, bool[] present)
        {
            // The lead is actor 1 for scene 0, actor 0 for scene 1 and actor 2 otherwise, but it
            // is checked only for scenes below 3.
            int lead = scene == 0 ? 1 : scene == 1 ? 0 : 2;
            if (scene < 3 && !present[lead]) return false;

            bool any = false;
            for (int i = 0; i < 3; i++) { any |= present[i]; }
            if (!any) return false;

            Width = width; Height = height; Scene = scene; Elapsed = 0; Playing = true;
            // The counter is read before it is incremented. The first van scene sees 0 and plays
            // normally, the second plays the alternate, and the pattern repeats. Only starts that
            // pass both checks are counted.
            if (Scene == 3) { IsAlternate = alternateCount++ % 2 == 1; }
            for (int i = 0; i < 3; i++)
            {
                OriginX[i] = originX[i]; OriginY[i] = originY[i]; Sizes[i] = sizes[i]; Present[i] = present[i];
            }
            Layout();
            return true;
        }

        /// <summary>
        /// Hides everything but keeps Elapsed and Scene. A later Layout call would make present
        /// actors visible again, because Layout reassigns Visible.
        /// </summary>
        public void Stop()
        {
            Playing = false;
            Subject.Alpha = 0; Camera.Alpha = 0;
            for (int i = 0; i < 3; i++) Actors[i].Visible = false;
        }

        /// <summary>
        /// Does nothing while stopped. Delta is clamped to 0..0.05 s, so a long stall advances the
        /// scene by at most 50 ms and a negative delta never rewinds it. The final pose is laid out
        /// before Playing turns false.
        /// </summary>
        public void Update(double delta)
        {
            if (!Playing) return;
            Elapsed += Clamp(delta, 0, .05);
            Layout();
            if (Elapsed >= SceneDuration(Scene)) Playing = false;
        }

        /// <summary>
        /// Targets the point at fraction slot of Width, centres the actor on it and keeps it on
        /// screen, and eases Y down to ground level. For example, Width 1000, size 100 and slot
        /// 0.25 give target X 200. With progress t / 2 the walk ends at 2 s. Frames 0 to 3 cycle 8
        /// times a second, and the sprite is flipped only while it is still moving left.
        /// </summary>
        private void WalkTo(int actor, double slot, double progress, double time)
        {
            Sprite sprite = Actors[actor];
            double targetX = Clamp(Width * slot - Sizes[actor] / 2, 0, Width - Sizes[actor]);
            sprite.X = Ease(OriginX[actor], targetX, progress);
            sprite.Y = Ease(OriginY[actor], Height - StandHeight(Sizes[actor]), progress);
            sprite.Frame = (int)(time * 8) % 4;
            sprite.Flip = OriginX[actor] > targetX && progress < 1;
        }

        /// <summary>
        /// Marks the actor Stationary, alternates frames 0 and 1 three times a second with the
        /// index as phase offset, unflips it, sets a per-index label and lifts it by a bounce of up
        /// to 0.8% of its size. Callers apply this after WalkTo and may overwrite fields
        /// afterwards.
        /// </summary>
        private void Perform(int actor, double time)
        {
            Sprite sprite = Actors[actor];
            sprite.Stationary = true;
            sprite.Frame = (int)(time * 3 + actor) % 2;
            sprite.Flip = false;
            sprite.Label = actor == 1 ?
                "anton-pilot" : actor == 0 ?
                "diego-camera" : "felix-laptop";
            sprite.Y -= Math.Abs(Math.Sin(time * 2.5 + actor)) * Sizes[actor] * .008;
        }

        /// <summary>
        /// True while a present actor rides hidden in the van: after 4 s, with its alpha below 5%.
        /// This covers the end of boarding up to the actor's exit time.
        /// </summary>
        public bool IsInVan(int actor) { return Playing && Scene == 3 && Present[actor] && Elapsed > 4 && Actors[actor].Alpha < .05; }

        /// <summary>
        /// Van scene, 48 s long. The van is no larger than 44% of Width, 60% of Height or 2.3 times
        /// the largest actor. It drives in from the left, parks while the actors board, laps the
        /// screen edge with rounded corners, parks again and leaves to the right.
        /// </summary>
        private void PlayVan(double t)
        {
            double vanWidth = Math.Min(Math.Min(Width * .44, Height * .6), Math.Max(Sizes[0], Math.Max(Sizes[1], Sizes[2])) * 2.3);
            double vanHeight = vanWidth * .4674479167;
            // These four lines are the track the van's centre follows. Each is inset by half the
            // van's height plus 3 px, so the van stays on screen when turned sideways on the
            // vertical legs.
            double left = vanHeight / 2.0 + 3.0;
            double right = Width - vanHeight / 2.0 - 3.0;
            double top = vanHeight / 2.0 + 3.0;
            double bottom = Height - vanHeight / 2.0 - 3.0;
            // The corner radius is 60% of the van width, capped at a third of either leg. Each leg
            // therefore keeps at least a third of its length straight.
            double radius = Math.Min(vanWidth * .6, Math.Min((right - left) / 3.0, (bottom - top) / 3.0));
            // The van parks at 42% of Width, kept clear of the corner arcs.
            double parkX = Clamp(Width * .42, left + radius, right - radius);
            // Each corner places the centre at angle degrees on a circle of radius around that
            // corner's centre, and sets Angle to angle − 90.
            double cx = parkX; double cy = bottom; double angle = 0.0;
            Subject.Label = "van"; Subject.Width = vanWidth; Subject.Height = vanHeight; Subject.Alpha = 1;

            // Timeline: 0–3 s in from off-screen left; 3–7 parked; 7–11 to the bottom-right
            // corner; 11–13 round it, Angle 0 to −90; 13–18 up the right leg; 18–20 top-right
            // corner; 20–26 leftward along the top at −180; 26–28 top-left corner; 28–33 down the
            // left leg; 33–35 last corner; 35–39 back to parkX at −360; 39–43 parked; then off to
            // the right, with alpha reaching 0 at 48 s.
            if (t < 3) { cx = Ease(-vanWidth / 2.0, parkX, t / 3.0); }
            else if (t < 7) { cx = parkX; }
            else if (t < 11) { cx = Ease(parkX, right - radius, (t - 7.0) / 4.0); }
            else if (t < 13) { angle = Ease(90.0, 0.0, (t - 11.0) / 2.0); cx = right - radius + radius * Math.Cos(angle * Math.PI / 180.0); cy = bottom - radius + radius * Math.Sin(angle * Math.PI / 180.0); Subject.Angle = angle - 90.0; }
            else if (t < 18) { cx = right; cy = Ease(bottom - radius, top + radius, (t - 13.0) / 5.0); Subject.Angle = -90.0; }
            else if (t < 20) { angle = Ease(0.0, -90.0, (t - 18.0) / 2.0); cx = right - radius + radius * Math.Cos(angle * Math.PI / 180.0); cy = top + radius + radius * Math.Sin(angle * Math.PI / 180.0); Subject.Angle = angle - 90.0; }
            else if (t < 26) { cx = Ease(right - radius, left + radius, (t - 20.0) / 6.0); cy = top; Subject.Angle = -180.0; }
            else if (t < 28) { angle = Ease(-90.0, -180.0, (t - 26.0) / 2.0); cx = left + radius + radius * Math.Cos(angle * Math.PI / 180.0); cy = top + radius + radius * Math.Sin(angle * Math.PI / 180.0); Subject.Angle = angle - 90.0; }
            else if (t < 33) { cx = left; cy = Ease(top + radius, bottom - radius, (t - 28.0) / 5.0); Subject.Angle = -270.0; }
            else if (t < 35) { angle = Ease(-180.0, -270.0, (t - 33.0) / 2.0); cx = left + radius + radius * Math.Cos(angle * Math.PI / 180.0); cy = bottom - radius + radius * Math.Sin(angle * Math.PI / 180.0); Subject.Angle = angle - 90.0; }
            else if (t < 39) { cx = Ease(left + radius, parkX, (t - 35.0) / 4.0); Subject.Angle = -360.0; }
            else if (t < 43) { cx = parkX; Subject.Angle = -360.0; }
            else { cx = Ease(parkX, Width + vanWidth, (t - 43.0) / 5.0); Subject.Angle = -360.0; Subject.Alpha = Clamp((48.0 - t) / 2.0, 0, 1); }
            // During the lap the centre is clamped against the rotated van's bounding box, which
            // keeps the tilted van 2 px inside the screen. At Angle −90 that box is vanHeight wide
            // and vanWidth tall. Outside 3–43 s the van may leave the screen as it enters and
            // exits.
            if (t >= 3 && t <= 43)
            {
                double rad = Subject.Angle * Math.PI / 180.0;
                double boundWidth = Math.Abs(vanWidth * Math.Cos(rad)) + Math.Abs(vanHeight * Math.Sin(rad));
                double boundHeight = Math.Abs(vanWidth * Math.Sin(rad)) + Math.Abs(vanHeight * Math.Cos(rad));
                cx = Clamp(cx, boundWidth / 2.0 + 2.0, Width - boundWidth / 2.0 - 2.0);
                cy = Clamp(cy, boundHeight / 2.0 + 2.0, Height - boundHeight / 2.0 - 2.0);
            }
            // Converts the centre back to the top-left corner of the unrotated box.
            Subject.X = cx - vanWidth / 2.0; Subject.Y = cy - vanHeight / 2.0;
            for (int i = 0; i < 3; i++)
            {
                if (Present[i])
                {
                    Sprite actor = Actors[i]; double size = Sizes[i];
                    // Home slots are centred at 15%, 43% and 71% of Width. Exits are staggered by
                    // 0.45 s per actor and begin at 39 s, when the van is parked again, or at 23 s
                    // in the alternate run, while the van is on the top leg.
                    double homeX = Clamp(Width * (.15 + i * .28) - size / 2.0, 0, Width - size); double groundY = Height - StandHeight(size); double exitTime = (IsAlternate ? 23.0 : 39.0) + i * .45;
                    // Phases: walk home until 3 s, hop into the van until 7 s, ride hidden at the
                    // van's centre until exit time, then come back out to home.
                    if (t < 3)
                    {
                        actor.X = Ease(OriginX[i], homeX, t / 3.0);
                        actor.Y = Ease(OriginY[i], groundY, t / 3.0);
                        actor.Frame = (int)(t * 8) % 4;
                        actor.Flip = OriginX[i] > homeX;
                    }
                    else if (t < 7)
                    {
                        // Boarding is staggered by 0.6 s per actor and each hop lasts 1.5 s. For
                        // example, actor 1 hops from 3.6 s to 5.1 s on an arc 23% of its size
                        // high, and fades out over the last 30% of the hop.
                        double boarding = Clamp((t - 3.0 - i * .6) / 1.5, 0, 1);
                        actor.X = Ease(homeX, parkX - size * .15, boarding); actor.Y = groundY - Math.Sin(boarding * Math.PI) * size * .23;
                        actor.Frame = (int)(t * 8) % 4; actor.Alpha = 1.0 - SmoothStep((boarding - .7) / .3);
                    }
                    else if (t < exitTime) { actor.X = cx - size / 2.0; actor.Y = cy - size / 2.0; actor.Alpha = 0; }
                    else
                    {
                        // The exit takes 3.4 s in the alternate run and 2 s otherwise.
                        double leaving = Clamp((t - exitTime) / (IsAlternate ? 3.4 : 2.0), 0, 1);
                        // In the alternate run the exit starts where the top-leg segment places
                        // the van at exitTime, without the lap clamp, a quarter of the van height
                        // below the top line. Otherwise it starts beside the parked van at ground
                        // level.
                        double fromX = IsAlternate ? Ease(right - radius, left + radius, (exitTime - 20.0) / 6.0) - size / 2.0 : parkX - size * .15;
                        double fromY = IsAlternate ? top + vanHeight * .25 : groundY;
                        actor.X = Ease(fromX, homeX, leaving);
                        // The alternate exit drops with leaving squared, accelerating toward the
                        // ground. The normal exit is a low hop 16% of the actor's size high.
                        actor.Y = IsAlternate ? fromY + (groundY - fromY) * leaving * leaving : groundY - Math.Sin(leaving * Math.PI) * size * .16;
                        // Shows frame 11 for the first 88% of the exit and frame 12 until landing.
                        // After landing, frames 6 and 7 alternate four times a second.
                        actor.Frame = leaving < .88 ? 11 : leaving < 1 ? 12 : 6 + (int)(t * 4) % 2;
                        actor.Alpha = 1; actor.Flip = homeX < fromX;
                    }
                }
            }
        }

        /// <summary>
        /// UFO scene, 30 s long. The UFO is no wider than 42% of Width or 1.9 times the largest
        /// actor. It sways about the centre near the top until 26 s and then leaves to the right.
        /// It is invisible before 8 s, fades in over 8–10 s and fades out over 28–30 s. Actors walk
        /// to quarter slots and then react to it.
        /// </summary>
        private void PlayUfo(double t)
        {
            double ufoWidth = Math.Min(Width * .42, Math.Max(Sizes[0], Math.Max(Sizes[1], Sizes[2])) * 1.9);
            Subject.Label = "ufo"; Subject.Width = ufoWidth; Subject.Height = ufoWidth * .5520833333;
            Subject.X = t < 26 ? Width * .5 - ufoWidth / 2.0 + Math.Sin(t * .8) * Width * .07 : Ease(Width * .5 - ufoWidth / 2.0, Width + ufoWidth, (t - 26.0) / 4.0);
            Subject.Y = Height * .13 + Math.Sin(t * 2) * ufoWidth * .025;
            Subject.Angle = Math.Sin(t * 2) * 3;
            Subject.Alpha = t < 8 ? 0 : t < 26 ? Clamp((t - 8.0) / 2.0, 0, 1) : Clamp((30.0 - t) / 2.0, 0, 1);
            for (int i = 0; i < 3; i++)
            {
                if (Present[i])
                {
                    Sprite actor = Actors[i]; double size = Sizes[i];
                    WalkTo(i, (i + 1.0) / 4.0, t / 2.0, t);
                    if (t >= 2)
                    {
                        // From 2 s, actor 0 performs until 27 s and actor 2 until 25 s, and both
                        // pause between 10 and 13 s. Actor 1, and any actor not performing,
                        // bounces on frames 6 and 7.
                        bool paused = t >= 10 && t < 13;
                        bool performing = (i == 0 && !paused && t < 27) || (i == 2 && !paused && t < 25);
                        if (performing) { Perform(i, t); }
                        else
                        {
                            actor.Frame = 6 + (int)(t * 4 + i) % 2;
                            actor.Y -= Math.Abs(Math.Sin(t * 2.0 + i)) * size * .018;
                        }
                        // Flips each actor when the UFO's centre is left of the actor's centre,
                        // replacing the unflipped pose that Perform sets.
                        actor.Flip = Subject.X + Subject.Width / 2.0 < actor.X + size / 2.0;
                        // Before 8 s, actor 1 uses frames 8 and 9 instead and sways sideways by up
                        // to 7% of its size.
                        if (i == 1 && t < 8)
                        {
                            actor.Frame = 8 + (int)(t * 3) % 2;
                            actor.X += Math.Sin(t) * size * .07;
                        }
                    }
                }
            }
            // The camera follows the first present actor at 64% of that actor's size, on the
            // bottom edge and slightly to its left. It fades in over 2–3 s and out over 27–28 s;
            // outside that window Layout's reset leaves it at alpha 0.
            if (t >= 2 && t < 28)
            {
                int lead = Present[0] ? 0 : Present[1] ? 1 : 2;
                double leadSize = Sizes[lead];
                Camera.Label = "camera"; Camera.Width = Camera.Height = leadSize * .64;
                Camera.X = Clamp(Actors[lead].X - leadSize * .08, 0, Width - Camera.Width);
                Camera.Y = Height - Camera.Height;
                Camera.Alpha = Clamp(t - 2, 0, 1) * Clamp(28.0 - t, 0, 1);
            }
        }

        /// <summary>
        /// Ceiling scene, 25 s long, with no prop. Even-indexed actors start at the left edge and
        /// odd-indexed ones at the right. They walk there until 3 s, climb the wall to Y 0 on
        /// frames 8 and 9 until 7 s, hang pinned until 8 s, crawl across to the other edge until 20
        /// s, hang until 21 s and then fall.
        /// </summary>
        private void PlayCeiling(double t)
        {
            for (int i = 0; i < 3; i++)
            {
                if (Present[i])
                {
                    Sprite actor = Actors[i]; double size = Sizes[i];
                    double groundY = Height - StandHeight(size);
                    double leftX = 0.0;
                    double rightX = Width - size;
                    bool fromLeft = i % 2 == 0;
                    // During the crawl a step counter runs 0 to 3 six times a second, offset by
                    // index. It selects frames 10, 8, 10 and 9, and it inverts the start-side flip
                    // for the second half of each cycle.
                    double startX = fromLeft ? leftX : rightX; double endX = fromLeft ? rightX : leftX;
                    if (t < 3) { actor.X = Ease(OriginX[i], startX, t / 3.0); actor.Y = Ease(OriginY[i], groundY, t / 3.0); actor.Frame = (int)(t * 8) % 4; actor.Flip = fromLeft; }
                    else if (t < 7) { actor.X = startX; actor.Y = Ease(groundY, 0, (t - 3.0) / 4.0); actor.Frame = 8 + (int)(t * 5) % 2; actor.Flip = fromLeft; }
                    else if (t < 8) { actor.X = startX; actor.Y = 0; actor.Frame = 10; actor.Pinned = true; }
                    else if (t < 20) { actor.X = Ease(startX, endX, (t - 8) / 12.0); actor.Y = 0; actor.Pinned = true; int step = (int)((t - 8) * 6 + i) % 4; actor.Frame = step % 2 == 0 ? 10 : (step == 1 ? 8 : 9); actor.Flip = (step >= 2) != fromLeft; }
                    else if (t < 21) { actor.X = endX; actor.Y = 0; actor.Frame = 10; actor.Pinned = true; }
                    else
                    {
                        // The fall lasts 3 s. Y grows with fall squared from the ceiling to the
                        // ground while X eases to slot (i + 1) / 4. Frames go 11, then 12 for the
                        // last 10%, then standing frame 4.
                        double fall = Clamp((t - 21.0) / 3.0, 0, 1);
                        actor.X = Ease(endX, Clamp(Width * (i + 1) / 4.0 - size / 2.0, 0, Width - size), fall);
                        actor.Y = groundY * fall * fall;
                        actor.Frame = fall < .9 ? 11 : fall < 1 ? 12 : 4;
                        actor.Flip = fromLeft;
                    }
                }
            }
        }

        /// <summary>
        /// Creature scene, 28 s long. Scene 7 flies and every other scene reaching this method
        /// walks. The creature is no larger than 38% of Width, 48% of Height, or 1.45 times
        /// (flying) or 1.12 times (walking) the largest actor. It fades in over 0.8 s and out over
        /// 26.5–28 s.
        /// </summary>
        private void PlayCreature(double t)
        {
            bool flying = Scene == 7;
            double size = Math.Min(Math.Min(Width * .38, Height * .48), Math.Max(Sizes[0], Math.Max(Sizes[1], Sizes[2])) * (flying ? 1.45 : 1.12));
            Subject.Label = flying ? "alado" : "chupacabras"; Subject.Width = Subject.Height = size; Subject.Angle = 0; Subject.Flip = false;
            Subject.Alpha = Clamp(t / .8, 0, 1) * Clamp((28 - t) / 1.5, 0, 1);
            // landY leaves 4% of the creature's height below the bottom edge. centerX centres the
            // creature at 55% of Width.
            double landY = Height - size * .96;
            double centerX = Width * .55 - size / 2.0;
            // Flying: enters from the left at 12% of Height until 5 s, hovers and sways until 10
            // s, and descends until 13 s, flapping until 12 s. It stays landed and rocking until
            // 20 s, then flies off right along an arch 17% of Height high, reaching the edge
            // exactly at 28 s.
            if (flying)
            {
                if (t < 5) { Subject.X = Ease(-size, centerX, t / 5.0); Subject.Y = Height * .12 + Math.Sin(t * 3) * size * .035; Subject.Frame = (int)(t * 5) % 2; }
                else if (t < 10) { Subject.X = centerX + Math.Sin(t) * size * .18; Subject.Y = Height * .12 + Math.Sin(t * 3) * size * .06; Subject.Frame = (int)(t * 5) % 2; }
                else if (t < 13) { Subject.X = centerX; Subject.Y = Ease(Height * .12, landY, (t - 10.0) / 3.0); Subject.Frame = t < 12 ? (int)(t * 5) % 2 : 3; }
                else if (t < 20) { Subject.X = centerX; Subject.Y = landY; Subject.Frame = 2; Subject.Angle = Math.Sin(t * 2) * 2; }
                else
                {
                    double progress = (t - 20.0) / 8.0;
                    Subject.X = Ease(centerX, Width + size, progress);
                    Subject.Y = Ease(landY, Height * .1, progress) - Math.Sin(progress * Math.PI) * Height * .17;
                    Subject.Frame = (int)(t * 5) % 2;
                }
            }
            else
            {
                // Walking: bounds in from the left until 6 s, stands on frame 3 until 9 s and
                // rocks on frame 2 until 18 s. It then bounds off right over 10 s with hops up to
                // 35% of its size, showing frame 0 near each hop's top.
                if (t < 6) { Subject.X = Ease(-size, centerX, t / 6.0); Subject.Y = landY - Math.Abs(Math.Sin(t * 3)) * size * .15; Subject.Frame = (int)(t * 5) % 2; }
                else if (t < 9) { Subject.X = centerX; Subject.Y = landY; Subject.Frame = 3; }
                else if (t < 18) { Subject.X = centerX; Subject.Y = landY; Subject.Frame = 2; Subject.Angle = Math.Sin(t * 2) * 2; }
                else
                {
                    double progress = (t - 18.0) / 10.0;
                    Subject.X = Ease(centerX, Width + size, progress);
                    Subject.Y = landY - Math.Abs(Math.Sin((t - 18.0) * 3)) * size * .35;
                    Subject.Frame = Math.Sin((t - 18) * 3) > .7 ? 0 : 3;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                if (Present[i])
                {
                    Sprite actor = Actors[i];
                    WalkTo(i, (i + 1.0) / 4.0, t / 2.0, t);
                    if (t >= 2)
                    {
                        // From 2 s, actor 0 performs until 10 s and actor 2 from 4 to 10 s. In the
                        // walking variant actor 1 holds frame 13 until 9 s. Everyone else bounces
                        // on frames 6 and 7.
                        if (i == 0 && t < 10) { Perform(i, t); }
                        else if (i == 2 && t >= 4 && t < 10) { Perform(i, t); }
                        else if (i == 1 && !flying && t < 9) { actor.Frame = 13; }
                        else { actor.Frame = 6 + (int)(t * 3 + i) % 2; }
                        // Flips each actor whose centre is right of the creature's centre.
                        actor.Flip = Subject.X + size / 2.0 < actor.X + actor.Width / 2.0;
                    }
                }
            }
            // The camera appears only when actor 0 is present. It fades in over 2–3 s and out over
            // 9–10 s.
            if (Present[0] && t >= 2 && t < 10)
            {
                Camera.Label = "camera"; Camera.Width = Camera.Height = Sizes[0] * .64;
                Camera.X = Clamp(Actors[0].X - Sizes[0] * .08, 0, Width - Camera.Width);
                Camera.Y = Height - Camera.Height;
                Camera.Alpha = Clamp(t - 2, 0, 1) * Clamp(10.0 - t, 0, 1);
            }
        }

        /// <summary>
        /// First resets the camera, prop and actors to defaults: actors at their origins with full
        /// size and alpha, frame 4, and visible only if present. It then runs the scene script and
        /// clamps the results. Nothing carries over between calls, so the same Elapsed and Start
        /// inputs always give the same pose, and Layout can run right after Start.
        /// </summary>
        public void Layout()
        {
            double t = Elapsed;
            Camera.Label = "";
            Camera.Alpha = 0; Camera.Angle = 0; Camera.Visible = true;
            Subject.Label = ""; Subject.Alpha = 0; Subject.Angle = 0; Subject.Frame = 0; Subject.Flip = false; Subject.Visible = true;
            for (int i = 0; i < 3; i++)
            {
                Actors[i].Visible = Present[i]; Actors[i].X = OriginX[i]; Actors[i].Y = OriginY[i];
                Actors[i].Height = Actors[i].Width = Sizes[i]; Actors[i].Alpha = 1; Actors[i].Stationary = false; Actors[i].Pinned = false;
                Actors[i].Flip = false; Actors[i].Angle = 0; Actors[i].Frame = 4;
            }
            if (Scene < 3)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Scene 0 sends actors 0, 1 and 2 to 14%, 46% and 79% of Width. Scenes 1 and 2
                    // send them to 20%, 81% and 50%.
                    double slot = Scene == 0 ? (i == 1 ? .46 : i == 0 ? .14 : .79) : (i == 1 ? .81 : i == 0 ? .2 : .5);
                    WalkTo(i, slot, t / 2.0, t);
                }
                Sprite first = Actors[0], second = Actors[1], third = Actors[2];
                double firstSize = Sizes[0], secondSize = Sizes[1], thirdSize = Sizes[2];
                // From 2 s all three actors perform, including absent ones, which stay invisible.
                // The branches below then overwrite individual fields.
                if (t >= 2)
                {
                    Perform(0, t); Perform(1, t); Perform(2, t);
                    if (Scene == 0)
                    {
                        // Scene 0: from 5 to 9 s actor 2 leaps on frame 11 every two-thirds of a
                        // second, up to 22% of its size high, while swaying sideways.
                        if (t >= 5 && t < 9) { third.Stationary = false; third.Frame = 11; third.Y -= Math.Abs(Math.Sin((t - 5.0) * Math.PI * 1.5)) * thirdSize * .22; third.X += Math.Sin((t - 5.0) * 4) * thirdSize * .08; }
                        if (t >= 12 && t < 16) { second.Stationary = false; second.Frame = 6 + (int)(t * 4) % 2; }
                        if (t >= 14 && t < 17) { third.Stationary = false; third.Frame = 6 + (int)(t * 4) % 2; }
                        // From 16 s actor 0 bounces, and actor 1 walks from its slot to 69% of
                        // Width over 3 s, then holds frame 13 with a small bob.
                        if (t >= 16) { first.Stationary = false; first.Frame = 6 + (int)(t * 4) % 2; second.Stationary = false; second.X = Ease(second.X, Width * .69 - secondSize / 2.0, (t - 16.0) / 3.0); second.Frame = t < 19 ? (int)(t * 8) % 4 : 13; second.Y -= t < 19 ? 0 : Math.Abs(Math.Sin(t * 3)) * secondSize * .025; }
                        // The drone shows from 2 s to 21.5 s, fading in and out over half a second
                        // each. It is no wider than 18% of Width or 85% of actor 1's size.
                        if (t < 21.5)
                        {
                            Subject.Label = "drone"; Subject.Width = Math.Min(Width * .18, secondSize * .85); Subject.Height = Subject.Width * .4427083333;
                            Subject.Alpha = Clamp((t - 2) * 2, 0, 1) * Clamp((21.5 - t) * 2, 0, 1);
                            double hoverX = Width * .79 - Subject.Width / 2.0;
                            // hoverY keeps the drone just above actor 2's head and never less than
                            // 5 px from the top.
                            double hoverY = Math.Max(5.0, Height - StandHeight(thirdSize) - thirdSize * .18);
                            double landY = Height - Subject.Height - 3.0;
                            // Without actor 2, the drone makes one sideways loop about 46% of
                            // Width, ±28% of Width, rising and falling over 19.5 s. With actor 2,
                            // it flies to hover at 79% by 5 s and jitters and tilts there until 12
                            // s. From 12 to 14 s it crashes toward 69% of Width while spinning 430
                            // degrees, then bounces on the ground and settles at a 70 degree tilt.
                            if (!Present[2])
                            {
                                double progress = Clamp((t - 2.0) / 19.5, 0, 1);
                                Subject.X = Width * .46 - Subject.Width / 2.0 + Math.Sin(progress * Math.PI * 2.0) * Width * .28;
                                Subject.Y = Height - StandHeight(secondSize) - Math.Sin(progress * Math.PI) * Math.Min(Height * .45, secondSize * 2.0);
                                Subject.Angle = Math.Cos(t) * 8;
                            }
                            else if (t < 5) { Subject.X = Ease(Width * .46, hoverX, (t - 2.0) / 3.0); Subject.Y = Ease(Height - StandHeight(secondSize), hoverY, (t - 2.0) / 3.0); Subject.Angle = Math.Sin(t * 4) * 8; }
                            else if (t < 12) { Subject.X = hoverX + Math.Sin((t - 5.0) * 4) * thirdSize * .16; Subject.Y = hoverY + Math.Sin((t - 5.0) * 5) * thirdSize * .07; Subject.Angle = Math.Sin(t * 7) * 13; }
                            else if (t < 14) { double crash = (t - 12.0) / 2.0; Subject.X = Ease(hoverX, Width * .69 - Subject.Width / 2.0, crash) + Math.Sin(crash * Math.PI * 6.0) * thirdSize * .09 * (1.0 - crash); Subject.Y = Ease(hoverY, landY, crash); Subject.Angle = crash * 430; }
                            else { double since = t - 14.0; Subject.X = Width * .69 - Subject.Width / 2.0; Subject.Y = landY - Math.Abs(Math.Sin(since * 7)) * Math.Exp(-since * 2) * thirdSize * .16; Subject.Angle = 70 + Math.Sin(since * 9) * Math.Exp(-since * 3) * 20; }
                        }
                    }
                    else if (Scene == 1)
                    {
                        // Scene 1: actor 2 walks from the centre to just right of actor 0 over 2–4
                        // s, flipped. It bobs there on frame 13 until 6 s and is back at the
                        // centre by 8 s.
                        if (t < 8)
                        {
                            third.Stationary = false;
                            double centerX = Width * .5 - thirdSize / 2.0;
                            double meetX = first.X + firstSize * .47;
                            third.X = t < 4 ? Ease(centerX, meetX, (t - 2.0) / 2.0) : t < 6 ? meetX : Ease(meetX, centerX, (t - 6.0) / 2.0);
                            third.Frame = t < 4 || t >= 6 ? (int)(t * 8) % 4 : 13;
                            third.Flip = t < 6;
                            third.Y -= t >= 4 && t < 6 ? Math.Abs(Math.Sin(t * 4)) * thirdSize * .025 : 0;
                        }
                        second.Stationary = false;
                        // Actor 1 walks flipped from its 81% home to just left of actor 0 over 2–5
                        // s and holds frame 13 until 7 s. It is home again by 11 s and then sways
                        // on frames 6 and 7.
                        double homeX = Width * .81 - secondSize / 2.0;
                        double visitX = Clamp(first.X - secondSize * .18, 0, Width - secondSize);
                        if (t < 5) { second.X = Ease(homeX, visitX, (t - 2.0) / 3.0); second.Frame = (int)(t * 8) % 4; second.Flip = true; }
                        else if (t < 7) { second.X = visitX; second.Frame = 13; second.Y -= Math.Abs(Math.Sin(t * 4)) * secondSize * .025; }
                        else if (t < 11) { second.X = Ease(visitX, homeX, (t - 7.0) / 4.0); second.Frame = (int)(t * 8) % 4; }
                        else { second.X = homeX + Math.Sin((t - 11.0) * 1.4) * secondSize * .08; second.Frame = 6 + (int)(t * 4) % 2; }
                    }
                    else if (t < 18)
                    {
                        // Scene 2: until 18 s, a drone no wider than 18% of Width or 80% of actor
                        // 1's size swings twice about 65% of Width, ±18%, while rising and falling
                        // once.
                        Subject.Label = "drone"; Subject.Width = Math.Min(Width * .18, secondSize * .8);
                        Subject.Height = Subject.Width * .4427083333;
                        double progress = Clamp((t - 2.0) / 16.0, 0, 1);
                        Subject.X = Width * .65 - Subject.Width / 2.0 + Math.Sin(progress * Math.PI * 4) * Width * .18; Subject.Y = Height - StandHeight(secondSize) - Math.Sin(progress * Math.PI) * Math.Min(Height * .36, secondSize * 1.8);
                        Subject.Angle = Math.Cos(t * 2) * 7;
                        // The drone stays at alpha 0 unless actor 1 is present.
                        Subject.Alpha = Present[1] ? Clamp((t - 2) * 2, 0, 1) * Clamp((18.0 - t) * 2, 0, 1) : 0;
                    }
                    // The camera follows actor 0 in all three scenes, except in scene 0 after 16
                    // s. It fades in over half a second from 2 s.
                    if (Present[0])
                    {
                        if (Scene != 0 || t < 16)
                        {
                            Camera.Label = "camera";
                            Camera.Width = Camera.Height = firstSize * .64;
                            Camera.X = first.X - firstSize * .08;
                            Camera.Y = Height - Camera.Height;
                            Camera.Alpha = Clamp((t - 2) * 2, 0, 1);
                            // In scene 1 with actor 1 present, the camera starts near actor 1's
                            // home and arcs over to actor 0 by 5 s, keeping pace with actor 1's
                            // walk.
                            if (Scene == 1 && Present[1] && t < 5) { Camera.X = Ease(Width * .81 - firstSize * .2, Camera.X, (t - 2.0) / 3.0); Camera.Y -= Math.Sin(Clamp((t - 2.0) / 3.0, 0, 1) * Math.PI) * firstSize * .1; }
                            Camera.X = Clamp(Camera.X, 0, Width - Camera.Width);
                        }
                    }
                    // In the last 2 s the camera fades out and every actor bounces on frames 6 and
                    // 7; in scene 0 this starts at 21 s.
                    if (t >= SceneDuration(Scene) - 2)
                    {
                        Camera.Alpha *= Clamp((SceneDuration(Scene) - t) / 2.0, 0, 1);
                        for (int i = 0; i < 3; i++)
                        { Sprite actor = Actors[i]; actor.Stationary = false; actor.Frame = 6 + (int)(t * 4 + i) % 2; actor.Y -= Math.Abs(Math.Sin(t * 3 + i)) * Sizes[i] * .025; }
                    }
                }
            }
            else if (Scene == 3) { PlayVan(t); }
            else if (Scene == 4) { PlayUfo(t); }
            else if (Scene == 5) { PlayCeiling(t); }
            else { PlayCreature(t); }
            // In every scene, actors are kept within the screen width, no more than their own
            // height above the top and no lower than ground level, with alpha in 0..1.
            for (int i = 0; i < 3; i++)
            {
                Sprite actor = Actors[i];
                actor.X = Clamp(actor.X, 0, Width - actor.Width); actor.Y = Clamp(actor.Y, -actor.Height, Height - StandHeight(actor.Height));
                actor.Alpha = Clamp(actor.Alpha, 0, 1);
            }
            // For scenes 0 to 2, the visible prop's centre is clamped so its rotated bounding box
            // stays on screen; at Angle 90 that box's width equals the prop's height. The van
            // clamps itself, and props in the other scenes may leave the screen.
            if (Scene < 3 && Subject.Alpha > 0)
            {
                double rad = Subject.Angle * Math.PI / 180.0;
                double boundWidth = Math.Abs(Subject.Width * Math.Cos(rad)) + Math.Abs(Subject.Height * Math.Sin(rad));
                double boundHeight = Math.Abs(Subject.Width * Math.Sin(rad)) + Math.Abs(Subject.Height * Math.Cos(rad));
                Subject.X = Clamp(Subject.X + Subject.Width / 2.0, boundWidth / 2.0, Width - boundWidth / 2.0) - Subject.Width / 2.0;
                Subject.Y = Clamp(Subject.Y + Subject.Height / 2.0, boundHeight / 2.0, Height - boundHeight / 2.0) - Subject.Height / 2.0;
            }
        }
    }

    /// <summary>
    /// Supplies the scene order and the timing of the gaps between scenes; the caller passes the
    /// chosen scene to CutsceneDirector.Start.
    /// </summary>
    public sealed class Sequencer
    {
        /// <summary>
        /// Fixed play order of scene numbers.
        /// </summary>
        public static readonly int[] Sequence = { 6, 7, 3, 5, 4, 0, 1, 2 };
        public int index;
        /// <summary>
        /// The first trigger comes after 3 s; each later gap is set to 8 s by Reset.
        /// </summary>
        public double Remaining = 3;
        public double Accumulated;

        /// <summary>
        /// Returns the scene at index, then advances index and wraps to 0 after the eighth entry.
        /// </summary>
        public int Next() { int scene = Sequence[index]; index = (index + 1) % Sequence.Length; return scene; }
        public void Reset() { Remaining = 8; Accumulated = 0; }

        /// <summary>
        /// Counts Remaining down by delta and returns true once it is no longer positive, resetting
        /// for the next gap. If waitLonger is true at that point, it accumulates up to 16 more
        /// seconds before firing; a tick with waitLonger false fires at once. For example, with
        /// delta 0.05 and waitLonger held true, it fires about 320 ticks after Remaining runs out.
        /// Picking the scene is left to a separate Next call.
        /// </summary>
        public bool Tick(double delta, bool waitLonger)
        {
            Remaining -= delta;
            if (Remaining > 0) return false;
            if (waitLonger) { Accumulated += delta; if (Accumulated < 16) return false; }
            Reset();
            return true;
        }
    }
}
