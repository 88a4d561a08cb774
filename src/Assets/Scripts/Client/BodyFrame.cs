using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client {
/// <summary>
/// The body idle-fidget tracks hold their points in: right, up, forward, positions in metres
/// scaled by the wearer's Scale.
/// </summary>
public struct BodyFrame {
	public Vector3 Root, Fwd, Right;
	public float Scale;

	public Vector3 Up { get { return Vector3.up; } }

	public Vector3 At(float x, float y, float z) {
		return Root + Right * (x * Scale) + Vector3.up * (y * Scale) + Fwd * (z * Scale);
	}
}
}
