using UnityEngine;

namespace GaldaLix.Client {
 using Shared;

/// <summary>
/// Plays idle-fidget clips on a client weapon. The rig already exists for the reload
/// animations: the gun has an inside-out root, and the parts the hands grip have local parents.
/// A fidget therefore needs nothing the game didn't already have - its own three keys, with the
/// same solve, the same holds and the same "what is visible". The player gets the two precomputed
/// things those need: where the parts rest, and where the guns grip points end up once the root
/// is inside-out, which can only be worked out once both are known.
/// </summary>
public sealed class GunFidgetPlayer {
	public readonly WeaponRig Rig;
	public readonly ItemId Id;
	public readonly Transform Root;
	public readonly Transform Mag, Slide, Extra;
	public readonly Pose MagRest, SlideRest, ExtraRest;

	/// <summary>
	/// Where the moving parts and the places a hand goes end up once the gun is held. The root is
	/// inside-out, so a part's grip point is nowhere near its own pivot in hand position. <see cref="MagBase"/>
	/// is where the mag grab point rests before the mag leaves: it is pushed out along the mag's
	/// way out to the far end of the mag's mesh. <see cref="Rest"/> is where a hand
	/// with nothing to do goes, and <see cref="Main"/>/<see cref="Support"/> are the guns two grips.
	/// </summary>
	public IdleFidgets.GunAnchors A;
	ReloadClip _clip;
	IdleFidgets.Fidget _clipFor;
	/// <summary>When a clip was asked for. set once, by the idle timeline beginning rather than by the clock,
	/// so the hands are keyed off the same moment the timer measured and a fidget cannot outlive its trigger.</summary>
	int _clipStarted = -1;

