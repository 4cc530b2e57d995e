/*
 * Calls the assigned Refresh delegate once per frame in LateUpdate.
 */
using System;
using UnityEngine;

internal sealed class PresnomortMountPlayback : MonoBehaviour
{
    internal Action Refresh;
    private void LateUpdate() { if (Refresh != null) Refresh(); }
}
