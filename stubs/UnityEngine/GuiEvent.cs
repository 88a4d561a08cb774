// Stand-in for the Unity engine (UnityEngine): GUI events; with no input device only Repaint events occur.
using System;

namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; set; } = new Event(EventType.Repaint);

        EventType _type;
        EventType _rawType;

        internal Event(EventType type)
        {
            _type = type;
            _rawType = type;
        }

        public EventType type
        {
            get { return _type; }
            set
            {
                _type = value;
                _rawType = value;
            }
        }

        // Use() marks the event as handled; rawType keeps what actually happened.
        public EventType rawType => _rawType;

        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }

        public void Use()
        {
            if (_type == EventType.Repaint || _type == EventType.Layout) return;
            _type = EventType.Used;
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }
}
