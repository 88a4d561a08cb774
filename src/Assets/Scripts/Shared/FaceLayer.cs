using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // Whether the face mask model is shown: it's hidden as soon as any worn item covers the face.
    public static class FaceLayer
    {
        public static bool MaskShown(IReadOnlyList<ItemId> wear)
        {
            if (wear == null) return true;
            for (int i = 0; i < wear.Count; i++)
                if (Items.IsValid(wear[i]) && Items.Get(wear[i]).CoversFace) return false;
            return true;
        }

        public static bool MaskShown(Inventory wear)
        {
            if (wear == null) return true;
            foreach (var s in wear.Slots)
                if (!s.IsEmpty && Items.IsValid(s.Item) && Items.Get(s.Item).CoversFace) return false;
            return true;
        }
    }
}
