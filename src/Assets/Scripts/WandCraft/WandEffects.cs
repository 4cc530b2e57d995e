/*
 * Draws every wand visual each frame (bolt trails, impact and muzzle blooms, sparks, the charge
 * glow and the lumos light) into batched WandInk meshes. Event calls (Begin, Release, Contact,
 * Evaporate) only write into fixed ring buffers or tip fields; Frame then starts both batches,
 * draws bolts, draws and ages blooms and sparks, draws the tips, and uploads the batches. The
 * shared ink field picks which batch each draw goes to, and the duel batch is created on the first
 * duel Release.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Belnora.Opening.Wandcraft
{
    internal sealed class WandEffects
    {
        private const float Tau = 6.2831855f;
        /// <summary>
        /// One flash decal at P facing N, with U and V spanning its plane; Phase is a random start
        /// angle for its arcs. A slot with Life 0 (the default) is free.
        /// </summary>
        private struct Bloom
        {
            internal Vector3 P, N, U, V;
            internal WandContactKind Kind;
            internal float Age, Life, Phase;
            internal bool Duel;
        }

        /// <summary>
        /// One spark particle with position P and velocity V; Life 0 marks a free slot, and Star
        /// picks the star shape when stamped.
        /// </summary>
        private struct Ember
        {
            internal Vector3 P, V;
            internal Color Color;
            internal float Age, Life, Size, Gravity;
            internal bool Star, Duel;
        }

        private readonly WandWorkshop shop;
        /// <summary>
        /// normalInk always exists; ink is a cursor that each draw method repoints before stamping,
        /// and duelInk stays null until a duel Release.
        /// </summary>
        private readonly WandInk normalInk; private WandInk ink; private WandInk duelInk;
        private readonly Light lamp;
        /// <summary>
        /// Both arrays are rings: when full, the next write replaces the oldest slot, so the 169th
        /// spark reuses slot 0.
        /// </summary>
        private readonly Ember[] sparks = new Ember[168];
        private readonly Bloom[] blooms = new Bloom[28];
        /// <summary>
        /// The seed must not be zero, since xorshift from zero stays zero forever.
        /// </summary>
        private int nextSpark, nextBloom; private uint seed = 1421975523u;
        private Transform chargeTip, lumosTip;
        private bool wantsLumos;
        /// <summary>
        /// clock wraps at 500 seconds and only drives the lamp pulse; chargeAge counts the charge
        /// glow's lifetime.
        /// </summary>
        private float chargeAge, clock;
        private static readonly Color Honey = new Color(1.12f, 0.52f, 0.11f),
            Butter = new Color(1.24f, 0.82f, 0.32f), White = new Color(1.3f, 1.15f, 0.83f),
            Teal = new Color(0.14f, 0.81f, 0.68f), Mint = new Color(0.52f, 1.15f, 0.89f),
            Dust = new Color(0.82f, 0.56f, 0.31f), DuelAmber = new Color(1f, 0.48f, 0.075f),
            DuelGold = new Color(1f, 0.69f, 0.18f), DuelCopper = new Color(0.93f, 0.27f, 0.1f),
            DuelEmber = new Color(0.61f, 0.14f, 0.065f);

        /// <summary>
        /// The lamp is created disabled and is switched on only by DrawTip while lumos is wanted.
        /// </summary>
        internal WandEffects(WandWorkshop shop) { this.shop = shop; ink = normalInk = new WandInk(shop); lamp = WandWorkshop.Node("Lumos · stationary wand light", shop.Root.transform).AddComponent<Light>(); lamp.type = LightType.Point; lamp.color = new Color(1f, 0.84f, 0.59f); lamp.range = 5f; lamp.intensity = 1.72f; lamp.shadows = LightShadows.None; lamp.renderMode = LightRenderMode.Auto; lamp.enabled = false; }
        /// <summary>
        /// A null tip counts as off. Turning off darkens the lamp at once; turning on waits for the
        /// next Frame to light it.
        /// </summary>
        internal void SetLumos(Transform tip, bool on) { wantsLumos = on && tip != null; lumosTip = wantsLumos ? tip : null; if (!wantsLumos && lamp != null) lamp.enabled = false; }
        /// <summary>
        /// Restarts the charge glow at tip; DrawTip shows it until Release clears it or 0.62
        /// seconds pass.
        /// </summary>
        internal void Begin(Transform tip) { chargeTip = tip; chargeAge = 0f; }
        /// <summary>
        /// xorshift32 step (13, 17, 5) on the shared seed; the low 24 bits over 2^24 give a value
        /// in [0, 1). Every caller draws from the same sequence, so results depend on call order.
        /// </summary>
        private float R() { seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; return (seed & 0xffffff) / 16777216f; }
        private static Color A(Color c, float a) { c.a = a; return c; }
        /// <summary>
        /// Returns a unit vector perpendicular to n, switching reference axis when n is near
        /// vertical so the cross product stays nonzero.
        /// </summary>
        private static Vector3 UnitPlane(Vector3 n) { return Vector3.Cross(n, Mathf.Abs(n.y) > 0.82f ? Vector3.right : Vector3.up).normalized; }
        private void Spark(Vector3 p, Vector3 v, Color c, float life, float radius, float gravity, bool star, bool duel) { sparks[nextSpark] = new Ember { P = p, V = v, Color = c, Life = life, Size = radius, Gravity = gravity, Star = star, Duel = duel }; nextSpark = (nextSpark + 1) % sparks.Length; }
        /// <summary>
        /// A normal shorter than 0.01 falls back to world up, so a zero normal still yields a valid
        /// basis.
        /// </summary>
        private void Mark(Vector3 p, Vector3 normal, WandContactKind kind, float life, bool duel = false) { Vector3 n = normal.sqrMagnitude > 1e-4f ? normal.normalized : Vector3.up, u = UnitPlane(n); blooms[nextBloom] = new Bloom { P = p, N = n, U = u, V = Vector3.Cross(n, u), Kind = kind, Life = life, Phase = R() * Tau, Duel = duel }; nextBloom = (nextBloom + 1) % blooms.Length; }
        /// <summary>
        /// Spreads count sparks evenly around normal, each jittered forward by up to 0.74 of its
        /// slot: with count 7, spark 2 lands between 2/7 and 2.74/7 of a turn. Direction mixes 0.4
        /// to 1.1 in-plane with 0.2 to 0.9 outward; speed, life and size are scaled by 0.45 to
        /// 1.25, 0.68 to 1.23 and 0.7 to 1.4. Sparks 0, 3, 6 and so on are stars.
        /// </summary>
        private void Fan(Vector3 p, Vector3 normal, int count, float speed, float life, float size, float gravity, Color a, Color b, bool duel = false)
        { Vector3 u = UnitPlane(normal), v = Vector3.Cross(normal, u); for (int i = 0; i < count; i++) { float t = Tau * (i + R() * 0.74f) / count; Vector3 d = (u * Mathf.Cos(t) + v * Mathf.Sin(t)) * (0.4f + R() * 0.7f) + normal * (0.2f + R() * 0.7f); Spark(p + normal * 0.014f, d * (speed * (0.45f + R() * 0.8f)), Color.Lerp(a, b, R()), life * (0.68f + R() * 0.55f), size * (0.7f + R() * 0.7f), gravity, i % 3 == 0, duel); } }
        /// <summary>
        /// Clears the charge glow, then leaves a muzzle flash and seven sparks pointing along dir;
        /// the first duel call also builds the duel batch.
        /// </summary>
        internal void Release(Vector3 p, Vector3 dir, bool duel)
        {
            if (duel && duelInk == null) { duelInk = new WandInk(shop, "Harry · duel Spark"); PresnomortMonochrome.KeepColor(duelInk.Renderer); }
            chargeTip = null;
            Mark(p, dir, WandContactKind.Muzzle, 0.19f, duel);
            Fan(p, dir, 7, 0.98f, 0.22f, 0.037f, 0.15f, duel ? DuelAmber : Butter, duel ? DuelGold : White, duel);
        }
        internal void Contact(Vector3 point, Vector3 normal, WandContactKind kind, bool duel)
        {
            // The impact is lifted 0.026 along the normal so the flash sits just off the surface.
            Vector3 n = normal.normalized, p = point + n * 0.026f;
            // Duel hits ignore kind and always leave the copper flash with a heavy, fast-falling
            // burst.
            if (duel)
            {
                Mark(p, n, WandContactKind.DuelCopper, 0.48f, true);
                Fan(p, n, 21, 2.1f, 0.44f, 0.055f, 2.4f, DuelEmber, DuelCopper, true);
                return;
            }
            // Creature hits get the largest burst (19 sparks), Spent the smallest (6); any other
            // kind gets 10 dusty sparks with the strongest gravity.
            if (kind == WandContactKind.Creature)
            { Mark(p, n, kind, 0.57f); Fan(p, n, 19, 1.68f, 0.41f, 0.053f, 1.6f, Butter, Mint); }
            else if (kind == WandContactKind.Spent)
            { Mark(p, n, kind, 0.31f); Fan(p, n, 6, 0.81f, 0.27f, 0.038f, 1.1f, Teal, Dust); }
            else
            { Mark(p, n, kind, 0.28f); Fan(p, n, 10, 1.21f, 0.3f, 0.043f, 2.6f, Dust, Butter); }
        }
        /// <summary>
        /// A small four-spark puff fanned back against dir.
        /// </summary>
        internal void Evaporate(Vector3 p, Vector3 dir, bool duel) => Fan(p, -dir, 4, 0.47f, 0.2f, 0.027f, 0.32f, duel ? DuelAmber : Teal, duel ? DuelGold : Butter, duel);
        internal void Dispose() { if (duelInk != null) PresnomortMonochrome.ForgetColor(duelInk.Renderer); }
        /// <summary>
        /// Resetting slots to default sets Life to 0, which frees them. wantsLumos is kept, so the
        /// lamp returns on the next Frame if still wanted.
        /// </summary>
        internal void Clear()
        { System.Array.Clear(sparks, 0, sparks.Length); System.Array.Clear(blooms, 0, blooms.Length); chargeTip = null; if (lamp != null) lamp.enabled = false; normalInk.Hide(); if (duelInk != null) duelInk.Hide(); }

        /// <summary>
        /// Caps dt at 0.12 so one long frame cannot fling sparks far or skip whole lifetimes. Bolts
        /// are only drawn here, while blooms and sparks are also aged; both batches must be begun
        /// before drawing and ended after.
        /// </summary>
        internal void Frame(WandBolt[] bolts, float elapsed)
        {
            float dt = Mathf.Min(elapsed, 0.12f);
            clock = Mathf.Repeat(clock + dt, 500f);
            normalInk.Begin();
            if (duelInk != null) duelInk.Begin();
            for (int i = 0; i < bolts.Length; i++)
                if (bolts[i].Active) DrawBolt(ref bolts[i]);
            for (int i = 0; i < blooms.Length; i++)
                if (blooms[i].Life > 0f)
                {
                    ink = blooms[i].Duel ? duelInk : normalInk;
                    DrawBloom(ref blooms[i]);
                    blooms[i].Age += dt;
                    // A bloom is freed by resetting it once its age reaches its life.
                    if (blooms[i].Age >= blooms[i].Life)blooms[i] = default;
                }
            for (int i = 0; i < sparks.Length; i++)
                if (sparks[i].Life > 0f)
                {
                    DrawSpark(ref sparks[i], dt);
                }
            // The lumos and charge glows always draw into the normal batch.
            ink = normalInk;
            DrawTip(dt);
            normalInk.End();
            if (duelInk != null) duelInk.End();
        }

        /// <summary>
        /// Builds three ribbons between a tail age and a head age. The head uses EndAge once
        /// finished, so it stops while the tail, 0.12 (indoors) or 0.145 seconds behind the current
        /// age, catches up. Each sampled age becomes a distance through WandPath.Travel, capped at
        /// Distance. Pass 0 is a wide glow, pass 1 a thin core and pass 2 a spiral. After Finish,
        /// alpha fades linearly over Aftertime: 0.075 seconds later, finish is 0.5.
        /// </summary>
        private void DrawBolt(ref WandBolt b)
        {
            ink = b.DuelStyle ? duelInk : normalInk;
            float head = b.Finished ? b.EndAge : b.Age;
            float tail = Mathf.Max(0f, b.Age - (b.Indoors ? 0.120f : 0.145f));
            float passAge = b.Age - b.EndAge, finish = b.Finished ? Mathf.Clamp01(1f - passAge / WandBolt.Aftertime) : 1f;
            // Nothing is drawn once the tail reaches the head, or before the bolt has moved.
            if (tail < head && b.Distance > 1e-3f)
            {
                for (int pass = 0; pass < 3; pass++)
                {
                    ink.StartStrip();
                    // The duel spiral uses 28 segments so its tighter helix stays smooth; every
                    // other pass uses 9.
                    int segments = b.DuelStyle && pass == 2 ? 28 : 9;
                    for (int k = 0; k <= segments; k++)
                    {
                        float t = (float)k / segments, age = Mathf.Lerp(tail, head, t);
                        float s = Mathf.Min(b.Distance, WandPath.Travel(age, b.Predicted, b.Limit));
                        Vector3 p = b.From + b.Dir * s;
                        if (pass == 2)
                        {
                            if (b.DuelStyle) p += DuelHelix(b.Side, b.Up, s, b.Age, b.Serial, t);
                            else
                            {
                                float angle = s * 5.2f - b.Age * 7f + b.Serial;
                                // Spiral radius is zero at both ends because of sin(t·π); at t =
                                // 0.5 it is (0.025 + 0.021) · 1 = 0.046.
                                float width = (0.025f + 0.042f * (1f - t)) * Mathf.Sin(t * Mathf.PI);
                                p += (b.Side * Mathf.Sin(angle) + b.Up * Mathf.Cos(angle)) * width;
                            }
                        }
                        Color c = pass == 2
                            ? Color.Lerp(Teal, Mint, t)
                            : pass == 1 ? Color.Lerp(Butter, White, t) : Color.Lerp(Honey, Butter, t);
                        // Width narrows to 3.5% at the tail and reaches full at the head.
                        float halfWidth = (pass == 0 ? 0.057f : (pass == 1 ? 0.018f : 0.015f)) * Mathf.Lerp(0.035f, 1f, t);
                        if (b.DuelStyle)
                        {
                            c = pass == 2 ? Color.Lerp(DuelAmber, DuelGold, t) : (pass == 1 ? DuelGold : DuelAmber);
                            if (pass == 2) halfWidth = 0.023f * Mathf.Lerp(0.15f, 1f, t);
                        }
                        // Alpha rises as t^0.68, so the tail is transparent; the outer glow is
                        // held to 0.75 and the rest to 0.95.
                        ink.Pair(p, b.Dir, halfWidth, A(c, Mathf.Pow(t, 0.68f) * finish * (pass == 0 ? 0.75f : 0.95f)));
                    }
                }
            }
            // While in flight, the head is four stacked stamps, from a soft halo to a star, with
            // the outer two pulsing ±10%.
            if (!b.Finished)
            {
                Vector3 tip = b.Head;
                float pulse = 1f + 0.10f * Mathf.Sin(b.Age * 46f + b.Serial);
                ink.Stamp(tip, 0.18f * pulse, 0.15f * pulse, A(b.DuelStyle ? DuelAmber : Honey, 0.47f));
                ink.Stamp(tip, 0.108f, 0.100f, A(b.DuelStyle ? DuelGold : Butter, 0.92f));
                ink.Stamp(tip, 0.079f, 0.071f, A(b.DuelStyle ? DuelGold : White, 1f));
                ink.Stamp(tip, 0.14f * pulse, 0.096f, A(b.DuelStyle ? DuelGold : White, 0.85f), true);
                // Past 0.22 units, three motes trail the head by 0.027, 0.054 and 0.081 seconds of
                // travel and circle its path at radii 0.046, 0.057 and 0.068.
                if (b.Distance > 0.22f)
                    for (int i = 1; i <= 3; i++)
                {
                    float start = i * 0.027f, age = Mathf.Max(0f, b.Age - start);
                    float s = Mathf.Min(b.Distance, WandPath.Travel(age, b.Predicted, b.Limit));
                    float a = b.Age * 31f + b.Serial + i * 2.4f, width = 0.035f + 0.011f * i;
                    Vector3 q = b.From + b.Dir * s + width * (b.Side * Mathf.Sin(a) + b.Up * Mathf.Cos(a));
                    ink.Stamp(q, 0.031f, 0.026f, A(b.DuelStyle ? DuelAmber : (i == 2 ? Mint : Butter), 0.76f));
                }
            }
        }

        /// <summary>
        /// Offsets a point around the path by an angle that turns with distance and time; the
        /// radius 0.17·sin(t·π) is zero at both ends and is scaled toward 0.72 near the head.
        /// </summary>
        private static Vector3 DuelHelix(Vector3 side, Vector3 up, float distance, float age, int serial, float t)
        { float a = distance * 9.5f - age * 11f + serial, w = 0.17f * Mathf.Sin(t * Mathf.PI) * Mathf.Lerp(1f, 0.72f, t); return (side * Mathf.Sin(a) + up * Mathf.Cos(a)) * w; }
        /// <summary>
        /// Emits n + 1 pairs around the bloom centre in its U–V plane, from a0 across span radians,
        /// passing each point's tangent as its strip direction.
        /// </summary>
        private void Arc(ref Bloom b, float radius, float a0, float span, float width, Color c, int n)
        { ink.StartStrip(); for (int i = 0; i <= n; i++) { float a = a0 + span * i / n; Vector3 dir = b.U * Mathf.Cos(a) + b.V * Mathf.Sin(a), tan = -b.U * Mathf.Sin(a) + b.V * Mathf.Cos(a); ink.Pair(b.P + dir * radius, tan, width, c); } }
        private void DrawBloom(ref Bloom b)
        {
            // grow = 1 − (1 − t)² eases out: at half life it is already 0.75, while it fades
            // linearly.
            float t = Mathf.Clamp01(b.Age / b.Life), it = 1f - t, grow = 1f - it * it;
            if (b.Kind == WandContactKind.Creature)
            {
                float radius = 0.080f + 0.58f * grow;
                ink.Stamp(b.P, 0.40f * it + 0.09f, 0.39f * it + 0.09f, A(Mint, 0.57f * it * it));
                ink.Stamp(b.P, 0.31f * it, 0.28f * it, A(White, 0.95f * it), true);
                for (int i = 0; i < 4; i++)
                {
                    float a = b.Phase + i * Tau / 4f + t * 0.27f;
                    Arc(ref b, radius, a, 1.18f, 0.0140f + 0.013f * it, A(i % 2 == 0 ? Mint : Butter, it * 0.88f), 9);
                }
                // An inner full circle, swept backward, shows only for the first 68% of the
                // bloom's life.
                if (t < 0.68f) Arc(ref b, radius * 0.65f, b.Phase, -Tau, 0.012f, A(PaleGold(), it * 0.62f), 30);
            }
            else if (b.Kind == WandContactKind.Muzzle)
            {
                ink.Stamp(b.P, 0.32f * it, 0.27f * it, A(b.Duel ? DuelAmber : Honey, 0.57f * it));
                ink.Stamp(b.P, 0.29f * it, 0.24f * it, A(b.Duel ? DuelGold : White, it), true);
                Arc(ref b, 0.0370f + 0.18f * grow, b.Phase, 4.7f, 0.018f * it, A(b.Duel ? DuelGold : Butter, it * 0.82f), 19);
            }
            else if (b.Kind == WandContactKind.DuelCopper)
            {
                float radius = 0.055f + 0.43f * grow;
                ink.Stamp(b.P, 0.27f * it + 0.07f, 0.23f * it + 0.07f, A(DuelEmber, 0.67f * it));
                ink.Stamp(b.P, 0.23f * it, 0.19f * it, A(DuelCopper, it), true);
                for (int i = 0; i < 4; i++) Arc(ref b, radius, b.Phase + i * Tau / 4f, 1.12f, 0.023f * it, A(DuelCopper, it * 0.92f), 10);
            }
            else if (b.Kind == WandContactKind.Stone)
            {
                ink.Stamp(b.P, 0.20f * it + 0.04f, 0.17f * it + 0.04f, A(Dust, 0.64f * it));
                ink.Stamp(b.P, 0.13f * it, 0.11f * it, A(Butter, it), true);
                // Stone gets two short arcs, 2.6 radians apart.
                for (int i = 0; i < 2; i++) Arc(ref b, 0.04f + 0.19f * grow, b.Phase + i * 2.6f, 0.93f, 0.012f * it, A(Dust, it * 0.69f), 6);
            }
            else
            {
                ink.Stamp(b.P, 0.15f * it, 0.13f * it, A(Teal, 0.66f * it));
                Arc(ref b, 0.04f + 0.225f * grow, b.Phase, 4.6f, 0.010f * it, A(Mint, 0.6f * it), 15);
            }
        }
        private static Color PaleGold() { return new Color(1.1f, 0.93f, 0.6f); }
        /// <summary>
        /// Draws first, then advances. Alpha falls linearly from 1 to 0 and the radius shrinks to
        /// 32%. Sparks faster than about 0.81 (squared speed above 0.65) also get a short streak
        /// from a transparent point 0.029 seconds back.
        /// </summary>
        private void DrawSpark(ref Ember s, float dt)
        {
            ink = s.Duel ? duelInk : normalInk;
            float a = 1f - s.Age / s.Life, radius = s.Size * (0.32f + 0.68f * a);
            if (s.V.sqrMagnitude > 0.65f)
            {
                ink.StartStrip();
                ink.Pair(s.P - s.V * 0.029f, s.V, radius * 0.12f, A(s.Color, 0f));
                ink.Pair(s.P, s.V, radius * 0.39f, A(s.Color, a * 0.8f));
            }
            ink.Stamp(s.P, radius, radius * 0.94f, A(s.Color, a), s.Star);
            // Euler step: move, apply drag 1/(1 + 1.7·dt), then pull y down by gravity; the slot
            // is freed at end of life.
            s.P += s.V * dt; s.V *= 1f / (1f + 1.7f * dt); s.V.y -= s.Gravity * dt; s.Age += dt;
            if (s.Age >= s.Life) s = default;
        }
        private void DrawTip(float dt)
        {
            // The lamp is lit only while lumos is wanted and its tip has a finite position; its
            // intensity and glow pulse ±6.5%.
            bool lit = wantsLumos && lumosTip != null && WandWorkshop.Finite(lumosTip.position);
            if (lamp.enabled != lit) lamp.enabled = lit;
            if (lit)
            {
                Vector3 p = lumosTip.position;
                float pulse = 1f + 0.065f * Mathf.Sin(clock * 3.4f);
                lamp.transform.position = p; lamp.intensity = 1.72f * pulse;
                ink.Stamp(p, 0.153f * pulse, 0.153f * pulse, A(Butter, 0.49f));
                ink.Stamp(p, 0.067f, 0.067f, A(White, 0.97f));
                ink.Stamp(p, 0.103f, 0.091f, A(White, 0.74f), true);
            }
            if (chargeTip == null) return;
            // A tip with a non-finite position, or a glow older than 0.62 seconds, ends the
            // charge.
            if (!WandWorkshop.Finite(chargeTip.position) || chargeAge > 0.62f) { chargeTip = null; return; }
            // gather rises from 0 to 1 over 0.3 seconds; hold stays 1 until 0.37 and then falls to
            // 0 at 0.62. At age 0.15: gather 0.5, hold 1, fade 0.7, and the motes orbit at radius
            // 0.1.
            float gather = Mathf.Clamp01(chargeAge / 0.300f), hold = 1f - Mathf.Clamp01((chargeAge - 0.370f) / 0.250f);
            Vector3 p0 = chargeTip.position; float fade = (0.4f + 0.6f * gather) * hold;
            ink.Stamp(p0, 0.086f + 0.105f * gather, 0.086f + 0.105f * gather, A(Butter, 0.44f * fade));
            ink.Stamp(p0, 0.074f, 0.067f, A(White, fade), true);
            for (int i = 0; i < 6; i++)
            {
                float a = i * Tau / 6f + chargeAge * (6f + i * 0.230f), radius = 0.13f * (1f - gather) + 0.035f;
                // Six motes spiral inward from radius 0.165 to 0.035 in the tip's right–up plane,
                // wobbling slightly along its forward axis.
                Vector3 p = p0 + (chargeTip.right * Mathf.Cos(a) + chargeTip.up * Mathf.Sin(a)) * radius + chargeTip.forward * (0.02f * Mathf.Sin(a * 2f));
                ink.Stamp(p, 0.034f, 0.028f, A(i % 3 == 0 ? Mint : Butter, hold * 0.83f), i % 2 == 0);
            }
            // The age advances after drawing, so the first frame draws at age 0.
            chargeAge += dt;
        }
    }

    /// <summary>
    /// Collects stamps and strips into lists between Begin and End, then uploads them as one
    /// dynamic mesh. The normal channel carries each vertex's direction, uv0 holds (u, v, shape)
    /// with shape 0 for a round stamp, 2 for a star and 1 for a strip, and uv1 holds signed corner
    /// offsets, so all four corners of a stamp share one position.
    /// </summary>
    internal sealed class WandInk
    {
        private readonly Mesh mesh; private readonly MeshRenderer renderer;
        internal Renderer Renderer { get { return renderer; } }
        private readonly List<Vector3> positions = new List<Vector3>(4096), tangents = new List<Vector3>(4096), uv = new List<Vector3>(4096);
        private readonly List<Vector2> extent = new List<Vector2>(4096);
        private readonly List<Color> colors = new List<Color>(4096);
        private readonly List<int> indices = new List<int>(8192);
        /// <summary>
        /// last is the first vertex of the previous pair in the current strip, or -1 to start a new
        /// one.
        /// </summary>
        private int last = -1; private Bounds bounds;
        internal WandInk(WandWorkshop shop, string name = "Moving light · bolts, ribbons & embers") { GameObject o = WandWorkshop.Node(name, shop.Root.transform); mesh = shop.Mesh("Living ink batch"); mesh.MarkDynamic(); o.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = o.AddComponent<MeshRenderer>(); renderer.sharedMaterial = shop.Ink; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; renderer.enabled = false; }
        internal void Begin() { positions.Clear(); tangents.Clear(); uv.Clear(); extent.Clear(); colors.Clear(); indices.Clear(); last = -1; }
        /// <summary>
        /// The first point of each frame resets the bounds; later points grow them.
        /// </summary>
        private void Bound(Vector3 p) { if (positions.Count == 0) bounds = new Bounds(p, Vector3.zero); else bounds.Encapsulate(p); }
        private void V(Vector3 p, Vector3 dir, float u, float v, float shape, float dx, float dy, Color color) { positions.Add(p); tangents.Add(dir); uv.Add(new Vector3(u, v, shape)); extent.Add(new Vector2(dx, dy)); colors.Add(color); }
        private void Quad(int a, int b, int c, int d) { indices.Add(a); indices.Add(b); indices.Add(c); indices.Add(a); indices.Add(c); indices.Add(d); }
        /// <summary>
        /// Stamps that are almost transparent or have no size are dropped before any vertex is
        /// added.
        /// </summary>
        internal void Stamp(Vector3 p, float w, float h, Color c, bool star = false)
        { if (c.a <= 0.002f || w <= 1e-4f || h <= 1e-4f) return; Bound(p); int i = positions.Count; float shape = star ? 2f : 0f; V(p, Vector3.up, 0, 0, shape, -w, -h, c); V(p, Vector3.up, 0, 1, shape, -w, h, c); V(p, Vector3.up, 1, 1, shape, w, h, c); V(p, Vector3.up, 1, 0, shape, w, -h, c); Quad(i, i + 1, i + 2, i + 3); }
        internal void StartStrip() { last = -1; }
        /// <summary>
        /// Adds two vertices at p with offsets −width and +width and joins them to the previous
        /// pair with a quad. Without StartStrip, a new ribbon would join onto the last one.
        /// </summary>
        internal void Pair(Vector3 p, Vector3 dir, float width, Color c)
        { Bound(p); int i = positions.Count; V(p, dir, 0.5f, 0, 1, -width, 0, c); V(p, dir, 0.5f, 1, 1, width, 0, c); if (last >= 0) Quad(last, last + 1, i + 1, i); last = i; }
        /// <summary>
        /// An empty frame only hides the renderer and leaves the old mesh untouched.
        /// </summary>
        internal void End()
        { if (indices.Count == 0) { renderer.enabled = false; return; }
          // Bounds are computed by hand (SetTriangles is told not to calculate them) and grown by
          // 2 in size, 1 each side, because corner offsets live in uv1, not in the positions.
          mesh.Clear(false); mesh.SetVertices(positions); mesh.SetNormals(tangents); mesh.SetColors(colors); mesh.SetUVs(0, uv); mesh.SetUVs(1, extent); mesh.SetTriangles(indices, 0, false); bounds.Expand(2f); mesh.bounds = bounds; renderer.enabled = true; }
        internal void Hide() { if (renderer != null) renderer.enabled = false; }
    }
}
