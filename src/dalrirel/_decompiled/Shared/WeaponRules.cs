using System;
using System.Linq;

namespace GaldaLix.Shared
{
    // Фиксация бега на сенсорном управлении: удержание стика вверх или двойной толчок вверх.
    public sealed class TouchSprintLock
    {
        public bool Blocked;                 // true: фиксировать бег нельзя
        public const float HoldTime = 0.4f;      // сколько держать стик вверх до фиксации
        public const float EdgePush = 1.25f;  // порог отклонения стика
        public const float UpCone = 0.8f;     // ≈37° от вертикали
        public const float ReleaseForward = 0.3f; // раскачка не роняет лок на отпуске
        public const float DoubleTap = 0.4f;  // окно двойного толчка вверх

        public bool Locked { get; private set; }
        public float Charge => Locked ? 1f : _charge / HoldTime;
        public bool Held { get; private set; }

        private float _charge;
        private int _lastPz;
        private float _lastUp = -100f;

        public void Cancel() { Locked = Held = false; _charge = 0f; }

        // Палец на стик — заряд с чистого листа.
        public void FingerDown() { if (Locked) Cancel(); _charge = 0f; _lastPz = 0; }
        public void FingerUp() { Held = false; _charge = 0f; _lastPz = 0; }

        public void Stick(float ux, float uz, float dt)
        {
            if (Blocked) { Cancel(); return; }
            float mag = MathF.Sqrt(ux * ux + uz * uz);
            if (Locked)
            {
                if (Held && (mag < 0.0001f || uz / MathF.Max(mag, 1f) < ReleaseForward)) Cancel();
                return;
            }
            // Заряд копится, пока стик отклонён далеко и вверх.
            if (mag > EdgePush && uz / mag > UpCone)
            {
                _charge += dt;
                if (_charge >= HoldTime) { Locked = Held = true; _charge = 0f; }
            }
            else _charge = 0f;
        }

        public void Pad(int pz, float time)
        {
            if (Blocked) { Cancel(); _lastPz = pz; return; }
            if (Locked)
            {
                if (Held && pz <= 0) Cancel();                 // пад — как отпускание стика: лок умирает
                _lastPz = pz;
                return;
            }
            if (pz > 0 && _lastPz <= 0)
            {
                if (time - _lastUp <= DoubleTap) { Locked = Held = true; _lastUp = -100f; }
                else _lastUp = time;
            }
            _lastPz = pz;
        }

        public void Step() { if (Blocked && (Locked || _charge > 0f)) Cancel(); }
    }

    // Правила бега с клавиатуры — без UnityEngine.
    public sealed class KeySprint
    {
        public const float DoubleTap = 0.3f; // окно двойного нажатия «вперёд»

        // Авто-вперёд: нажатие включает, повторное нажатие или «вперёд»/«назад» выключают.
        // Пока включено — и бег.
        public bool AutoRun { get; private set; }

        // Режим: false — бег, пока зажат спринт; true — нажатие переключает бег до остановки
        // или приседа.
        public bool ToggleMode;
        public bool Toggled { get; private set; }

        public bool ForwardLock { get; private set; }

        // Сброс всех фиксаций.
        public void Cancel() { Toggled = ForwardLock = false; AutoRun = false; }

        // Двойное «вперёд» фиксирует бег, пока «вперёд» зажато.
        public bool DoubleTapForward = true;

        private float _lastForward = -100f;

        public void Step(float time, bool fwdDown, bool fwdHeld, bool backDown, bool sprintDown,
                         bool sprintHeld, bool autoDown, bool moving, bool crouch, out bool forward, out bool sprint)
        {
            // Повторное нажатие, «вперёд» или «назад» сбрасывают авто-вперёд.
            if (autoDown) AutoRun = !AutoRun;
            else if (AutoRun && (fwdDown || backDown)) AutoRun = false;

            if (fwdDown)
            {
                if (DoubleTapForward && time - _lastForward <= DoubleTap) { ForwardLock = true; _lastForward = -100f; }
                else _lastForward = time;
            }
            if (!fwdHeld || !DoubleTapForward) ForwardLock = false;

            if (!ToggleMode) Toggled = false;               // в обычном режиме фиксация не копится
            else
            {
                if (sprintDown) Toggled = !Toggled;          // нажатие спринта переключает бег
                if (Toggled && ((!moving && !AutoRun) || crouch)) Toggled = false; // стоп/присед сбрасывают
            }

            forward = AutoRun;
            sprint = (!ToggleMode && sprintHeld) || Toggled || ForwardLock || AutoRun; // удержание спринта — бег
        }
    }

    // Узел дерева исследований: рецепт, постройка или страница.
    public sealed class TechNode
    {
        public int Id;
        public TechKind Kind;
        public int Recipe = -1;       // Kind == Recipe
        public int Tier;

        public int Parent = -1;       // -1 — от корня
        public string Title = "";     // подпись, когда узел не рецепт и не постройка
        public StructureKind Piece;   // Kind == Piece
        public int Cost;

        public float X;               // координаты узла
        public float Y;

        public readonly System.Collections.Generic.List<int> Children = new System.Collections.Generic.List<int>();

        // Открыт сразу: корневой узел без стоимости.
        public bool AlwaysOpen => Kind == TechKind.Root && Parent < 0 && Cost == 0;

        public string Name => Kind switch
        {
            TechKind.Recipe => Items.Get(Items.Recipes[Recipe].Result).Name,
            TechKind.Piece => StructureDefs.Name(Piece),
            _ => Title,
        };
    }
}
