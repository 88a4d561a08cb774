using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>Converts a contact request into finger curl, solved on a
    /// worker thread; Apply() eases toward the newest result at a bounded
    /// rate.</summary>
	public sealed class HandGrip
	{
		public static bool Async = true;
		public static int MaxJobs = 2;
		public static float BlendTime = 0.12f;
		public static float MaxSpeed = 300f;
		public static float MaxStep = 5f;
		public readonly HandRig Rig;
		public HandGrip(HandRig rig) { Rig = rig; }
		public bool Valid { get { return Rig != null && Rig.Valid; } }
		private bool _has;
		private int _generation;
		private readonly Dictionary<long, System.ValueTuple<float[], float[]>> _cache = new Dictionary<long, System.ValueTuple<float[], float[]>>();
		private Task<System.ValueTuple<float[], float[]>> _job;
		private long _jobKey;
		private int _jobGeneration;
		private static int _running;
		public void Clear()
		{
			_cache.Clear();
			_has = false;
			_generation++;
		}
		public bool Busy { get { return _job != null; } }
		private readonly float[] _flex = new float[15], _side = new float[15];
		private readonly float[] _goalFlex = new float[15], _goalSide = new float[15];
		// Position grid 3 mm, direction 0.03.
		public float PosStep = 0.003f, RotStep = 0.03f;
		private int _easedFrame = -1;
		private long Key(GripTarget g, in GripRequest req)
		{
			Vector3 pos; Vector3 fwd, up;
			Transform sp = g.Space;
			if (sp != null)
			{
				pos = sp.InverseTransformPoint(Rig.Hand.position) * sp.lossyScale.x;
				Quaternion w = Quaternion.Inverse(sp.rotation) * Rig.Hand.rotation;
				fwd = w * Vector3.forward; up = w * Vector3.up;
			}
			else { pos = Rig.Hand.position; fwd = Rig.Hand.forward; up = Rig.Hand.up; }
			long k = 17;
			void Add(float v, float step) { k = k * 1000003 + Mathf.RoundToInt(v / step); }
			Add(pos.x, PosStep);
			Add(pos.y, PosStep);
			Add(pos.z, PosStep);
			Add(fwd.x, RotStep);
			Add(fwd.y, RotStep);
			Add(fwd.z, RotStep);
			Add(up.x, RotStep);
			Add(up.y, RotStep);
			k = k * 31 + (byte)req.Index;
			k = k * 31 + (byte)req.Thumb;
			k = k * 31 + req.Version;
			k = k * 31 + Mathf.RoundToInt(req.Fan);
			k = k * 31 + Mathf.RoundToInt(req.Squeeze * 10000f);
			k = k * 31 + (req.Corner ? 1 : 0);
			k = k * 31 + g.Capsules.Count;
			if (sp != null &&
				(req.Index == IndexMode.Trigger || req.Index == IndexMode.Rest))
			{
				// The trigger aims in space: frames of a held trigger must
				// not all share one key.
				Vector3 c = sp.InverseTransformPoint(req.Point);
				Add(c.x, 0.002f);
				Add(c.y, 0.002f);
				Add(c.z, 0.002f);
			}
			return k;
		}
		/// <summary>Take a finished background solve onto the cache;
		/// called from Apply (main thread).</summary>
		private void Collect()
		{
			if (_job == null || !_job.IsCompleted)
				return;
			if (_job.Status == TaskStatus.RanToCompletion && _jobGeneration == _generation)
			{
				if (_cache.Count > 96)
					_cache.Clear();
				_cache[_jobKey] = _job.Result;
			}
			else if (_job.IsFaulted)
				Debug.LogWarning("Hand contact solve: " +
					_job.Exception?.GetBaseException().Message);
			_job = null;
			Interlocked.Decrement(ref _running);
		}
		/// <summary>Cached target, else a pending result (main thread),
		/// else kick the solve. Picked-up results are cached too, so the
		/// steady state takes the quick cache path in Apply.</summary>
		private bool Get(GripTarget g, in GripRequest req,
			out float[] flex, out float[] side)
		{
			Collect();
			long key = Key(g, in req);
			System.ValueTuple<float[], float[]> hit;
			if (_cache.TryGetValue(key, out hit))
			{
				flex = hit.Item1;
				side = hit.Item2;
				return true;
			}
			flex = side = null;
			if (!Application.isPlaying || !Async)
			{
				HandPose live = new HandPose(Rig);
				live.Snapshot();
				flex = new float[15];
				side = new float[15];
				g.Refresh();
				HandContact.Solve(live, g, in req, flex, side);
				if (_cache.Count > 96) _cache.Clear();
				_cache[key] = new ValueTuple<float[], float[]>(flex, side);
				return true;
			}
			if (_job != null || _running >= MaxJobs)
				return false;
			HandPose snap = new HandPose(Rig);
			snap.Snapshot();
			GripTarget target = g.Snapshot();
			GripRequest r = req;
			Interlocked.Increment(ref _running);
			_jobKey = key;
			_jobGeneration = _generation;
			_job = Task.Run(() =>
			{
				float[] f = new float[15], s = new float[15];
				HandContact.Solve(snap, target, in r, f, s);
				return new System.ValueTuple<float[], float[]>(f, s);
			});
			return false;
		}
        /// <summary>Plain solve of one request, eased toward the target with the
        /// given blend weight.</summary>
		public bool Apply(GripTarget g, in GripRequest req, float weight)
		{
			return ApplyBlend(g, in req, in req, 0, weight);
		}
        /// <summary>t=0 follows a, t=1 follows b. In between, the mix only
        /// updates once both sides are solved.</summary>
		public bool ApplyBlend(GripTarget g,
			in GripRequest a, in GripRequest b, float t, float weight)
		{
			if (!Valid || g == null || !g.Valid || weight <= 0.001f)
			{
				Collect();
				return false;
			}
			g.Refresh();
			float[] fa = null, sa = null, fb = null, sb = null;
			bool ok = t < 0.999f && Get(g, in a, out fa, out sa);
			bool nb = t > 0.001f && Get(g, in b, out fb, out sb);
			if (ok && nb) Mix(fa, sa, fb, sb, t);
			else if (ok && t <= 0.001f) Mix(fa, sa, fa, sa, 0);
			else if (nb && t >= 0.999f) Mix(fb, sb, fb, sb, 1);
			if (!_has)
				return false;
			Ease();
			for (int i = 0; i < 15; i++)
			{
				Quaternion before = Rig.Bone[i].localRotation;
				Rig.Set(i, _flex[i], _side[i]);
				if (weight < 0.999f)
					Rig.Bone[i].localRotation = Quaternion.Slerp(
						before, Rig.Bone[i].localRotation, weight);
			}
			return true;
		}
		private void Mix(float[] fa, float[] sa, float[] fb, float[] sb, float t)
		{
			for (int i = 0; i < 15; i++)
			{
				_goalFlex[i] = Mathf.Lerp(fa[i], fb[i], t);
				_goalSide[i] = Mathf.Lerp(sa[i], sb[i], t);
			}
			if (!_has)
			{
				Array.Copy(_goalFlex, _flex, 15);
				Array.Copy(_goalSide, _side, 15);
			}
			_has = true;
		}
		private void Ease()
		{
			if (!Application.isPlaying || BlendTime <= 0)
			{
				Array.Copy(_goalFlex, _flex, 15);
				Array.Copy(_goalSide, _side, 15);
				return;
			}
			// Driven from Apply: ease only once per frame, however often
			// Apply runs.
			if (_easedFrame == Time.frameCount)
				return;
			_easedFrame = Time.frameCount;
			float rate = 1 - Mathf.Exp(
				-Time.deltaTime / Mathf.Max(0.01f, BlendTime / 3));
			// Per-bone speed limit, capped per frame by MaxStep.
			float limit = Mathf.Min(MaxSpeed * Time.deltaTime, MaxStep);
			for (int i = 0; i < 15; i++)
			{
				_flex[i] += Mathf.Clamp((_goalFlex[i] - _flex[i]) * rate,
					-limit, limit);
				_side[i] += Mathf.Clamp((_goalSide[i] - _side[i]) * rate,
					-limit, limit);
			}
		}
		/// <summary>Curl one finger degrees further on each of its joints,
		/// for a key press.</summary>
		public void Offset(int finger, float degrees)
		{
			if (!_has || degrees == 0)
				return;
			for (int k = 0; k < 3; k++)
			{
				int i = HandRig.Id(finger, k);
				Rig.Set(i, _flex[i] + degrees, _side[i]);
			}
		}
		public float[] Flex { get { return _flex; } }
		public float[] Side { get { return _side; } }
	}
}
