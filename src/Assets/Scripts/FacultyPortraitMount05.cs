/*
 * Plain data component holding an eye transform, identity string and height.
 */
using UnityEngine;

public sealed class FacultyPortraitMount05:MonoBehaviour {
    public Transform eye;
    public string identity;
    public float height;
}
