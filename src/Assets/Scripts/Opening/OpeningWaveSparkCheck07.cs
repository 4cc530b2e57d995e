/*
 * Counts spark contacts that the magic view reports against each actor's trigger sphere collider,
 * and keeps the first failure it sees as an error message. The constructor checks each receiver.
 * When the process was started with the proof command-line flag, it also finds and checks each
 * actor's silhouette renderer under the first actor's parent. On a second hit in proof mode,
 * Contact pairs the receiver with an unclaimed dissolve object and records its starting cutoff.
 * SampleDissolves is polled to see that cutoff rise, Verify throws on any recorded problem, and
 * Dispose detaches the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Check-only: sweep two live nonblocking flags for each Shade and sample the immediate-swap fast dissolves.
/// </summary>
internal sealed class OpeningWaveSparkCheck07 : IDisposable {
  /// <summary>
  /// Property ID used to read the dissolve cutoff from renderer property blocks.
  /// </summary>
  static readonly int DeathCut = Shader.PropertyToID("_DeathCutoff");
  readonly OpeningMagicView magic;
  readonly Transform sceneRoot;
  /// <summary>
  /// Every check assigns with ??=, so only the first failure is reported.
  /// </summary>
  string error;
  readonly Dictionary<SphereCollider, int> hits = new();
  readonly Dictionary<SphereCollider, Renderer> silhouettes = new();
  readonly List<(Transform tree, float time, float start, bool sampled)> dissolves = new();
  readonly MaterialPropertyBlock block = new();
  internal OpeningWaveSparkCheck07(OpeningMagicView magic, params Transform[] actors) {
    this.magic = magic;
    // Outside proof mode sceneRoot stays null, and each later `sceneRoot` test skips the
    // silhouette and dissolve checks.
    var proof = Array.IndexOf(Environment.GetCommandLineArgs(), "-workshop-shades-proof") >= 0;
    if (proof) {
      sceneRoot = actors[0].parent;
    }
    foreach (var actor in actors) {
      var receiver = actor.GetComponent<SphereCollider>();
      if (!receiver || !receiver.enabled || !receiver.isTrigger || !receiver.gameObject.activeInHierarchy) {
        throw new InvalidOperationException($"{actor.name} must start hittable via a nonblocking receiver");
      }
      hits.Add(receiver, 0);
      if (proof) {
        // A single actor always looks up suffix 4. Otherwise hits.Count is read after the Add, so
        // three actors map to 1, 2 and 3.
        var silhouette = sceneRoot.Find($"Силуэт Безвкусника • {(actors.Length == 1 ? 4 : hits.Count)}");
        var renderers = silhouette ? silhouette.GetComponentsInChildren<MeshRenderer>(true) : Array.Empty<MeshRenderer>();
        var names = renderers.SelectMany(r => r.sharedMaterials).Select(m => m.name).ToHashSet();
        // Requires exactly one mesh renderer whose material names are exactly these four and whose
        // shader is the loaded resource and supported here.
        if (renderers.Length != 1 || !names.SetEquals(new[] { "Cloak", "Void", "ShadeEye", "Bone" }) ||
            renderers[0].sharedMaterial.shader != Resources.Load<Shader>("Opening/Shade06/Shade06") || !renderers[0].sharedMaterial.shader.isSupported) {
          throw new InvalidOperationException($"{actor.name} missing the shipped live Shade06 rig and finishes");
        }
        silhouettes.Add(receiver, renderers[0]);
      }
    }
    magic.SparkContact += Contact;
  }
  void Contact(SphereCollider c) {
    // Contacts on colliders not passed to the constructor are ignored.
    if (!hits.TryGetValue(c, out var hitCount)) return;
    hits[c] = ++hitCount;
    // After the first hit the receiver must still be active, after the second it must be inactive,
    // and any third hit is an error.
    if (hitCount >= 3 || c.gameObject.activeInHierarchy != (hitCount == 1)) error ??= $"{c.name} wrong live state after swept Spark #{hitCount}";
    if (!sceneRoot) return;
    var silhouette = silhouettes[c];
    if (hitCount == 1) {
      if (!silhouette.enabled) error ??= $"{c.name} lost its live Shade on nonlethal contact";
      return;
    }
    if (hitCount != 2) return;
    // Skips children already claimed by an earlier dissolve, so two dying Shades cannot share one
    // snapshot.
    var tree = sceneRoot.Cast<Transform>().FirstOrDefault(t => t.name == "Безвкусник • растворение" && dissolves.All(d => d.tree != t));
    var dissolving = tree ? tree.GetComponentInChildren<MeshRenderer>() : null;
    if (!dissolving || c.enabled || silhouette.enabled || dissolving.sharedMaterial != silhouette.sharedMaterial) {
      error ??= $"{c.name} did not immediately swap from live Shade and receiver to its inert snapshot";
      return;
    }
    dissolving.GetPropertyBlock(block);
    var start = block.GetFloat(DeathCut);
    // The starting cutoff must lie strictly between 0 and 0.1, and the snapshot must carry no
    // collider.
    if (start <= 0 || start >= .1f || tree.GetComponentInChildren<Collider>()) error ??= $"{c.name} snapshot started without a partial cutoff or retained physics";
    dissolves.Add((tree, Time.time, start, false));
  }
  internal bool SampleDissolves() {
    var any = false;
    for (var i = 0; i < dissolves.Count; i++) {
      var d = dissolves[i];
      if (!d.tree || !d.tree.gameObject.activeInHierarchy) {
        if (!d.sampled) error ??= "No progressing Shade dissolve frame";
        continue;
      }
      // A contact at 10.0 that is still active at 10.3 exceeds the 0.25 second window.
      if (Time.time - d.time > .25f) {
        error ??= "Shade snapshot outlived its fast cutoff";
        continue;
      }
      any = true;
      d.tree.GetComponentInChildren<MeshRenderer>().GetPropertyBlock(block);
      var c = block.GetFloat(DeathCut);
      // The tuple is a copy, so the updated sampled flag is written back into the list.
      if (c > d.start && c < 1) {
        d.sampled = true;
        dissolves[i] = d;
      }
    }
    // Returns true while any snapshot is still live inside its window, which lets callers keep
    // sampling.
    return any;
  }
  internal void Verify() {
    // In proof mode this needs one dissolve per receiver and none still running.
    if (sceneRoot && (dissolves.Count != hits.Count || SampleDissolves())) error ??= "Expected one finished fast dissolve per Shade";
    if (error != null) throw new InvalidOperationException(error);
    foreach (var check in hits) if (check.Value != 2 || check.Key.gameObject.activeInHierarchy) throw new InvalidOperationException($"{check.Key.name}: expected two contacts and inactive receiver, got {check.Value}");
  }
  public void Dispose() => magic.SparkContact -= Contact;
}
