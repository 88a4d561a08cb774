using UnityEngine;

namespace GaldaLix.Client {
  /// <summary>
  /// What the drawing hand measures a bow by. The pose frame nocks on the grip,
  /// not in the middle of the bow, so "the frame between the hands" would have
  /// drawn the string across the archer's body.
  /// </summary>
  public static class BowParts {
    /// <summary>The pose frame of any held weapon - the bow nodes' transform itself.</summary>
    public static Transform RootOf(Transform held) {
      Transform nock = held != null ? WeaponModels.FindPart(held, "StringNock") : null;
      return nock != null ? nock.parent : null;
    }

    /// <summary>
    /// Set the body to the pose for fingers currently <paramref name="fingers"/>
    /// (null: at rest), and return the draw it holds.
    /// </summary>
    public static float Pose(Transform root, Vector3? fingers, bool nocked) {
      if (root == null) return 0f;
      Vector3 toFingers = fingers.HasValue ? root.InverseTransformPoint(fingers.Value) : WeaponModels.BowNock(0f);
      WeaponModels.PoseBowTo(root, toFingers, nocked);
      return WeaponModels.BowDrawOf(toFingers);
    }

    /// <summary>Where the nocked arrow's tail sits and which way it flies, or none.</summary>
    public static bool ArrowWay(Transform root, out Vector3 tail, out Vector3 way) {
      tail = way = default(Vector3);
      Transform arrow = root != null ? root.Find("Part_Arrow") : null;
      Transform nock = root != null ? root.Find("StringNock") : null;
      if (arrow == null || nock == null || !arrow.gameObject.activeInHierarchy) return false;
      tail = nock.position;
      way = arrow.forward;
      return true;
    }

    /// <summary>
    /// Where each hand grips: between the last joints of its index and middle
    /// fingers, falling back to the joints before them where a rig lacks those.
    /// </summary>
    public struct Fingers {
      public Transform Index, Middle;
      public bool Valid { get { return Index != null && Middle != null; } }
      public Vector3 Point { get { return (Index.position + Middle.position) * 0.5f; } }

      public static Fingers Of(Animator a, bool left = false) {
        if (a == null || !a.isHuman) return default(Fingers);
        Fingers f = new Fingers() {
          Index = Bone(a, left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal,
                          left ? HumanBodyBones.LeftIndexIntermediate : HumanBodyBones.RightIndexIntermediate),
          Middle = Bone(a, left ? HumanBodyBones.LeftMiddleDistal : HumanBodyBones.RightMiddleDistal,
                          left ? HumanBodyBones.LeftMiddleIntermediate : HumanBodyBones.RightMiddleIntermediate),
        };
        return f;
      }
      private static Transform Bone(Animator a, HumanBodyBones b, HumanBodyBones fallback) {
        Transform t = a.GetBoneTransform(b);
        return t != null ? t : a.GetBoneTransform(fallback);
      }
    }
  }
}
