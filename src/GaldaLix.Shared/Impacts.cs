namespace GaldaLix.Shared
{
    /// <summary>Slot allocator for pooled effects: a free slot if there is one, else the
    /// oldest in use, which then moves to the back of the line. Kept as a queue of slots in
    /// use so Take stays constant time once full: no searching for the oldest.</summary>
    public sealed class RingSlots
    {
        private readonly bool[] _used;
        private readonly int[] _order;
        private int _head;
        private int _count;

        public RingSlots(int capacity)
        {
            _used = new bool[capacity];
            _order = new int[capacity];
        }

        public int Capacity => _used.Length;
        public int Count => _count;

        /// <summary>The slot to use next: a free one if there is, else the oldest in use.</summary>
        public int Take()
        {
            if (_count < _used.Length)
            {
                int s = 0;
                while (_used[s]) s++;
                _used[s] = true;
                _order[(_head + _count) % _order.Length] = s;
                _count++;
                return s;
            }
            int oldest = _order[_head];
            _head = (_head + 1) % _order.Length;
            _order[(_head + _count - 1) % _order.Length] = oldest;
            return oldest;
        }

        public void Release(int slot)
        {
            if (slot < 0 || slot >= _used.Length || !_used[slot]) return;
            _used[slot] = false;
            int n = _order.Length;
            int kept = 0;
            for (int i = 0; i < _count; i++)
            {
                int s = _order[(_head + i) % n];
                if (s != slot) _order[(_head + kept++) % n] = s;
            }
            _count = kept;
        }

        public bool InUse(int slot) => slot >= 0 && slot < _used.Length && _used[slot];
    }
}
