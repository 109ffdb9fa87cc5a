/*
 * Holds the game-independent rules of the mod: bird sprint and jump input tracking, bird flight
 * speed math, a flight energy meter that is saved between sessions, timed animal form records, and
 * parsing of command durations and quoted arguments. The two structs remember the previous frame's
 * key state, so their Update methods must run once per frame with the current inputs. The flight
 * helpers are stateless. They turn NaN, infinite or negative input into safe speeds instead of
 * passing it on. Energy is stored as an invariant-culture string, so it reloads the same way under
 * any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace AdminAnimals.Core
{
    /// <summary>
    /// Sprint works in hold mode or toggle mode. In toggle mode, each new press flips the sprint
    /// state.
    /// </summary>
    public struct BirdSprint
    {
        private bool held;
        private bool sprinting;
        private bool toggleMode;

        public bool Update(bool pressed, bool toggle, bool canInput)
        {
            // While input is blocked, the key state is still recorded. A key held through the
            // block therefore does not count as a fresh press afterwards. Sprint is also cleared.
            if (!canInput) { held = pressed; sprinting = false; toggleMode = toggle; return false; }
            // Switching between hold and toggle mode drops sprint, so a toggled-on sprint does not
            // carry into the other mode.
            if (toggleMode != toggle) sprinting = false;
            // Example in toggle mode: presses false, true, true, false, true give sprinting false,
            // true, true, true, false.
            if (toggle) { if (pressed && !held) sprinting = !sprinting; }
            else sprinting = pressed;
            held = pressed; toggleMode = toggle;
            return sprinting;
        }
    }

    public struct BirdJump
    {
        private bool keyboardHeld;
        private bool confirmationHeld;

        /// <summary>
        /// Arm records whether a confirmation button is already down. The native edge from that
        /// same press is then ignored until a frame reports the gamepad as not held.
        /// </summary>
        public void Arm(bool heldConfirmation) { keyboardHeld = false; confirmationHeld = heldConfirmation; }
        public bool Update(bool keyboard, bool gamepad, bool nativeEdge, bool canInput)
        {
            if (!gamepad) confirmationHeld = false;
            // The keyboard counts only on a rising edge against last frame's state. nativeEdge is
            // already an edge but is suppressed while confirmationHeld is set. keyboardHeld is
            // updated even when canInput is false.
            var pressed = canInput && ((keyboard && !keyboardHeld) || (nativeEdge && !confirmationHeld));
            keyboardHeld = keyboard;
            return pressed;
        }
    }

    public static class BirdFlight
    {
        public const float NominalSpeed = 12f;
        public const float TakeoffSpeed = 4f;
        public const float MaximumSpeed = 22f;
        public const float SprintMultiplier = 1.5f;
        public const float PitchSpeedAdjustment = 0.25f;
        public const float Acceleration = 10f;
        public const float Deceleration = 4f;
        public const float TurnDegrees = 100f;
        public const float Skin = 0.04f;

        public static float Pitch(float lookY)
        {
            // Clamping to ±0.64 before Asin limits pitch to about ±0.694 radians, roughly ±39.8
            // degrees.
            return (float)Math.Asin(Math.Max(-0.64f, Math.Min(0.64f, lookY)));
        }

        public static bool CanLand(float airborneFor, bool contact, float verticalHeading, bool landing)
        {
            // Landing needs more than 0.45 s airborne and ground contact. It also needs either an
            // explicit landing request or a heading below 0.12, so a steep climb past a surface
            // does not land.
            return airborneFor > 0.45f && contact && (landing || verticalHeading < 0.12f);
        }

        private static bool Finite(float value)
        {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }

        private static float BoundedSpeed(float speed)
        {
            // Non-finite speeds collapse to 0 instead of being clamped to a bound.
            if (!Finite(speed)) return 0f;
            return Math.Max(0f, Math.Min(MaximumSpeed, speed));
        }

        public static float TargetSpeed(float verticalHeading, bool sprint)
        {
            // Heading is normalised by the same 0.64 pitch bound. Examples: level gives 12; full
            // climb (0.64) gives 12 × 0.75 = 9; full dive gives 15; a sprinting dive gives 22.5,
            // which is clamped to 22.
            var elevation = Finite(verticalHeading)
                ? Math.Max(-1f, Math.Min(1f, verticalHeading / 0.64f))
                : 0f;
            return BoundedSpeed(
                NominalSpeed * (sprint ? SprintMultiplier : 1f) *
                (1f - PitchSpeedAdjustment * elevation));
        }

        public static float StepSpeed(float current, float verticalHeading, bool sprint, float dt)
        {
            current = BoundedSpeed(current);
            // An invalid or non-positive dt leaves the bounded speed unchanged.
            if (!Finite(dt) || dt <= 0f) return current;
            var target = TargetSpeed(verticalHeading, sprint);
            // Speeding up uses the faster rate, and the result never overshoots the target.
            // Example: from 10 toward 18 with dt 0.1 gives 11; from 18 toward 12 with dt 0.1 gives
            // 17.6.
            var rate = (target > current ? Acceleration : Deceleration) * dt;
            return target > current
                ? Math.Min(target, current + rate)
                : Math.Max(target, current - rate);
        }

        public static float SweptSpeed(float speed, float dt, float? obstacleDistance)
        {
            speed = BoundedSpeed(speed);
            // Unlike StepSpeed, a bad dt yields 0 here, so no movement happens that step.
            if (dt <= 0f || !Finite(dt)) return 0f;
            if (obstacleDistance == null) return speed;
            if (float.IsNaN(obstacleDistance.Value)) return 0f;
            // The speed is capped so one step stops Skin short of the obstacle. Example: distance
            // 1.04 and dt 0.1 allow at most 10. A distance inside Skin gives 0.
            return Math.Max(0f, Math.Min(speed, (obstacleDistance.Value - Skin) / dt));
        }
    }

    /// <summary>Tagged forced-bird energy. It is independent of every HearthBird save key.</summary>
    public sealed class FlightEnergy
    {
        public const string SaveKey = "AdminAnimals.flightEnergy";
        public const double Maximum = 100.0;
        /// <summary>
        /// Drain empties a full meter in 15 s at multiplier 1. Recharge fills an empty one in 60 s.
        /// </summary>
        public const double Drain = Maximum / 15.0;
        public const double Recharge = Maximum / 60.0;
        public const double SprintDrainMultiplier = 1.15;

        public static string ReadSave(IDictionary<string, string> data)
        {
            return data.TryGetValue(SaveKey, out var value) ? value : null;
        }

        public double Value { get; private set; } = Maximum;

        public FlightEnergy(string saved = null)
        {
            // Null, unparseable or non-finite saves keep the full default. Parsed values are
            // clamped to 0..100.
            if (double.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !double.IsNaN(value) && !double.IsInfinity(value))
                Value = Math.Max(0.0, Math.Min(Maximum, value));
        }

        public void Step(double dt, bool flying, bool sprinting, double drainMultiplier = 0.2)
        {
            if (dt <= 0.0 || double.IsNaN(dt) || double.IsInfinity(dt)) return;
            // Multipliers outside (0, 1] fall back to 0.2.
            if (double.IsNaN(drainMultiplier) || double.IsInfinity(drainMultiplier) || drainMultiplier <= 0.0 || drainMultiplier > 1.0) drainMultiplier = 0.2;
            // Example with multiplier 0.2: normal flight drains about 1.333 per second (a full
            // meter lasts 75 s), and sprinting drains about 1.533 per second. Not flying recharges
            // about 1.667 per second.
            Value = Math.Max(0.0, Math.Min(Maximum, Value + dt * (flying ? -Drain * drainMultiplier * (sprinting ? SprintDrainMultiplier : 1.0) : Recharge)));
            // Near-bound values snap to exactly 0 or Maximum. ForcedEnergy compares against those
            // exact values to allow flight and to hide the bar.
            if (Value < 0.00001) Value = 0.0;
            if (Maximum - Value < 0.00001) Value = Maximum;
        }
        /// <summary>
        /// The round-trip format reloads to the identical double.
        /// </summary>
        public string Save() => Value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Animal form state. Expiry is UTC; zero means indefinite.</summary>
    public sealed class FormRecord
    {
        public string Account;
        public string Animal;
        public bool Tools;
        public long ExpiresUtcTicks;
        /// <summary>
        /// ExpiresUtcTicks is in 100 ns ticks. Zero never expires; any other value expires once now
        /// reaches it.
        /// </summary>
        public bool Expired(long now) => ExpiresUtcTicks != 0 && ExpiresUtcTicks <= now;
    }

    public static class Rules
    {
        public static bool Duration(string text, out double seconds)
        {
            seconds = 0;
            // Null text is accepted as 0 seconds, and Expiry turns that into indefinite. Otherwise
            // the value must be finite and between 0 and 31,536,000 seconds (365 days).
            return text == null || (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && !double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds >= 0 && seconds <= 31_536_000.0);
        }

        /// <summary>
        /// Example: 60 s adds 600,000,000 ticks. An overflowing sum throws OverflowException.
        /// </summary>
        public static long Expiry(long now, double seconds) => seconds == 0 ? 0 : checked(now + (long)(seconds * 10_000_000.0));

        /// <summary>Double quotes group a token without becoming part of it.</summary>
        public static string[] Tokens(string text)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            var any = false;
            // Null text yields no tokens.
            foreach (char c in text ?? "")
            {
                // A quote marks the token as started, so "" produces an empty token. A quote
                // inside a word joins it: ab"c d" gives abc d.
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) { words.Add(current.ToString()); current.Clear(); any = false; }
                    continue;
                }
                current.Append(c); any = true;
            }
            // An unbalanced quote throws instead of returning a partial token.
            if (quoted) throw new ArgumentException("Close the quote around the player name.");
            if (any) words.Add(current.ToString());
            return words.ToArray();
        }
    }
}
