/*
 * Holds the timing and rules for a yard fight: a repeating beat schedule, shield block and parry,
 * a spark bonus after a returned shot, and geometric hit tests. Step counts down and emits beats.
 * A volley runs VolleyStart, First, Second and Third, and while late is true, one fissure warning
 * and rupture are inserted before a volley. ReturnLanded opens an exposure window, and BeginSpark,
 * ReleaseSpark and BossSpark must then run in that order with matching shot counts to double one
 * hit.
 */
using System;
using UnityEngine;

internal sealed class PresnomortYardDuel {
	internal const float ParrySeconds = .18f;
	internal const float ExposureSeconds = 2.1f;
	internal const float SparkBoost = 2f;
	internal const float FissureSeconds = 1.05f;
	internal const float FissureHalfWidth = .87f;
	bool shieldHeld;
	float shieldPressed = float.NegativeInfinity;
	float exposedUntil, untilNext = 3;
	int requestedSpark, eligibleSpark;
	YardBeat next = YardBeat.VolleyStart;
	bool fissureDone;

	internal bool BetweenPatterns { get { return next == YardBeat.VolleyStart && !fissureDone; } }
	internal bool PreparingBolt { get { return next == YardBeat.First || next == YardBeat.Second || next == YardBeat.Third; } }
	internal float FissureTimeLeft { get { return next == YardBeat.FissureRupture ? Math.Max(0, untilNext) : -1; } }
	internal static float FissureDamage(float along, float across, float height, float length, bool rolling) {
		// The negated comparisons make NaN inputs deal 0. Example: along 2, length 3, across 0.5,
		// height 0.2, not rolling gives 16.
		return rolling || !(along >= 0 && along <= length) || !(Math.Abs(across) < FissureHalfWidth) || !(Math.Abs(height) < .85f) ? 0 : 16;
	}
	/// <summary>
	/// offsetSquared is the squared distance to the sphere centre and along is its projection on
	/// the ray. A start inside the sphere gives 0, and a miss or a sphere behind gives infinity.
	/// Example: centre 5 ahead with radius 1 gives touch 24, inside 1 and a result of 4.
	/// </summary>
	internal static float ContactDistance(float along, float offsetSquared, float radius) {
		float touch = offsetSquared - radius * radius;
		if (touch <= 0) { return 0; }
		float inside = along * along - touch;
		return along > 0 && inside >= 0 ? Math.Max(0, along - (float)Math.Sqrt(inside)) : float.PositiveInfinity;
	}

	internal static bool BeforeObstruction(float contact, float travel, float obstruction) { return contact <= travel && contact < obstruction; }

	internal float ExposureLeft(float now) { return Math.Max(0, exposedUntil - now); }
	internal void ReturnLanded(float now) { exposedUntil = now + ExposureSeconds; requestedSpark = eligibleSpark = 0; }
	internal void BeginSpark(float now, int fired) { if (ExposureLeft(now) > 0) { requestedSpark = fired + 1; } }
	internal void ReleaseSpark(int fired, int resolved) {
		if (requestedSpark == 0 || fired < requestedSpark) { return; }
		// Example: BeginSpark with fired 4 requests 5, and releasing fired 5 with resolved 4 makes
		// shot 5 eligible. A skipped or unresolved shot cancels the spark.
		eligibleSpark = fired == requestedSpark && resolved == fired - 1 ? fired : 0;
		requestedSpark = 0;
	}
	internal float BossSpark(float amount, float now, int fired) {
		if (eligibleSpark == 0 || eligibleSpark != fired || ExposureLeft(now) <= 0) { return amount; }
		// Both the spark and the exposure are consumed, so there is one boost per return.
		eligibleSpark = 0; exposedUntil = 0;
		return amount * SparkBoost;
	}
	/// <summary>
	/// The press time is recorded only on the change from released to held, so holding the shield
	/// cannot re-arm a parry.
	/// </summary>
	internal void ReadShield(bool held, float now) { if (held && !shieldHeld) { shieldPressed = now; } shieldHeld = held; }
	internal YardContact Incoming(int index, float now, bool shield, bool rolling) {
		// Only beat index 3 can be reflected, and only within 0.18 s after the press.
		return rolling ? YardContact.Avoid : !shield ? YardContact.Hurt :
			index == 3 && now - shieldPressed >= 0 && now - shieldPressed <= ParrySeconds ? YardContact.Reflect : YardContact.Block;
	}

	internal YardBeat Step(float dt, bool late) {
		// Adding to the remainder keeps any overshoot, so the schedule does not drift. The first
		// beat comes after the initial 3 s.
		untilNext -= dt;
		if (untilNext > 0) { return YardBeat.None; }
		YardBeat beat = next;
		// fissureDone is set after a rupture and cleared after Third, so at most one fissure comes
		// before each volley.
		if (beat == YardBeat.VolleyStart && late && !fissureDone) { beat = YardBeat.FissureWarning; }
		switch (beat) {
			case YardBeat.FissureWarning: next = YardBeat.FissureRupture; untilNext += FissureSeconds; break;
			case YardBeat.FissureRupture: next = YardBeat.VolleyStart; fissureDone = true; untilNext += .23f; break;
			case YardBeat.VolleyStart: next = YardBeat.First; untilNext += .30f; break;
			case YardBeat.First: next = YardBeat.Second; untilNext += .51f; break;
			case YardBeat.Second: next = YardBeat.Third; untilNext += .62f; break;
			case YardBeat.Third: next = YardBeat.VolleyStart; fissureDone = false; untilNext += 1.75f; break;
		}
		return beat;
	}
}
