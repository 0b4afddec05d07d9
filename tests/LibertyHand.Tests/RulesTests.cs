/*
 * Calls the mod's rule classes directly, with no running host, to pin down their arithmetic and
 * edge cases. The tests cover key binding conflicts, pointer and wheel input, menu navigation and
 * animation timing, kinetic stress and door choice, and matching detached parts. They also cover
 * winch and tether physics, ped reactions, cable projection, native impulse commands, object grip
 * geometry and ray intersection. Each test builds plain values and calls either one static method
 * or a small stateful object. For the stateful objects the order of calls within a test is part of
 * what is checked. V only shortens Vector3 construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace LibertyHand.Tests
{
    // Direct tests of the mod's internal rule classes (via InternalsVisibleTo).
    public class RulesTests
    {
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        [Fact]
        public void KeyBindingRejectsMouseAndReservedKeysAndClashesOnlyInOverlappingScopes()
        {
            Assert.True(MenuBindingPolicy.IsUsable(Keys.F5));
            // F5 is usable, while Escape is reserved and mouse buttons are refused outright.
            Assert.False(MenuBindingPolicy.IsUsable(Keys.Escape));
            Assert.False(MenuBindingPolicy.IsUsable(Keys.LButton));

            MenuBindingScope global = MenuBindingScope.Global, hand = MenuBindingScope.Hand, freecam = MenuBindingScope.Freecam;
            // Two hand fields share a scope and Winch holds the generic Shift key, while the
            // freecam Boost field holds left Shift specifically; the cases below probe both scope
            // overlap and Shift matching.
            var keys = new Dictionary<string, Keys> { { "Toggle", Keys.F8 }, { "Adjust", Keys.Q }, { "Winch", Keys.ShiftKey }, { "Boost", Keys.LShiftKey } };
            var scopes = new Dictionary<string, MenuBindingScope> { { "Toggle", global }, { "Adjust", hand }, { "Winch", hand }, { "Boost", freecam } };
            // Wraps Conflicts so that it returns the clashing name or null; field X is not in the
            // table, so it stands for a new field being bound.
            Func<Keys, MenuBindingScope, string, string> clash = (key, scope, field) =>
            { string other; return MenuBindingPolicy.Conflicts(key, scope, field, keys, scopes, out other) ? other : null; };
            // Reserved keys are reported with a fixed phrase instead of a field name, and only in
            // the scopes they apply to: W clashes for freecam but not for hand.
            Assert.Equal("freecam movement", clash(Keys.W, freecam, "X"));
            Assert.Null(clash(Keys.W, hand, "X"));
            Assert.Equal("menu navigation", clash(Keys.Return, global, "X"));
            Assert.Null(clash(Keys.Q, freecam, "X"));         // Hand and Freecam never act together
            // Global overlaps the other scopes, so a global key cannot reuse Q from a hand field,
            // and a hand field cannot take the global F8.
            Assert.Equal("Adjust", clash(Keys.Q, global, "X"));
            Assert.Equal("Toggle", clash(Keys.F8, hand, "X"));
            Assert.Null(clash(Keys.F8, global, "Toggle"));    // a key may stay on its own field
            // The generic ShiftKey held by Winch clashes with right Shift in the same scope, and a
            // ShiftKey requested for freecam clashes with Boost's left Shift.
            Assert.Equal("Winch", clash(Keys.RShiftKey, hand, "X"));
            Assert.Equal("Boost", clash(Keys.ShiftKey, freecam, "X"));
            Assert.Null(clash(Keys.RShiftKey, freecam, "X")); // left and right Shift differ
        }

        [Fact]
        public void MenuClickArmsARowAndASecondClickOnTheSameRowActivatesIt()
        {
            var pointer = new HandMenuPointerInput();
            // Press takes the button state, a second argument that is 0 in every call here, and
            // the row under the pointer; it returns true only when the click activates that row.
            pointer.Reset(true);
            Assert.False(pointer.Press(true, 0, 2));  // held down when the menu opened: no click
            pointer.Press(false, 0, 2);
            Assert.False(pointer.Press(true, 0, 2));  // first click arms
            Assert.False(pointer.Press(true, 0, 2));  // still held
            pointer.Press(false, 0, 2);
            Assert.True(pointer.Press(true, 0, 2));   // second click activates
            pointer.Press(false, 0, 3);
            Assert.False(pointer.Press(true, 0, 3));  // another row re-arms
            Assert.Equal(3, pointer.ArmedRow);
            pointer.Press(false, 0, -1);
            Assert.False(pointer.Press(true, 0, -1)); // a click off the rows cancels
            // After the cancel, the next click on row 3 only arms it again.
            pointer.Press(false, 0, 3);
            Assert.False(pointer.Press(true, 0, 3));
        }

        [Fact]
        public void WheelBufferGivesWholeNotchesKeepsTheRemainderAndClampsBursts()
        {
            var wheel = new WheelStepBuffer();
            // Add accumulates a raw delta, and Read returns whole notches of 120 while keeping the
            // remainder for later.
            Func<int, int> notches = delta => { wheel.Add(delta); return wheel.Read(); };
            // 250 gives 2 and leaves 10; 10 + 110 = 120 gives 1; -130 gives -1 and leaves -10; -10
            // - 110 = -120 gives -1.
            Assert.Equal(new[] { 2, 1, -1, -1 }, new[] { notches(250), notches(110), notches(-130), notches(-110) });
            // A burst of 2000 notches comes out at most 1024 per Read, and the next Read returns
            // the remaining 976.
            Assert.Equal(1024, notches(2000 * 120));
            Assert.Equal(976, wheel.Read());
            wheel.Add(100);
            // Reset discards the 100 still pending, so adding 100 again gives no whole notch
            // instead of 200 giving one.
            wheel.Reset();
            Assert.Equal(0, notches(100));
        }

        [Fact]
        public void MenuWrapsRowsAndTabsAndScrollsTheSelectionIntoView()
        {
            var menu = new HandMenuState();
            // Row changes wrap: up from 0 with 5 rows goes to 4, and down from 4 goes back to 0.
            menu.ChangeRow(-1, 5);
            Assert.Equal(4, menu.Row);
            menu.ChangeRow(1, 5);
            Assert.Equal(0, menu.Row);
            menu.Row = 3; menu.Scroll = 2;
            // ChangeTab wraps tab 0 back to 7 of 8 and sets both row and scroll to 0.
            menu.ChangeTab(-1, 8);
            Assert.Equal(new[] { 7, 0, 0 }, new[] { menu.Tab, menu.Row, menu.Scroll });

            // EnsureVisible is called with 8 visible rows out of 20 and moves Scroll only as far
            // as needed to show Row.
            Func<int, int> scrollTo = row => { menu.Row = row; menu.EnsureVisible(8, 20); return menu.Scroll; };
            // Row 12 needs scroll 12 - 8 + 1 = 5, and row 2, above that window, pulls scroll back
            // up to 2.
            Assert.Equal(5, scrollTo(12));
            Assert.Equal(2, scrollTo(2));
            menu.Scroll = 15;
            // Row 25 is clamped to the last row, 19, and scroll 15 comes down to the last full
            // page, 20 - 8 = 12.
            Assert.Equal(12, scrollTo(25));
            Assert.Equal(19, menu.Row);
        }

        [Fact]
        public void MenuStaysVisibleOnlyThroughItsCloseAnimation()
        {
            var menu = new HandMenuState { AnimationDurationMs = 620 };
            menu.BeginOpen(1000);
            // Opening at 1000 with a 620 ms duration reaches full progress at 1620.
            Assert.Equal(1f, menu.VisualProgress(1620));
            menu.BeginClose(2000);
            // After a close at 2000 the menu stays visible for ExitDurationMs, and the end instant
            // itself is no longer visible.
            Assert.True(menu.IsVisible(2000 + menu.ExitDurationMs - 1));
            Assert.False(menu.IsVisible(2000 + menu.ExitDurationMs));
            menu.BeginOpen(3000);
            menu.BeginClose(3000);                    // nothing drawn yet: gone at once
            Assert.False(menu.IsVisible(3000));
            menu.BeginOpen(4000);
            menu.BeginClose(5000);
            menu.BeginOpen(5050);                     // reopening mid-close continues from what is drawn
            Assert.True(menu.VisualProgress(5050) > 0.9f);
            menu.AnimationEnabled = false;
            menu.BeginClose(6000);
            // With animation turned off, closing hides the menu at the same instant.
            Assert.False(menu.IsVisible(6000));
        }

        /// <summary>
        /// Makes active Update calls of 0.05 s for the given time and reports whether any of them
        /// triggered; the 0.001 margin stops float drift from adding an extra step, so 1 s gives 20
        /// updates.
        /// </summary>
        private static bool Pull(KineticStressAccumulator stress, float seconds, float strain, float force = 1f)
        {
            bool triggered = false;
            for (float t = 0f; t < seconds - 0.001f; t += 0.05f) triggered |= stress.Update(true, strain, force, 0.05f);
            return triggered;
        }

        [Fact]
        public void KineticStressCountsSeparatePullsAndTriggersOnceWithEnoughPullsAndImpulse()
        {
            // By the sequence below, three separate pulls are needed before a trigger.
            var stress = new KineticStressAccumulator(3, 0.3f);
            Assert.False(Pull(stress, 1f, 0.9f));     // one long pull is one pull
            Pull(stress, 0.5f, 0.55f);                // between the thresholds: does not re-arm
            Pull(stress, 0.2f, 0.9f);
            Assert.Equal(1, stress.PullCount);
            Pull(stress, 0.15f, 0.2f);                // relaxed long enough: re-armed
            Assert.False(Pull(stress, 0.1f, 0.9f));
            Assert.Equal(2, stress.PullCount);
            Pull(stress, 0.15f, 0.2f);
            // The third separate pull triggers.
            Assert.True(Pull(stress, 0.1f, 0.9f));
            Pull(stress, 0.15f, 0.2f);
            Assert.False(Pull(stress, 0.1f, 0.9f));   // only once

            var weak = new KineticStressAccumulator(1, 0.3f);
            Assert.False(Pull(weak, 0.1f, 0.9f, 0.1f)); // the pull counts but its impulse is too small
            Assert.True(Pull(weak, 3f, 0.9f, 0.1f));    // holding on adds impulse
            Assert.False(weak.Update(false, 0f, 0f, 8f)); // long inactivity resets all progress
            Assert.Equal(0, weak.PullCount);
        }

        /// <summary>
        /// Select returns a door index, or -1 when the grip is not over a door.
        /// </summary>
        private static int Door(float side, float foreAft, float height, int seats) { return KineticDoorGeometry.Select(side, foreAft, height, seats); }

        [Fact]
        public void KineticDoorIsTheHoodTrunkOrSideDoorUnderTheGrip()
        {
            // (side -1 left .. 1 right, fore-aft 0 rear .. 1 front, height 0 .. 1, passenger seats)
            Assert.Equal(4, Door(0f, 0.9f, 0.5f, 3));
            // Centre front gives 4 and centre rear gives 5, the hood and trunk of the test name;
            // on the sides, a left grip ahead of the middle gives 0 and a right grip behind it
            // gives 3.
            Assert.Equal(5, Door(0.3f, 0.1f, 0.5f, 3));
            Assert.Equal(0, Door(-0.9f, 0.6f, 0.5f, 3));
            Assert.Equal(3, Door(0.9f, 0.3f, 0.5f, 3));
            // The same right-rear grip gives 3 with three passenger seats but 1 with only one
            // seat.
            Assert.Equal(1, Door(0.9f, 0.3f, 0.5f, 1));   // two-door car
            Assert.Equal(-1, Door(0.3f, 0.5f, 0.5f, 3));  // middle of the body
            Assert.Equal(-1, Door(-0.9f, 0.5f, 0.95f, 3)); // above the door
            Assert.Equal(-1, Door(0f, 0.9f, 0.15f, 3));   // bumper
        }

        private static DoorDetachAction Detach(float angle, int sinceFirst, int sinceLast, int attempts) { return DoorDetachTiming.Evaluate(angle, sinceFirst, sinceLast, attempts); }

        [Fact]
        public void DoorDetachWaitsForTheDoorToOpenRetriesThenBreaksOrCancels()
        {
            // At 200 ms the door is still given time: the result is Wait even though the angle is
            // 1.
            Assert.Equal(DoorDetachAction.Wait, Detach(1f, 200, 200, 1));
            // At 400 ms the result depends on the angle: -0.5 breaks, while 0 asks for a reopen.
            Assert.Equal(DoorDetachAction.Break, Detach(-0.5f, 400, 400, 1));
            Assert.Equal(DoorDetachAction.Reopen, Detach(0f, 400, 400, 1));
            // A NaN angle is handled like the 0 case and asks for another reopen.
            Assert.Equal(DoorDetachAction.Reopen, Detach(float.NaN, 800, 400, 2));
            Assert.Equal(DoorDetachAction.Wait, Detach(0f, 1200, 400, 3)); // out of attempts
            Assert.Equal(DoorDetachAction.Wait, Detach(0f, 1500, 400, 2)); // no time for a retry
            // By 1800 ms with three attempts, an angle of 1 cancels instead of waiting.
            Assert.Equal(DoorDetachAction.Cancel, Detach(1f, 1800, 400, 3));
        }

        [Fact]
        public void DetachedPartIsTakenOnlyWhenExactlyOneNewNearbyPartMatches()
        {
            // Every candidate built by this helper has model 55; handle 11 is built separately
            // with model 66 and fails the model filter.
            Func<int, float, float, DetachedPartCandidate> part = (id, distance, speed) =>
                new DetachedPartCandidate { Handle = id, Model = 55, DistanceFromComponent = distance, RelativeSpeed = speed };
            var candidates = new List<DetachedPartCandidate>
            {
                part(7, 0.5f, 1f), part(8, 1f, 2f), part(9, 4f, 1f), part(10, 1f, 30f), part(8, 1f, 2f),
                new DetachedPartCandidate { Handle = 11, Model = 66, DistanceFromComponent = 1f }
            };
            var before = new HashSet<int> { 7 };
            int handle;
            // Handle 7 was already there, 9 is beyond 2.75, 10 moves at 30 against the 20 limit
            // and 11 has the wrong model, which leaves 8; it is listed twice and still counts as
            // one part.
            Assert.True(DetachedPartAssociation.TryFindUnique(before, candidates, 55, 2.75f, 20f, out handle));
            Assert.Equal(8, handle);
            candidates.Add(part(12, 2f, 0f));
            // Handle 12 is within both limits, so there are two matches, the search fails, and
            // handle is set to 0.
            Assert.False(DetachedPartAssociation.TryFindUnique(before, candidates, 55, 2.75f, 20f, out handle));
            Assert.Equal(0, handle);
        }

        [Fact]
        public void WinchNeedsModifierAndLinkAndStaysBetweenTheStretchFloorAndMaxLength()
        {
            // step 1 m, minimum 1 m, maximum 20 m, snap stretch 3 m
            Func<bool, bool, int, bool, float, float, TetherWinchAdjustment> adjust = (modifier, link, wheel, invert, length, separation) =>
                TetherWinch.Adjust(modifier, link, wheel, invert, length, 1f, 1f, 20f, separation, 3f);
            Assert.False(adjust(false, true, 1, false, 10f, 10f).Consumed);
            Assert.False(adjust(true, false, 1, false, 10f, 10f).Consumed);
            TetherWinchAdjustment taken = adjust(true, true, 1, false, 10f, 10f);
            Assert.True(taken.Consumed && taken.Changed);
            Assert.Equal(9f, taken.Length);                                    // a positive step takes in
            Assert.Equal(11f, adjust(true, true, 1, true, 10f, 10f).Length);   // inverted lets out
            // Letting out 3 from 19.5 would reach 22.5, which is clamped to the 20 maximum.
            Assert.Equal(20f, adjust(true, true, -3, false, 19.5f, 10f).Length);
            // Taking in 30 from 10 would go below zero, which is clamped to the 1 minimum.
            Assert.Equal(1f, adjust(true, true, 30, false, 10f, 2f).Length);
            // At 12 apart with a 3 stretch, the length may not drop below 12 - 3 + 0.1 = 9.1, so
            // taking in 3 from 10 stops at 9.1.
            Assert.Equal(9.1f, adjust(true, true, 3, false, 10f, 12f).Length, 3); // separation - stretch + 0.1
            // The length 9 is already under the 9.1 floor, so the take-in is consumed but leaves
            // the length unchanged.
            TetherWinchAdjustment held = adjust(true, true, 1, false, 9f, 12f);
            Assert.True(held.Consumed && !held.Changed);
        }

        private static TetherPhysics.Result Tether(float separation, float maximumForce = 10f, float massA = 1f, float massB = 1f)
        {
            // Both bodies start at rest, with B the given separation along X from A; the rest
            // length is 5, and the cases below break at 8.5 but not at 7.
            return TetherPhysics.Solve(V(0, 0, 0), V(0, 0, 0), V(separation, 0, 0), V(0, 0, 0), 5f, 0.02f, 0.1f, 0.1f, maximumForce, 3f, massA, massB);
        }

        [Fact]
        public void TetherPullsStretchedBodiesTogetherLeavesSlackAloneAndSnapsPastMaxStretch()
        {
            Assert.Equal(0f, Tether(4f).ForceOnA.Length()); // slack: the rest length is 5 m
            TetherPhysics.Result taut = Tether(7f);
            Assert.True(taut.UnderTension && !taut.Broken);
            // A stretched tether pulls A toward B along +X, with an equal and opposite force on B.
            Assert.True(taut.ForceOnA.X > 0f);
            Assert.Equal(taut.ForceOnA.X, -taut.ForceOnB.X, 4);
            // With a maximum force of 0.1, the pull is capped at FrameImpulseLimit for that force
            // and the 0.02 step.
            Assert.Equal(TetherPhysics.FrameImpulseLimit(0.1f, 0.02f), Tether(7f, 0.1f).ForceOnA.Length(), 4);
            TetherPhysics.Result heavyA = Tether(7f, 10f, 1500f, 80f);
            // With A at 1500 and B at 80, almost all of the correction falls on the lighter B.
            Assert.True(heavyA.ForceOnA.Length() < heavyA.ForceOnB.Length() * 0.1f); // the light end moves
            Assert.True(Tether(8.5f).Broken);
            // A zero mass on one end gives a broken result.
            Assert.True(Tether(7f, 10f, 0f).Broken);
        }

        [Fact]
        public void TetherNetworkBalancesSharedBodiesAndCapsTheTotalForceOnEachBody()
        {
            var solver = new TetherNetworkSolver();
            var results = new List<TetherPhysics.Result>();
            Func<float, TetherNetworkSolver.Body> body = x => new TetherNetworkSolver.Body { Position = V(x, 0, 0), Mass = 100f };
            Func<int, int, TetherNetworkSolver.Link> link = (a, b) => new TetherNetworkSolver.Link { BodyA = a, BodyB = b, RestLength = 5f };

            // Chain 0 - 1 - 2, both stretched: the ends are pulled in, the middle is balanced; a self-link breaks alone.
            var chain = new List<TetherNetworkSolver.Body> { body(0f), body(7f), body(14f) };
            solver.Solve(chain, new List<TetherNetworkSolver.Link> { link(0, 1), link(1, 2), link(1, 1) }, 0.02f, 0.1f, 0.1f, 10f, 3f, results);
            Assert.True(results[2].Broken);
            // Results follow the order of the links: body 0 is pulled toward +X and body 2 toward
            // -X.
            Assert.True(results[0].ForceOnA.X > 0f && results[1].ForceOnB.X < 0f);
            // Body 1 is stretched equally both ways, so the forces on it from link 0 and from link
            // 1 cancel to zero.
            Assert.Equal(0f, (results[0].ForceOnB + results[1].ForceOnA).Length(), 3);

            // Star: three links pull body 0 the same way; together they stay within the frame limit.
            var star = new List<TetherNetworkSolver.Body> { body(0f), body(7f), body(7.5f), body(8f) };
            // Body 0 is the A end of every link; with a 0.5 maximum force the three pulls together
            // add up to one FrameImpulseLimit, not three.
            solver.Solve(star, new List<TetherNetworkSolver.Link> { link(0, 1), link(0, 2), link(0, 3) }, 0.02f, 1f, 0.1f, 0.5f, 5f, results);
            Vector3 total = results[0].ForceOnA + results[1].ForceOnA + results[2].ForceOnA;
            Assert.Equal(TetherPhysics.FrameImpulseLimit(0.5f, 0.02f), total.X, 3);
        }

        [Fact]
        public void PedReactsToATetherAfterSustainedStrainSoonerAgainstAHeavyVehicle()
        {
            Assert.False(PedTetherReactionGate.AllowsReaction(80f, 5f, true)); // a light prop cannot drag a ped
            Assert.True(PedTetherReactionGate.AllowsReaction(80f, 200f, true));

            var gate = new PedTetherReactionGate();
            // Runs Update for the given number of 0.05 s frames with the remaining arguments
            // fixed, and returns the last result.
            Func<int, float, float, bool, bool> strain = (frames, stretch, impulse, vehicle) =>
            { bool ready = false; for (int i = 0; i < frames; i++) ready = gate.Update(stretch, impulse, 0.05f, 80f, 1500f, false, vehicle); return ready; };
            Assert.False(strain(8, 1.5f, 1.5f, false));
            // Eight taut frames (0.4 s) are not enough, and two more (0.5 s in all) make the ped
            // ready.
            Assert.True(strain(2, 1.5f, 1.5f, false));
            Assert.False(strain(1, 0.5f, 1.5f, false)); // slack again: the timer restarts
            // After one slack frame, eight taut frames fall short again, so the timer started
            // over.
            Assert.False(strain(8, 1.5f, 1.5f, false));
            gate.Reset();
            Assert.False(strain(3, 0.5f, 0.6f, true));  // a heavier vehicle: less strain and a shorter delay
            // Against the vehicle, four frames (0.2 s) are enough.
            Assert.True(strain(1, 0.5f, 0.6f, true));
        }

        [Fact]
        public void CableIsClippedAtTheNearPlaneAndScreenEdgesAndDroppedWhenUnseen()
        {
            PointF a = PointF.Empty, b = PointF.Empty; bool clippedA = false, clippedB = false;
            Func<Vector3, Vector3, bool> project = (from, to) => CableProjection.TryProject(from, to, V(0, 0, 0),
                V(1, 0, 0), V(0, 0, 1), V(0, 1, 0), 1f, 1f, out a, out b, out clippedA, out clippedB);
            // With the camera at the origin looking along +Y, a point straight ahead maps to the
            // screen centre, and (5, 10, 5) lands at (0.75, 0.25), right of and above the centre.
            Assert.True(project(V(0, 10, 0), V(5, 10, 5)));
            Assert.Equal(new PointF(0.5f, 0.5f), a);
            Assert.Equal(new PointF(0.75f, 0.25f), b);
            Assert.False(clippedA || clippedB);
            Assert.True(project(V(20, 10, 0), V(0, 10, 0)) && clippedA && !clippedB); // leaves the screen on the right
            // The clipped end is moved onto the right edge, x 1, at the height of the segment.
            Assert.Equal(new PointF(1f, 0.5f), a);
            Assert.True(project(V(1, -5, 0), V(1, 10, 0))); // starts behind the camera: near plane, then right edge
            Assert.True(clippedA && !clippedB);
            Assert.Equal(1f, a.X, 4);
            Assert.Equal(0.55f, b.X, 4);
            // A segment with both ends behind the camera, or with both ends past the same edge,
            // gives no line.
            Assert.False(project(V(0, -5, 0), V(1, -10, 0)));
            Assert.False(project(V(20, 10, 0), V(30, 10, 5)));
        }

        [Fact]
        public void NativeImpulseIsBuiltOnlyForCorpsesAndObjectsWithARealForce()
        {
            NativeImpulseCommand command;
            Assert.True(NativeImpulsePolicy.TryBuild(NativeImpulseKind.Object, 5, V(0, 0, 3), V(1, 0, 0), out command));
            Assert.Equal("APPLY_FORCE_TO_OBJECT", command.Native);
            // An object gets APPLY_FORCE_TO_OBJECT, and the given offset is kept.
            Assert.Equal(V(1, 0, 0), command.Offset);
            Assert.True(NativeImpulsePolicy.TryBuild(NativeImpulseKind.Corpse, 5, V(0, 0, 3), V(1, 0, 0), out command));
            Assert.Equal("APPLY_FORCE_TO_PED", command.Native);
            // A corpse uses the ped native, and its offset is zeroed.
            Assert.Equal(V(0, 0, 0), command.Offset);
            // A vehicle gets no command here, and an object with zero force is refused.
            Assert.False(NativeImpulsePolicy.TryBuild(NativeImpulseKind.Vehicle, 5, V(0, 0, 3), V(0, 0, 0), out command));
            Assert.False(NativeImpulsePolicy.TryBuild(NativeImpulseKind.Object, 5, V(0, 0, 0), V(0, 0, 0), out command));
        }

        [Fact]
        public void ObjectGripUsesTheRotatedLocalAxesAndLimitsTheTurningMoment()
        {
            Vector3 local;   // an object turned 90 degrees: its X axis points along world +Y
            // The three points after the origin lie one metre along each local axis: X toward
            // world +Y, Y toward world -X and Z up, so a grip 2 m along world +Y and 0.5 m up is
            // local (2, 0, 0.5).
            Assert.True(ObjectGripGeometry.TryGetLocalPoint(V(10, 2, 0.5f), V(10, 0, 0), V(10, 1, 0), V(9, 0, 0), V(10, 0, 1), out local));
            Assert.Equal(V(2, 0, 0.5f), local);
            // An axis point 2 m away instead of 1 is refused, and so, on the next line, is a Y
            // axis that lies along X.
            Assert.False(ObjectGripGeometry.TryGetLocalPoint(V(10, 2, 0), V(10, 0, 0), V(10, 2, 0), V(9, 0, 0), V(10, 0, 1), out local));
            Assert.False(ObjectGripGeometry.TryGetLocalPoint(V(10, 2, 0), V(10, 0, 0), V(10, 1, 0), V(10, 1, 0), V(10, 0, 1), out local));
            // A 1 m lever with a force of 10 gives a moment of 10; with the flag on and a limit of
            // 5, the offset is halved to 0.5, and with the flag off it is zero.
            Assert.Equal(V(0.5f, 0, 0), ObjectGripGeometry.ApplicationOffset(V(1, 0, 0), V(0, 10, 0), true, 1f, 5f));
            Assert.Equal(V(0, 0, 0), ObjectGripGeometry.ApplicationOffset(V(1, 0, 0), V(0, 10, 0), false, 1f, 5f));
        }

        [Fact]
        public void RaysHitTheNearSurfaceOrTheExitFromInsideAndMissBesideOrBehind()
        {
            float distance;
            Vector3 o = V(0, 0, 0), ahead = V(0, 1, 0);
            Assert.True(PhysicsMath.RaySphere(o, ahead, V(0, 10, 0), 1f, out distance));
            // A sphere of radius 1 centred 10 ahead is entered at 10 - 1 = 9.
            Assert.Equal(9f, distance, 4);
            Assert.True(PhysicsMath.RaySphere(o, ahead, V(0, 0.5f, 0), 2f, out distance));
            // From inside a sphere of radius 2 centred 0.5 ahead, the hit is the exit at 0.5 + 2 =
            // 2.5.
            Assert.Equal(2.5f, distance, 4);
            Assert.False(PhysicsMath.RaySphere(o, ahead, V(3, 10, 0), 1f, out distance));

            Assert.True(PhysicsMath.RayAabb(o, V(0.6f, 0.8f, 0), V(2, 2, -1), V(5, 5, 1), out distance));
            // Direction (0.6, 0.8, 0) reaches x = 2 at 3.33 and y = 2 at 2.5; the later entry,
            // 3.33, is the hit, where y = 2.67 lies inside the box.
            Assert.Equal(3.3333f, distance, 3);
            Assert.True(PhysicsMath.RayAabb(V(0, 5, 0), ahead, V(-1, 4, -1), V(1, 6, 1), out distance));
            // Starting at the centre of the box, the ray leaves through y = 6 at distance 1.
            Assert.Equal(1f, distance, 4);
            Assert.False(PhysicsMath.RayAabb(o, ahead, V(2, 4, -1), V(3, 6, 1), out distance));
            // A box beside the ray and a box behind the origin are both misses.
            Assert.False(PhysicsMath.RayAabb(o, ahead, V(-1, -6, -1), V(1, -4, 1), out distance));
        }
    }
}