	public GunFidgetPlayer(ItemId id, WeaponRig rig, Transform root, Transform mag, Transform slide, Transform extra,
						   Transform cylinder, Vector3 magGrab, Vector3 slideGrab, Vector3 coverGrab,
						   Vector3 muzzle, bool handgun) {
		Id = id; Rig = rig; Root = root; Mag = mag; Slide = slide; Extra = extra;
		if (mag) MagRest = new Pose(mag.localPosition, mag.localRotation);
		if (slide) SlideRest = new Pose(slide.localPosition, slide.localRotation);
		if (extra) ExtraRest = new Pose(extra.localPosition, extra.localRotation);
		A = new IdleFidgets.GunAnchors {
			Rest = rig.Support, Mag = magGrab, MagBase = magGrab,
			Slide = slideGrab, Cover = coverGrab, Port = rig.Eject, Muzzle = muzzle,
			Handgun = handgun,
			HasMag = mag, HasSlide = slide, HasCover = extra, HasCylinder = cylinder != null,
			Main = new Pose(rig.Grip, Quaternion.identity),
			Support = new Pose(rig.Support, Quaternion.identity)
		};
		// The mag's from-rest point. Its whole mesh, since its own pivot is at its socket.
		if (mag && rig.MagOut.sqrMagnitude > 1e-6f) {
			Vector3 o = rig.MagOut.normalized;
			float g0 = Vector3.Dot(magGrab, o), extent = g0;
			foreach (MeshFilter mf in mag.GetComponentsInChildren<MeshFilter>(true)) {
				if (!mf.sharedMesh) continue;
				Bounds b = mf.sharedMesh.bounds;
				for (int i = 0; i < 8; i++) {
					Vector3 p = b.center + Vector3.Scale(b.extents,
						new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
					extent = Mathf.Max(extent, Vector3.Dot(root.InverseTransformPoint(mf.transform.TransformPoint(p)), o));
				}
			}
			A.MagBase = magGrab + o * (extent - g0);
		}
	}

	/// <summary>Can this fidget happen with what this weapon has and does?</summary>
	public bool Fits(IdleFidgets.Fidget f, bool loaded, bool slideHeld) {
		switch (f.Kind) {
		case IdleFidgets.FidgetKind.MagCheck: return ((A.HasMag && !A.HasCylinder && Rig.Style == ReloadStyle.Magazine) && Mag.gameObject.activeSelf) && loaded;
		case IdleFidgets.FidgetKind.Chamber:
			if (A.Handgun) return A.HasSlide && !slideHeld && !A.HasCylinder && Rig.Style == ReloadStyle.Magazine && Rig.SlideTravel.sqrMagnitude > 1e-6f;
			if (Rig.Style == ReloadStyle.Belt) return A.HasCover;
			return A.HasSlide && Rig.SlideTravel.sqrMagnitude > 1e-6f && Rig.Style == ReloadStyle.Tube;
		case IdleFidgets.FidgetKind.Breech: return A.HasSlide && Rig.SlideTravel.sqrMagnitude > 1e-6f && Rig.Style == ReloadStyle.Breech;
		case IdleFidgets.FidgetKind.Touch: return (A.HasMag && Mag.gameObject.activeSelf) && loaded;
		}
		return true;
	}

	/// <summary>
	/// The clip for the moving parts and both hands, built by the fidget from the rig and the
	/// anchors, with the held tracks' own poses as the grips. Handed back in gun-local, so the
	/// hand tracks move with the gun.
	/// </summary>
	ReloadClip ClipFor(IdleFidgets.Fidget f, Pose? main, Pose? support) {
		if (f.Hands == null) return null;
		// The clip is the same every frame of one play, so it is built once and kept.
		if (_clipFor == f && _clipStarted == IdleFidget.Started && _clip != null) return _clip;
		if (main.HasValue) A.Main = main.Value;
		if (support.HasValue) { A.Support = support.Value; A.Rest = support.Value.position; }
		try {
			_clip = f.Hands.Invoke(Rig, A);
		} catch (System.Exception ex) {
			UnityEngine.Debug.LogWarning("Idle fidget " + f.Name + ": " + ex.Message);
			_clip = null;
		}
		_clipFor = f; _clipStarted = IdleFidget.Started;
		return _clip;
	}

	Vector3 _prePos, _postPos;
	Quaternion _preRot = Quaternion.identity, _postRot = Quaternion.identity;
	/// <summary>True once a fidget has had to move a part, so dropping it can put the part back.</summary>
	bool _partsMoved;

	/// <summary>
	/// Puts the fidget's own move and twist into the gun before anything holds it, blended by
	/// <paramref name="w"/>. A fidget that turns about the middle has its frame centred between
	/// the grip and the muzzle instead of at the grip; that midpoint is computed here.
	/// The poses before and after are kept for <see cref="Apply"/>.
	/// </summary>
	public void PoseGun(IdleFidgets.Fidget f, float s, float w, ref Vector3 pos, ref Quaternion rot) {
		_prePos = pos; _preRot = rot;
		f.Move.At(s, out Vector3 at, out Vector3 twist);
		Quaternion r = rot * Quaternion.Euler(FidgetTrack.Wrap(twist) * w);
		Vector3 d = at * w;
		if (f.AboutMiddle) {
			Vector3 mid = (Rig.Grip + Rig.Muzzle) * 0.5f;
			Vector3 grip = Rig.Grip;
			Vector3 twisted = pos + grip - rot * grip + rot * mid - r * mid;
			d += twisted - grip + r * grip - pos;
		}
		pos += d; rot = r; _postPos = pos; _postRot = r;
	}

	/// Where the gun's frame sits once the root has been moved to <paramref name="pos"/>: the
	/// root is inside-out, so it is rotated about the grip, not about 0.
	static Matrix4x4 Origin(WeaponRig rig, Vector3 pos, Quaternion rot) =>
		Matrix4x4.TRS(pos + rig.Grip - rot * rig.Grip, rot, Vector3.one);

	/// <summary>Moves the gun and re-keys the moving parts. Must run after every clip has been sampled.</summary>
	/// <param name="w">0 at rest, 1 with the clip playing - a blend, so a twitch ramps in.</param>
	/// <param name="restL">The held track's own hand position and attitude, where its clip re-holds them.</param>
	/// <param name="restR">The same for the other hand.</param>
	public void Apply(IdleFidgets.Fidget f, float s, float w, Pose? restL, Pose? restR,
	                  out HandTarget left, out HandTarget right) {
		left = HandTarget.None;
		right = HandTarget.None;
		ReloadClip clip = ClipFor(f, restR, restL);
		// The root is inside-out: a hand's rest pose is carried through the twitch the gun took this
		// frame and brought back into gun-local, so the hands and the parts stay on the same gun.
		Matrix4x4 gun = Matrix4x4.TRS(Root.localPosition, Root.localRotation, Vector3.one);
		Matrix4x4 g2h = gun * Origin(Rig, _postPos, _postRot).inverse * Origin(Rig, _prePos, _preRot);
		Matrix4x4 h2g = gun.inverse;
		Quaternion inv = Quaternion.Inverse(Root.localRotation);
		Quaternion g2hRot = g2h.rotation;

		// The same declarative key a reload uses - where the rig actually attaches it - scaled towards
		// rest by the blend, so a twitch glides in under the hands instead of snapping them.
		float slide = 0f, lift = 0f, cover = 0f;
		if (clip != null) {
			slide = clip.Slide.Empty ? 0f : clip.Slide.At(s) * w;
			lift = clip.Lift.Empty ? 0f : clip.Lift.At(s) * w;
			cover = clip.Cover.Empty ? 0f : clip.Cover.At(s) * w;
			ReloadClip.AnchorOf scaled = a => {
				switch (a) {
				// A mag that rides the slide carries its grab point along with the slide.
				case ReloadClip.At.Mag: return A.Mag + (clip.MagRidesSlide ? Rig.SlideTravel * slide : Vector3.zero);
				case ReloadClip.At.Slide: return Quaternion.Euler(0f, 0f, 60f * lift) * A.Slide + Rig.SlideTravel * slide;
				// The cover hinges about its own edge, not about the pivot it was keyed from.
				case ReloadClip.At.Cover:
					Quaternion hy = Quaternion.Euler(Rig.HingeOpen * cover, 0f, 0f);
					return Rig.Hinge + hy * (A.Cover - Rig.Hinge);
				case ReloadClip.At.Port: return A.Port;
				case ReloadClip.At.Muzzle: return A.Muzzle;
				default: return A.Rest;
				}
			};
			left = ReloadClip.Sample(clip.Left, s, scaled);
			right = ReloadClip.Sample(clip.Right, s, scaled);

			if (Slide && (!clip.Slide.Empty || !clip.Lift.Empty)) {
				Slide.localPosition = SlideRest.position + Rig.SlideTravel * slide;
				Slide.localRotation = SlideRest.rotation * Quaternion.Euler(0f, 0f, 60f * lift);
			}
			if (Extra && !clip.Cover.Empty) Extra.localRotation = ExtraRest.rotation * Quaternion.Euler(Rig.HingeOpen * cover, 0f, 0f);
			if (Mag) {
				if (clip.GrabT >= 0f && s >= clip.Carry1From && s < clip.Carry1To) {
					// While the left hand carries the mag, the mag follows the difference between
					// where the hand's target is now and where it was at the grab, blended in by the weight.
					HandTarget grabbed = ReloadClip.Sample(clip.Left, clip.GrabT, scaled);
					Quaternion dR = left.Rot * Quaternion.Inverse(grabbed.Rot);
					Vector3 dP = left.Pos - dR * grabbed.Pos;
					dR = Quaternion.Slerp(Quaternion.identity, dR, w);
					dP *= w;
					Mag.localPosition = dP + dR * MagRest.position;
					Mag.localRotation = dR * MagRest.rotation;
					_partsMoved = true;
				} else if (clip.MagRidesSlide) {
					// The mag follows its slide from where the rig has it at rest.
					Mag.localPosition = MagRest.position + Rig.SlideTravel * slide;
					Mag.localRotation = MagRest.rotation;
					_partsMoved = true;
				} else if (_partsMoved) {
					// Once the clip no longer moves the mag, it goes back to rest.
					Mag.localPosition = MagRest.position;
					Mag.localRotation = MagRest.rotation;
					_partsMoved = false;
				}
			}
		}

		// A left hand the clip leaves free is eased from its own track's rest towards the fidget's
		// away point, lifting a little on the way.
		float leftAway = f.LeftAway.Empty ? 0f : f.LeftAway.At(s);
		if (leftAway > 0f && left.Weight <= 0f && restL.HasValue) {
			float away = Mathf.SmoothStep(0f, 1f, leftAway);
			Quaternion q = g2hRot * restL.Value.rotation;
			Vector3 lp = Vector3.Lerp(g2h.MultiplyPoint3x4(restL.Value.position), f.LeftAwayAt, away)
			           + new Vector3(-0.07f, 0.01f, -0.03f) * Mathf.Sin(away * Mathf.PI);
			Quaternion lr = Quaternion.Slerp(q, Quaternion.AngleAxis(-25f, Vector3.right) * q, away);
			left = new HandTarget {
				Pos = h2g.MultiplyPoint3x4(lp), Rot = inv * lr,
				Curl = Mathf.Lerp(0.5f, 0.3f, away), Radius = 0.018f, Weight = Mathf.Clamp01(leftAway * 5f)
			};
		}

		// A free right hand follows the fidget's own track, offset from where ITS track says it rests.
		float rightAway = f.RightAway.Empty ? 0f : f.RightAway.At(s);
		if (rightAway > 0f && right.Weight <= 0f && restR.HasValue) {
			f.RightFree.At(s, out Vector3 pos, out Vector3 swing);
			Vector3 rp = g2h.MultiplyPoint3x4(restR.Value.position) + pos;
			Quaternion q = g2hRot * restR.Value.rotation;
			right = new HandTarget {
				Pos = h2g.MultiplyPoint3x4(rp), Rot = inv * q,
				Curl = Mathf.Lerp(0.85f, 0.3f, rightAway), Radius = 0.018f, Weight = rightAway
			};
		}
		left.Weight *= w; right.Weight *= w;
	}

	/// <summary>Put a moved part back on its rest when the fidget goes away.</summary>
	public void Release() {
		if (_partsMoved && Mag) { Mag.localPosition = MagRest.position; Mag.localRotation = MagRest.rotation; }
		_partsMoved = false;
	}
}
}
