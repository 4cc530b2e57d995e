/*
 * Fixed geometry for a shaft mount placed relative to the hips: five control points whose radii
 * grow from first to last, a 0.06-radian tilt about X, and the direction of the segment from point
 * 2 to point 1.
 */
using System;
using System.Numerics;

static class OpeningBroomMount {
    internal static readonly Vector3[] Shaft={
        new Vector3(.030f,.120f,.980f),new Vector3(.000f,.083f,.760f),
        new Vector3(-.018f,.005f,.250f),new Vector3(.000f,-.025f,-.450f),
        new Vector3(.000f,-.005f,-.680f)
    };
    internal static readonly float[] Radius={.018f,.022f,.027f,.039f,.043f};
    internal static readonly Quaternion Rotation=Quaternion.CreateFromAxisAngle(Vector3.UnitX,.06f);
    internal static readonly Vector3 LeftPalm=new Vector3(.030f,-.080f,.026f);
    internal static readonly Vector3 ShaftDirection=Vector3.Normalize(Shaft[1]-Shaft[2]);
    internal static Vector3 Position(Vector3 hips){return hips+new Vector3(.010f,-.126f,-.075f);}
    internal static Vector3 GripOnShaft(int hand){
        // Hand 0 grips 46% of the way from point 2 toward point 1; any other hand grips at 21%.
        return Vector3.Lerp(Shaft[2],Shaft[1],hand==0?.46f:.21f);
    }
}
