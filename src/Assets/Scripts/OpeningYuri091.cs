/*
 * Builds Yuri from a head prefab and a body prefab in Resources under the given parent, and
 * returns the transforms that other code animates. TryCreate returns false if either prefab fails
 * to load. The head model is wrapped in a new pivot at neck height, and eye and speech points are
 * placed under that pivot. Arm and leg transforms come from named body bones, with plain pivots
 * created when a bone is absent.
 */
using System;
using System.IO;
using UnityEngine;

internal static class OpeningYuri091 {
	const string Path = "Opening/Yuri091/";
	/// <summary>
	/// Searches every descendant, including inactive ones, and returns null when nothing matches so
	/// callers can fall back with ??.
	/// </summary>
	static Transform Find(Transform root, string name) {
		foreach (var child in root.GetComponentsInChildren<Transform>(true)) { if (child.name == name) { return child; } }
		return null;
	}
	static Transform Pivot(Transform parent, string name, Vector3 local) {
		var pivot = new GameObject(name).transform;
		pivot.SetParent(parent, false);
		pivot.localPosition = local;
		return pivot;
	}
	internal static bool TryCreate(Transform parent, out Transform head, out Transform mouth, out Transform arm, out Transform left, out Transform right, out Transform face) {
		head = mouth = arm = left = right = face = null;
		var headPrefab = Resources.Load<GameObject>(Path + "YuriHead");
		var bodyPrefab = Resources.Load<GameObject>(Path + "YuriBody");
		if (headPrefab == null || bodyPrefab == null) { return false; }
		var body = UnityEngine.Object.Instantiate(bodyPrefab, parent, false).transform;
		body.name = "Юрий · синяя ветровка";
		var headModel = UnityEngine.Object.Instantiate(headPrefab, parent, false).transform;
		headModel.name = "Юрий · портрет по фото";
		head = Pivot(parent, "Юрий · поворот головы", new Vector3(0, 1.507f, 0));
		// Keeping world position leaves the model where it was spawned, while rotating the pivot
		// turns it about the point 1.507 above the parent.
		headModel.SetParent(head, true);
		face = Pivot(head, "Глаза Юрия", new Vector3(0, .087f, .095f));
		mouth = Pivot(head, "Юрий · точка речи", new Vector3(0, .004f, .085f));
		arm = Find(body, "YuriArmR") ?? Pivot(parent, "Юрий · жест", new Vector3(.19f, 1.29f, 0));
		left = Find(body, "YuriLegL") ?? Pivot(parent, "Юрий · левая нога", new Vector3(-.09f, .84f, 0));
		right = Find(body, "YuriLegR") ?? Pivot(parent, "Юрий · правая нога", new Vector3(.09f, .84f, 0));
		// This throws instead of returning false; the instantiated objects are already under
		// parent at this point.
		if (!headModel.GetComponentInChildren<Renderer>() || !body.GetComponentInChildren<Renderer>()) { throw new InvalidOperationException("Missing renderers in Yuri091 model"); }
		Debug.Log($"YURI091 portrait and outfit mounted head={headModel.GetComponentsInChildren<Renderer>().Length} body={body.GetComponentsInChildren<Renderer>().Length} pivots={left.name}/{right.name}/{arm.name}");
		return true;
	}
}
