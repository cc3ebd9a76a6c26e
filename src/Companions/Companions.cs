/*
 * Simulates one desktop companion that walks, climbs, hangs, runs and falls inside a rectangular
 * area, landing on platforms passed in on each tick. Update drives a timed state machine: each
 * state lasts until StateTimer reaches StateDuration or a position test fires, and SetState resets
 * the timer on every switch. Platforms are matched across ticks only by Handle, so the caller may
 * rebuild the list every frame. GetFrame and IsFlipped read the same state and timer to pick a
 * sprite index and its mirroring.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PortalCompanions;

namespace Companions {
 /// <summary>
 /// Left and Right bound the standable span and Top is the y the feet rest on; Handle ties a span
 /// to its source across rebuilt lists.
 /// </summary>
 public class Platform { public int Left, Right, Top; public IntPtr Handle; public Platform(int left, int right, int top, IntPtr handle) { this.Left = left; this.Right = right; this.Top = top; Handle = handle; } }
 public enum CompanionState { Walk, Idle, Jump, Climb, Hang, Run, Fall, Land, Groom, Sit, Hidden }
 public sealed class Companion {
  /// <summary>
  /// positionX and positionY are the top-left corner of a width by height box; velocities are in
  /// pixels per second, and only the Fall branch integrates them.
  /// </summary>
  public double positionX, positionY, velocityX, velocityY, StateTimer, StateDuration; public int Direction = 1, width, height; public CompanionState State = CompanionState.Fall; public Platform CurrentPlatform;
  public double Speed = 1.0; public Rectangle Area; public int Facing = 1; readonly Random random;
  /// <summary>
  /// Starts just above the area's top in Fall, so the first updates drop it onto a platform;
  /// Math.Max keeps Next's bound at least 1 when the area is narrower than the sprite.
  /// </summary>
  public Companion(int seed, int width, int height, Rectangle area) { random = new Random(seed); this.width = width; this.height = height; Area = area; positionX = area.Left + random.Next(Math.Max(1, area.Width - width)); positionY = area.Top - height; velocityX = 20; velocityY = 10; }
  public void SetState(CompanionState state, double duration) { State = state; this.StateTimer = 0; this.StateDuration = duration; }
  /// <summary>
  /// Jump is only a timed pose: Update moves nothing for it and returns to Walk when the 2.2 s run
  /// out.
  /// </summary>
  public void Jump() { if (State != CompanionState.Hidden && CurrentPlatform != null) this.SetState(CompanionState.Jump, 2.2); }
  /// <summary>
  /// Drifts 22 px/s in the walking direction; a duration of 0 works because the Fall branch never
  /// checks the timer.
  /// </summary>
  public void Drop() { CurrentPlatform = null; velocityY = 0; velocityX = Direction * 22; this.SetState(CompanionState.Fall, 0); }
  public void UpdateArea(Rectangle area) {
   // Clamps the box into the new area and forces a fresh fall, so no platform from the old layout
   // is kept.
   Area = area; positionX = Math.Max(area.Left, Math.Min(positionX, area.Right - width)); positionY = Math.Min(positionY, area.Bottom - height); CurrentPlatform = null; velocityY = 0;
   this.SetState(CompanionState.Fall, 0);
  }
  public void Update(double elapsed, IList<Platform> platforms) {
   // Elapsed is capped at 0.05 s so a stalled frame cannot carry the companion through a platform,
   // then scaled by Speed.
   if (State == CompanionState.Hidden) return; elapsed = Math.Max(0, Math.Min(0.05, elapsed)) * this.Speed; this.StateTimer += elapsed;
   if (CurrentPlatform != null) {
    // The platform is looked up again by Handle in the fresh list, so a moved window carries the
    // companion with it; the box's center must still lie over the span, or it drops.
    Platform current = null; foreach (Platform platform in platforms) if (CurrentPlatform.Handle == platform.Handle && positionX + width * 0.5 >= platform.Left && positionX + width * 0.5 <= platform.Right) { current = platform; break; }
    if (current == null) this.Drop(); else { CurrentPlatform = current; positionY = current.Top - height; }
   }
   if (State == CompanionState.Walk) {
    positionX += Direction * 42 * elapsed;
    // Hitting a side wall starts a climb timed to the height left: 460 px below the top gives
    // 460/46+2 = 12 s, while climbing at 46 px/s reaches the top in about 10 s, leaving slack
    // before the timeout.
    if (positionX <= Area.Left || positionX + width >= Area.Right) { Facing = positionX <= Area.Left ? -1 : 1; positionX = Facing < 0 ? Area.Left : Area.Right - width; CurrentPlatform = null; this.SetState(CompanionState.Climb, Math.Max(2, (positionY - Area.Top) / 46.0 + 2)); return; }
    if (CurrentPlatform == null || positionX + width * 0.5 < CurrentPlatform.Left || positionX + width * 0.5 > CurrentPlatform.Right) { this.Drop(); return; }
    if (this.StateTimer >= this.StateDuration) {
     // Six outcomes: 0 jump pose, 1 groom, 2 a hop with upward velocity, 3 idle, and 4 or 5 turn
     // around and walk on, so turning is twice as likely as any other.
     int choice = random.Next(6);
     if (choice == 0) this.SetState(CompanionState.Jump, 2.4); else if (choice == 1) this.SetState(CompanionState.Groom, 3 + random.NextDouble() * 4);
     else if (choice == 2) { CurrentPlatform = null; velocityX = Direction * 58; velocityY = -85; positionY -= 3; this.SetState(CompanionState.Fall, 0); }
     else if (choice == 3) this.SetState(CompanionState.Idle, 1.8); else { Direction = -Direction; this.SetState(CompanionState.Walk, 4 + random.NextDouble() * 7); }
    }
   } else if (State == CompanionState.Climb) {
    positionX = Facing < 0 ? Area.Left : Area.Right - width; positionY -= 46 * elapsed;
    if (positionY <= Area.Top + 3) { positionY = Area.Top + 3; this.SetState(CompanionState.Hang, 1.8); return; }
    // A climb that times out lets go and leaps away from the wall at 55 px/s.
    if (this.StateTimer >= this.StateDuration) { Direction = -Facing; this.Drop(); velocityX = Direction * 55; }
   } else if (State == CompanionState.Hang) { if (this.StateTimer >= this.StateDuration) { Direction = -Facing; positionX = Math.Max(Area.Left, Math.Min(positionX, Area.Right - width)); this.SetState(CompanionState.Run, 0); } }
   else if (State == CompanionState.Run) {
    // Runs along the top edge at one fourteenth of the free width per second, never slower than 26
    // px/s.
    positionY = Area.Top; positionX += Direction * Math.Max(26, (Area.Width - width) / 14.0) * elapsed;
    if (positionX <= Area.Left || positionX + width >= Area.Right) { positionX = Math.Max(Area.Left, Math.Min(positionX, Area.Right - width)); Direction = positionX <= Area.Left ? 1 : -1; this.Drop(); return; }
   } else if (State == CompanionState.Fall) {
    // Gravity adds 580 px/s² up to a 750 px/s cap; previousBottom keeps the foot position from
    // before this step for the crossing test below.
    double previousBottom = positionY + height; velocityY = Math.Min(750, velocityY + 580 * elapsed); positionX += velocityX * elapsed; positionY += velocityY * elapsed;
    if (positionX < Area.Left) { positionX = Area.Left; velocityX = Math.Abs(velocityX); Direction = 1; }
    if (positionX + width > Area.Right) { positionX = Area.Right - width; velocityX = -Math.Abs(velocityX); Direction = -1; }
    Platform landing = null;
    // Checked only while descending: the center must be over the span and the feet must have
    // crossed its top during this step, with 2 px of tolerance; among several hits the highest
    // (smallest Top) wins.
    if (velocityY >= 0) foreach (Platform candidate in platforms) if (positionX + width * 0.5 >= candidate.Left && positionX + width * 0.5 <= candidate.Right && previousBottom <= candidate.Top + 2 && positionY + height >= candidate.Top) { if (landing == null || candidate.Top < landing.Top) landing = candidate; }
    if (landing != null) { CurrentPlatform = landing; positionY = landing.Top - height; velocityY = velocityX = 0; this.SetState(CompanionState.Land, 0.38); }
    // Falling past the bottom wraps back above the top instead of being lost.
    if (positionY > Area.Bottom + height) { positionY = Area.Top - height; velocityY = 0; }
   } else if (this.StateTimer >= this.StateDuration) {
    // The remaining timed poses end here: Groom and Land settle into a short Sit, and Idle, Jump
    // and Sit resume walking for 4 to 11 s.
    if (State == CompanionState.Groom || State == CompanionState.Land) this.SetState(CompanionState.Sit, 0.35); else this.SetState(CompanionState.Walk, 4 + random.NextDouble() * 7);
   }
  }
  public int GetFrame() { switch (State) {
   case CompanionState.Walk: return (int)(this.StateTimer * 8) % 4;
   case CompanionState.Jump: if (this.StateTimer < 0.25) return 5; return 6 + (int)(this.StateTimer * 4) % 2;
   case CompanionState.Climb: return 8 + (int)(this.StateTimer * 5) % 2;
   case CompanionState.Hang: return 10;
   // Cycles frames 10, 8, 10, 9 at six steps per second.
   case CompanionState.Run: { int s = (int)(this.StateTimer * 6) % 4; return s == 0 || s == 2 ? 10 : s == 1 ? 8 : 9; }
   case CompanionState.Fall: if (this.StateTimer < 0.16) return 15; return 11;
   case CompanionState.Land: return 12;
   case CompanionState.Groom: return 13;
   case CompanionState.Sit: return 14;
   case CompanionState.Hidden: return 11;
   default: return 4; } }
  /// <summary>
  /// In Run the mirroring flips every two steps, inverted relative to Direction; on a wall it
  /// follows Facing, otherwise Direction.
  /// </summary>
  public bool IsFlipped() { if (State == CompanionState.Run) return ((int)(this.StateTimer * 6) % 4 >= 2) != (Direction > 0); if (State == CompanionState.Climb || State == CompanionState.Hang) return Facing < 0; return Direction < 0; }
 }
}
