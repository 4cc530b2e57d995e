/*
 * Builds and plays the opening's sound. The constructor synthesizes two five-second ambience loops
 * and two one-second one-shots from a seeded generator, starts the outdoor loop and prepares a dry
 * dialogue source. At swaps the ambience loop and records whether the player is in the hall;
 * FootPlant passes that flag and the FootPlayed event on to the foot foley. Say first stops any
 * line in progress, then plays a baked clip looked up by speaker and text, or on macOS pipes the
 * text to the system speech command. Toggle flips the voice setting and saves it to PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

// Opening soundscape: outdoor wind and hall hum loops, footsteps, a brass
// chime and a wind stroke, and the dialogue voice.
public sealed class OpeningSound {
	/// <summary>
	/// space loops the ambience, tones plays the one-shot chimes, and dialogue carries voice lines;
	/// all three are components on one holder object.
	/// </summary>
	readonly AudioSource space, tones, dialogue;
	readonly AudioClip outdoors, indoors, bell, wing;
	readonly OpeningFootFoley feet;
	/// <summary>
	/// Set by At and passed to every foot plant.
	/// </summary>
	bool hall;
	public event Action<AudioClip, float, float, int> FootPlayed;
	// Baked per-line voice clips, keyed by speaker and line text.
	[System.Serializable] sealed class VoiceEntry { public string who, text, clip; }
	[System.Serializable] sealed class VoiceBook { public VoiceEntry[] entries; }
	/// <summary>
	/// Maps speaker plus newline plus line text to a clip name under the campaign voice folder; the
	/// comparison is ordinal, so keys must match exactly.
	/// </summary>
	readonly Dictionary<string, string> baked =
		new Dictionary<string, string>(StringComparer.Ordinal);
	readonly string voicePref;
	/// <summary>
	/// Only true in proof mode when the process was started with the voice-proof argument; it logs
	/// each baked playback and keeps Toggle from writing PlayerPrefs.
	/// </summary>
	readonly bool voiceProof;
	/// <summary>
	/// The running speech process for the current line, or null; StopVoice kills, disposes and
	/// clears it.
	/// </summary>
	Process speech;
	public bool VoiceOn;
	/// <summary>
	/// True for campaign or proof runs; it keeps VoiceOn false and makes Say and Toggle return at
	/// once.
	/// </summary>
	bool quiet;
	/// <summary>
	/// With a fixed seed, the synthesized noise, and so every generated clip, is identical on each
	/// run.
	/// </summary>
	readonly System.Random rng = new System.Random(76);
	public OpeningSound(Transform root, bool proof) {
		bool campaign = OpeningPlay.IsCampaignEdition;
		voicePref = campaign ? "Campaign.DialogueVoice" :
			"Opening01.LocalSpeech";
		voiceProof = proof && System.Array.IndexOf(
			Environment.GetCommandLineArgs(),
			"-opening-voice-proof") >= 0;
		quiet = campaign || proof;
		// Voice starts on only when not quiet and the stored preference is exactly 1; a missing
		// key reads as 0.
		VoiceOn = !quiet && UnityEngine.PlayerPrefs.GetInt(
			voicePref, 0) == 1;
		GameObject holder = new GameObject(
			"Ветер, шаги и отзвук зала");
		holder.transform.SetParent(root, false);
		space = holder.AddComponent<AudioSource>();
		space.loop = true;
		space.volume = .095f;
		tones = holder.AddComponent<AudioSource>();
		tones.volume = .32f;
		feet = new OpeningFootFoley(holder);
		dialogue = holder.AddComponent<AudioSource>();
		dialogue.playOnAwake = false;
		dialogue.spatialBlend = 0;
		dialogue.volume = .93f;
		if (campaign) {
			TextAsset book = Resources.Load<TextAsset>(
				"Opening/VoiceCampaign/Index");
			if (book) {
				foreach (VoiceEntry entry in JsonUtility.FromJson<VoiceBook>(
					book.text).entries) {
					// Dictionary.Add throws on a repeated speaker and text pair, so the index must
					// list each line once.
					baked.Add(entry.who + "\n" + entry.text, entry.clip);
				}
			}
		}
		outdoors = Ambient(false);
		indoors = Ambient(true);
		// Ambient consumes 110250 draws per clip, so after these discards the wing noise starts
		// 12400 values past the 220500 used above; reordering these calls changes the clips.
		for (int discard = 0; discard < 12400; discard++)
			rng.NextDouble();
		bell = Chime(false);
		wing = Chime(true);
		space.clip = outdoors;
		space.Play();
	}
	/// <summary>
	/// Calls gen once per index in ascending order, so closures may carry state between samples. It
	/// clamps each sample to ±0.92 and uploads a mono clip at 22050 Hz.
	/// </summary>
	AudioClip Clip(string n, int count, Func<int, float> gen) {
		float[] s = new float[count];
		for (int i = 0; i < count; i++)
			s[i] = UnityEngine.Mathf.Clamp(gen(i), -.92f, .92f);
		AudioClip c = AudioClip.Create(n, count, 1, 22050, false);
		c.SetData(s, 0); return c;
	}
	/// <summary>
	/// Sine of a phase given in cycles, so S(t * 110) is a 110 Hz tone at t seconds.
	/// </summary>
	float S(float cycles) {
		return UnityEngine.Mathf.Sin(2 * UnityEngine.Mathf.PI * cycles);
	}
	float noise() { return (float)(rng.NextDouble() * 2 - 1); }
	/// <summary>
	/// live is one-pole low-passed noise and dead a far slower low pass of live. The room mix is
	/// two quiet tones plus live; the outdoor mix swells dead and live with a 0.6 Hz gust and adds
	/// a short rising whistle centred at 2.11 s.
	/// </summary>
	AudioClip Ambient(bool room) {
		float live = 0, dead = 0;
		return Clip(room ? "Своды • тихий гул" : "Ветер над обрывом",
			110250, i => {
				float t = i / 22050f;
				// The envelope ramps over the first and last 1/7 s; at t = 0.07 s it is 0.49, and
				// it holds 1 from about 0.143 s to 4.857 s, so the loop seam is silent.
				float env = UnityEngine.Mathf.Clamp01(
					UnityEngine.Mathf.Min(t, 5 - t) * 7);
				live = .963f * live + .037f * noise();
				dead = .994f * dead + .006f * live;
				return env * (room
					? .027f * S(t * 110) + .022f * S(t * 164.8f +
						.15f * S(t * .2f)) + .07f * live
					: (.85f + .23f * S(t * .6f)) * (2.9f * dead +
						.4f * live) + .018f * S(460 * t + 119 * t * t) *
						UnityEngine.Mathf.Exp(-60 *
						UnityEngine.Mathf.Pow(t - 2.11f, 2)));
			});
	}
	/// <summary>
	/// The wing variant is noise under a half-sine swell with exp(-3t) decay; the bell variant is
	/// three sine strikes staggered 0.078 s apart.
	/// </summary>
	AudioClip Chime(bool fly) {
		return Clip(fly ? "Ветер в прутьях" : "Медная каденция", 22050, i => {
			float t = i / 22050f;
			if (fly) return .17f * noise() *
				UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * t) *
				UnityEngine.Mathf.Exp(-t * 3);
			float v = 0;
			for (int k = 0; k < 3; k++) {
				float d = t - k * .078f;
				if (d < 0) continue;
				// Strikes sound at 329.63, 493.88 and then 659.25 Hz; each reaches full level
				// 1/190 s after its start and decays as exp(-6.3d).
				float f = k == 1 ? 493.88f : k == 0 ? 329.63f : 659.25f;
				v += .22f * S(d * f) *
					UnityEngine.Mathf.Exp(-d * 6.3f) *
					UnityEngine.Mathf.Min(1, d * 190);
			}
			return v;
		});
	}
	public void At(bool indoor) {
		hall = indoor;
		space.clip = indoor ? indoors : outdoors;
		// Play restarts the loop from its beginning even when the clip is unchanged.
		space.Play();
	}
	public void FootPlant(int foot, float speed, bool landing = false) {
		feet.Plant(hall, foot, speed, landing, FootPlayed);
	}
	public void Tick(float distance, float speed, bool air, bool flying) {
	}
	public void Note(bool flying = false) {
		tones.PlayOneShot(flying ? wing : bell);
	}
	public void StopVoice() {
		// The Unity object test skips the source if it has been destroyed.
		if (dialogue) { dialogue.Stop(); dialogue.clip = null; }
		// Any exception while killing or disposing is swallowed, and the field is cleared in every
		// case.
		try {
			if (speech != null && !speech.HasExited) speech.Kill();
			speech?.Dispose();
		} catch (Exception) {}
		speech = null;
	}
	public void Say(string who, string text) {
		// Stopping first means each new line cuts off the previous one.
		StopVoice();
		if (quiet || !VoiceOn) return;
		// A baked line plays its clip on the dry dialogue bus.
		string key;
		if (baked.TryGetValue(who + "\n" + text, out key)) {
			AudioClip clip = Resources.Load<AudioClip>(
				"Opening/VoiceCampaign/" + key);
			// An index entry whose clip does not load is thrown as an error rather than skipped.
			if (!clip) throw new InvalidOperationException(
				"Missing baked voice clip: " + key);
			dialogue.clip = clip;
			dialogue.Play();
			if (voiceProof) {
				UnityEngine.Debug.Log(string.Format(
					"CAMPAIGN_VOICE playing={0} who={1} clip={2} samples={3}",
					dialogue.isPlaying, who, key, clip.samples));
			}
			return;
		}
		// Otherwise the macOS system voice reads the line.
		if (Application.platform != RuntimePlatform.OSXPlayer &&
			Application.platform != RuntimePlatform.OSXEditor) return;
		try {
			// Rate and pitch are chosen per speaker id, with a fallback value for any other
			// speaker.
			int rate = who == "hagrim" ? 158 : who == "albus" ? 147 :
				who == "hermi" ? 184 : 179;
			int pitch = who == "hagrim" ? 33 : who == "albus" ? 39 :
				who == "ron" ? 48 : 55;
			// "-f -" makes say read the text from standard input, and the [[pbas]] prefix written
			// below sets the pitch base.
			ProcessStartInfo info = new ProcessStartInfo("/usr/bin/say",
				"-v Milena -r " + rate + " -f -") {
				UseShellExecute = false, RedirectStandardInput = true,
				CreateNoWindow = true
			};
			speech = Process.Start(info);
			speech.StandardInput.Write("[[pbas " + pitch + "]] " + text);
			speech.StandardInput.Close();
		} catch (Exception failure) {
			UnityEngine.Debug.LogWarning("Системный голос недоступен: " +
				failure.Message);
		}
	}
	public void Toggle() {
		if (quiet) return;
		VoiceOn = !VoiceOn;
		if (!quiet && !voiceProof) {
			UnityEngine.PlayerPrefs.SetInt(voicePref,
				VoiceOn ? 1 : 0);
			UnityEngine.PlayerPrefs.Save();
		}
		// Turning voice off cuts the line in progress.
		if (!VoiceOn) StopVoice();
	}
}
