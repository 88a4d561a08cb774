/*
 * Computes world matrices for a hand of 15 joints, five fingers of three joints each. SnapshotAt
 * fills each joint's local matrix from the rig's bind pose, and Capture fills it from the bones'
 * current transforms. Both then run Chain for every finger to fill _w. Set re-poses one joint on
 * top of that and recomputes only that joint and the later joints of its finger.
 */
using System;
using UnityEngine;

namespace GaldaLix.Client
{
    // One world‑space forward‑kinematics solve of the local hand, read back by the grip pose and the hand collider.
    public sealed class HandPose
    {
        public readonly HandRig Rig;

        public Matrix4x4 HandW;                      // Hand.localToWorldMatrix
        /// <summary>
        /// Each joint sits at finger*3 + joint. _local holds its matrix relative to its parent, and
        /// _w holds the accumulated world matrix.
        /// </summary>
        private readonly Matrix4x4[] _local = new Matrix4x4[15];
        private readonly Matrix4x4[] _w = new Matrix4x4[15];

        public HandPose(HandRig rig) { Rig = rig; }

        public void Snapshot() { SnapshotAt(Rig.Hand.localToWorldMatrix); }

        public void SnapshotAt(Matrix4x4 hand)
        {
            HandW = hand;
            for (int i = 0; i < 15; i++)
                _local[i] = Trs(Rig.LocalPos[i], Rig.Bind[i], Rig.LocalScale[i]);
            for (int f = 0; f < 5; f++) Chain(f * 3);
        }

        // Reads whatever pose is currently applied to Rig.Bone[] and puts the forward‑kinematics result in _w.
        public void Capture()
        {
            HandW = Rig.Hand.localToWorldMatrix;
            for (int i = 0; i < 15; i++)
            {
                var b = Rig.Bone[i];
                _local[i] = Trs(b.localPosition, b.localRotation, b.localScale);
            }
            for (int f = 0; f < 5; f++) Chain(f * 3);
        }

        /// <summary>
        /// Recomputes from joint `from` to its finger's last joint; for example, from = 4 gives
        /// finger 1 and joints 4 and 5. Joints whose index is a multiple of 3 start from HandW *
        /// RootPre[f], and the others start from the previous joint's _w.
        /// </summary>
        private void Chain(int from)
        {
            int f = from / 3;
            for (int i = from; i < f * 3 + 3; i++)
                _w[i] = (i % 3 == 0 ? HandW * Rig.RootPre[f] : _w[i - 1]) * _local[i];
        }

        /// <summary>
        /// Chain reads _w[i - 1], so SnapshotAt or Capture must run first. Angles of zero are
        /// skipped.
        /// </summary>
        public void Set(int i, float flex, float side)
        {
            var b = Rig.Bind[i];
            if (side != 0f) b *= AngleAxis(side, Rig.Side[i]);
            if (flex != 0f) b *= AngleAxis(flex, Rig.Flex[i]);
            _local[i] = Trs(Rig.LocalPos[i], b, Rig.LocalScale[i]);
            Chain(i);
        }

        /// <summary>
        /// Index 15 stands for the hand itself.
        /// </summary>
        public Matrix4x4 World(int b) { return b == 15 ? HandW : _w[b]; }

        // Joint pivots.
        public Vector3 A(int i) { var m = _w[i]; return new Vector3(m.m03, m.m13, m.m23); }
        /// <summary>
        /// A is the translation column, the joint pivot, while B carries Rig.End[i] into world
        /// space.
        /// </summary>
        public Vector3 B(int i) { return _w[i].MultiplyPoint3x4(Rig.End[i]); }

        /// <summary>
        /// The first column's length is the x-axis scale, which turns the rig's radii into world
        /// sizes.
        /// </summary>
        private static float ScaleOf(in Matrix4x4 m) { return new Vector3(m.m00, m.m10, m.m20).magnitude; }
        public float Radius(int i) { return Rig.PadRadius[i] * ScaleOf(_w[i]); }
        public float GirthW(int i) { return Rig.Girth[i] * ScaleOf(_w[i]); }
        public Vector3 PadDir(int i) { return _w[i].MultiplyVector(Rig.Pad[i]).normalized; }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            // Converts to the half angle in radians that a quaternion needs; 90 degrees gives r =
            // π/4 and w ≈ 0.707.
            float r = degrees * (Mathf.PI / 360f);
            float s = (float)Math.Sin(r);
            axis = axis.normalized;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(r));
        }

        /// <summary>
        /// Uses the same layout as Matrix4x4.TRS: rotation columns scaled by s.x, s.y and s.z, with
        /// the translation in the fourth column.
        /// </summary>
        public static Matrix4x4 Trs(Vector3 t, Quaternion q, Vector3 s)
        {
            float x2 = q.x + q.x, y2 = q.y + q.y, z2 = q.z + q.z;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            var m = new Matrix4x4();
            m.m00 = (1f - (yy + zz)) * s.x;  m.m10 = (xy + wz) * s.x;         m.m20 = (xz - wy) * s.x;         m.m30 = 0f;
            m.m01 = (xy - wz) * s.y;         m.m11 = (1f - (xx + zz)) * s.y;  m.m21 = (yz + wx) * s.y;         m.m31 = 0f;
            m.m02 = (xz + wy) * s.z;         m.m12 = (yz - wx) * s.z;         m.m22 = (1f - (xx + yy)) * s.z;  m.m32 = 0f;
            m.m03 = t.x;                     m.m13 = t.y;                     m.m23 = t.z;                     m.m33 = 1f;
            return m;
        }
    }
}
