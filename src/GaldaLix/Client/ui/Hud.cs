using System;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class Hud : MonoBehaviour
    {
        void DrawResearchDetail(Recipe r, int scrap, float x, float y, float w, float h)
        {
            var c = _root.Client;
            // A flat card like the rest of the UI — no aura, no ring: a 4 %-alpha fill and a
            // 10 px corner are all the frame it gets.
            Round(new Rect(x, y, w, h), new Color(1, 1, 1, 0.04f), 10 * _u);
            float pad = 10 * _u;
            float btnH = Mathf.Clamp(h * 0.17f, 46 * _u, 60 * _u);
            float iconSide = Mathf.Clamp(w * 0.30f, 60 * _u, 104 * _u);
            bool learned = c.Blueprints.Knows(r);
            int have = c.Inv.CountOf(r.Result);
            bool researching = c.ResearchRecipe >= 0;
            float btnTop = y + h - btnH - pad;
            // A bar (when researching) sits between the viewport and the actions;
            // otherwise the full-width actions sit at the viewport's bottom.
            float barH = researching ? 44 * _u : 6 * _u;
            float viewBottom = btnTop - barH;
            float scrollH = Mathf.Max(0f, viewBottom - y);
            float endY = BeginScrollBox(_researchDetailBox, new Rect(x, y, w, scrollH), r.Id);

            // Icon, biggest: a lock badge on anything not yet open, a dot on a learned recipe.
            var icon = new Rect(pad, endY + pad, iconSide, iconSide);
            bool buyable = have > 0 && !learned;
            Round(icon, buyable
                ? new Color(0.35f, 0.25f, 0.10f, 0.6f) // a copy in hand: the warm "you
                : new Color(0, 0, 0, 0.3f),            // have one" card
                12 * _u);
            Ring(icon, buyable ? Accent : new Color(1, 1, 1, 0.22f),
                 Mathf.Max(1.5f, 2f * _u), 12 * _u);
            Icons.Draw(new Rect(icon.x + 8 * _u, icon.y + 8 * _u, iconSide - 16 * _u, iconSide - 16 * _u),
                       Icons.Item(r.Result), learned || have > 0 ? 1f : 0.30f);
            if (!learned && have == 0)
                DrawLock(new Rect(icon.center.x - 14 * _u, icon.center.y - 14 * _u, 28 * _u, 28 * _u),
                         new Color(1, 1, 1, 0.55f));
            if (learned)
                Round(new Rect(icon.xMax - 16 * _u, icon.y + 6 * _u, 10 * _u, 10 * _u), GoodCol, 5 * _u);

            float textX = icon.xMax + pad;
            float textW = w - pad - textX;
            float bodyW = w - 2 * pad;
            float textY;
            string inverse = ResearchDetailText(r, scrap, have, learned);
            if (textW >= 210 * _u)
            {
                // Room for a column: the whole text goes beside the icon.
                _tmp.text = inverse;
                float height = _richSmall.CalcHeight(_tmp, textW);
                GUI.Label(new Rect(textX, endY + pad, textW, height), inverse, _richSmall);
                textY = endY + pad + Mathf.Max(iconSide, height) + 10 * _u;
            }
            else
            {
                // A narrow column: the title goes beside the icon on its own, then the
                // rest full-width under it.
                int nl = inverse.IndexOf('\n');
                string head = nl >= 0 ? inverse.Substring(0, nl) : inverse;
                string body = nl >= 0 ? inverse.Substring(nl + 1) : "";
                _tmp.text = head;
                float headH = _richSmall.CalcHeight(_tmp, textW);
                GUI.Label(new Rect(textX, endY + pad, textW, headH), head, _richSmall);
                textY = endY + pad + Mathf.Max(iconSide, headH) + 6 * _u;
                if (body.Length > 0)
                {
                    _tmp.text = body;
                    float bodyH = _richSmall.CalcHeight(_tmp, bodyW);
                    GUI.Label(new Rect(pad, textY, bodyW, bodyH), body, _richSmall);
                    textY += bodyH + 10 * _u;
                }
            }
            string desc = Shared.Items.Get(r.Result).Desc;
            if (!string.IsNullOrEmpty(desc))
            {
                string shown = "<color=#a8acb0>" + desc + "</color>";
                _tmp.text = shown;
                float h2 = _richSmall.CalcHeight(_tmp, bodyW);
                GUI.Label(new Rect(pad, textY, bodyW, h2), shown, _richSmall);
                textY += h2;
            }
            EndScrollBox(_researchDetailBox, textY + pad);
            // The info badge rides over the icon, and only while the scroll hasn't carried
            // the icon off the top; the icon scrolls with the text.
            var infoBadge = new Rect(x + pad, y + pad + endY, iconSide, iconSide);
            if (infoBadge.y >= y) InfoBadge(infoBadge, r.Result);

            if (researching)
            {
                Recipe cur = Shared.Items.Recipes[c.ResearchRecipe];
                float f = 1f - c.ResearchRemainingNow / Mathf.Max(Research.Seconds(cur), 0.01f);
                var barR = new Rect(x + pad, btnTop - 38 * _u, w - pad * 2, 30 * _u);
                Icons.Draw(new Rect(barR.x, barR.y, 30 * _u, 30 * _u), cur.Result, 1f);
                ProgressBar(new Rect(barR.x + 38 * _u, barR.y + 10 * _u, barR.width - 38 * _u, 10 * _u),
                            f, new Color(0.65f, 0.55f, 1f));
                if (Btn(new Rect(x + pad, btnTop, w - pad * 2, btnH), "Отменить изучение", true, false,
                    BtnStyleFor("Отменить изучение", w - pad * 2), new Color(0.35f, 0.12f, 0.10f, FeedBonusFlash)))
                    c.SendCancelResearch();
            }
            else if (learned)
            {
                // Already unlocked: there's nothing to research, so the card's only job
                // is sending you to the recipe it opened.
                if (Btn(new Rect(x + pad, btnTop, w - pad * 2, btnH), "К крафту",
                    true, true))
                    ShowCraft(r);
            }
            else
            {
                float half = (w - pad * 3) / 2f;
                bool afford = have > 0 && !(scrap < Research.Cost(r, ResearchMode.Item)); // need the item AND enough scrap
                if (Btn(new Rect(x + pad, btnTop, half, btnH), "Изучить", afford, afford,
                        BtnStyleFor("Изучить", half)))
                    c.SendResearch(r.Id, ResearchMode.Item);
                // The recipe's node in the tech tree, if it has one.
                var techNode = TechTree.ForRecipe(r.Id);
                if (Btn(new Rect(x + pad * 2 + half, btnTop, half, btnH),
                        "В дереве", techNode != null, false, BtnStyleFor("В дереве", half)))
                    OpenTechTree(0, techNode.Id);
            }
        }

        /// <summary>The right half's body, pre-formatted as the rich text it's drawn with — cached
        /// by the only things it varies with, so the full rebuild runs only when one of them
        /// actually changes. Keyed by the blueprint table's version too, so a blueprint arriving
        /// updates the text on the very next frame.</summary>
        string ResearchDetailText(Recipe r, int scrap, int have, bool learned)
        {
            int key = ((r.Id * 31 + scrap) * 31 + Mathf.Min(have, 1)) * 2 + (learned ? 1 : 0);
            key = key * 31 + _root.Client.Blueprints.Version;
            if (key == _researchDetailKey && _researchDetailText != null) return _researchDetailText;
            _researchDetailKey = key;

            var sb = _sb; sb.Length = 0;
            sb.Append("<b>").Append(Shared.Items.Get(r.Result).Name)
              .Append("</b>  <color=#8a8e94>").Append(Shared.Items.CategoryName(r.Category)).Append("</color>\n");
            if (learned)
            {
                sb.Append("<color=#9fd08a>Изучено: делается во вкладке крафта у верстака</color>\n");
            }
            else
            {
                int cost = Research.Cost(r, ResearchMode.Item);
                var node = TechTree.ForRecipe(r.Id);
                sb.Append("<color=#a8acb0>").Append(Research.Seconds(r).ToString("0")).Append(" с у верстака</color>\n");
                sb.Append(have > 0 && scrap >= cost ? "<color=#9fd08a>" : "<color=#ff9a8a>")
                  .Append("С предметом: ").Append(cost).Append(" обломков")
                  .Append(have > 0 ? "" : " (нет предмета)")
                  .Append("</color>\n");
                if (node != null)
                    sb.Append(scrap >= node.Cost && TechTree.ParentOpen(node, _root.Client.Blueprints)
                        ? "<color=#9fd08a>" : "<color=#ffb070>")
                      .Append("В дереве технологий: ").Append(node.Cost).Append(" обломков")
                      .Append(TechTree.ParentOpen(node, _root.Client.Blueprints)
                        ? "" : ", сначала «" + TechTree.Get(node.Parent).Name + "»")
                      .Append("</color>");
            }
            return _researchDetailText = sb.ToString();
        }

        /// <summary>Which reticle an item shows — one switch over the item kinds. An item the
        /// table doesn't list falls through to the plain dot if it can be held, else to fists.</summary>
        static Reticle ReticleOf(ItemId item) => item switch
        {
            ItemId.None or ItemId.Count => Reticle.Fists,
            ItemId.Machete or ItemId.BoneKnife or ItemId.Katana or ItemId.Sword => Reticle.Blade,
            ItemId.Rock or ItemId.Hatchet or ItemId.Pickaxe
                or ItemId.MetalHatchet or ItemId.MetalPickaxe
                or ItemId.Club or ItemId.Hammer or ItemId.BoneClub or ItemId.StoneHatchet
                or ItemId.HeavyAxe or ItemId.StoneCrusher or ItemId.Chainsaw => Reticle.Tool,
            ItemId.Spear or ItemId.IronSpear or ItemId.Satchel or ItemId.BlastCharge => Reticle.Spear,
            ItemId.Bow => Reticle.Bow,
            ItemId.Crossbow => Reticle.Crossbow,
            ItemId.Pistol or ItemId.HeavyPistol or ItemId.PipeShotgun or ItemId.FlareGun => Reticle.Pistol,
            ItemId.Rifle or ItemId.Smg or ItemId.AssaultRifle or ItemId.MachineGun or ItemId.DrumSmg => Reticle.Rifle,
            ItemId.PipeGun => Reticle.Shotgun,
            ItemId.RocketLauncher => Reticle.Rocket,
            _ when HeldItems.Holdable(item) => Reticle.Dot, // carried but not acted with
            _ => Reticle.Fists,
        };

        static void Line(Rect r, Color c)
        {
            // Dark under a light — the shadow frame scales off the colour's alpha,
            // so a dimmed colour drags the shade down to match it.
            Fill(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2),
                 new Color(0, 0, 0, ReticleShade.a * c.a));
            Fill(r, c);
        }

        /// <summary>One bar of a star drawn OUTWARD from the aimpoint, rotated in place through
        /// the GUI matrix, and from r0 rather than the centre so the middle stays clear. Goes
        /// through Line, so the usual dark frame comes with it.</summary>
        void Spoke(float cx, float cy, float angle, float r0, float r1, float th, Color c)
        {
            var saved = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, new Vector2(cx, cy));
            Line(new Rect(cx + r0, cy - th / 2f, r1 - r0, th), c);
            GUI.matrix = saved;
        }

        /// <summary>How many pixels an angle covers on screen — from the camera's own field of
        /// view, not a table: a zoom is a different FIELD OF VIEW, hence a different scale.</summary>
        float AnglePx(float deg)
        {
            float half = (_root.View != null && _root.View.Cam != null) ? _root.View.Cam.fieldOfView : 60f;
            return Mathf.Tan(deg * Mathf.Deg2Rad) / Mathf.Tan(half * 0.5f * Mathf.Deg2Rad) * Screen.height * 0.5f;
        }

        /// <summary>How far below the aimline a round is by the time it's `distance` away — the
        /// projectile's own arc (d/speed seconds at ½·g·t², drag left out), so a mark under the
        /// hairline reads as "that's where this round will land if you don't adjust".</summary>
        static float DropDeg(float speed, float gravity, float distance)
        {
            float t = distance / Mathf.Max(1f, speed);
            return Mathf.Atan2(0.5f * gravity * t * t, distance) * Mathf.Rad2Deg;
        }

        /// <summary>The screen's aim reticle — a different cursor per ITEM, because the cursor
        /// tells you what's about to happen: a knife's two strokes are its swings, a tool's
        /// ring is its reach. Anything holdable but unlisted gets the plain cross.</summary>
        void DrawReticle(float cx, float cy, bool aimedUse)
        {
            // Driving: no cursor at all.
            if (_root.Client.InVehicle) return;
            // A held gun that's scoped in draws the scope lens instead, one at holo aim
            // the holo dot.
            var weapons = _root.View != null ? _root.View.Weapons : null;
            var item = _root.BuildMode ? ItemId.Hammer : _root.Client.Inv.Slots[_root.HotbarSlot].Item;
            Reticle look = ReticleOf(item);
            bool scope = _root.HoldingGun && weapons != null && weapons.Active;
            float u = _u;
            float dot = Mathf.Max(1f, 2 * u), twig = 3 * u;
            if (scope && weapons.ScopedIn) { DrawScope(cx, cy); return; }
            if (scope && weapons.HoloIn) { DrawHoloDot(cx, cy, weapons.AimBlend); return; }
            // An aimed use gets a warm ring round the centre, unless a gun is mostly aimed in.
            if (aimedUse && (!scope || weapons.AimBlend < 0.5f))
                Ring(new Rect(cx - 9 * u, cy - 9 * u, 18 * u, 18 * u), new Color(1f, 0.85f, 0.5f, 0.95f),
                     Mathf.Max(1.5f, TechMaxZoom * u), 9 * u);
            // The cross fades out as a gun's aim blends in.
            float crossOn = scope ? 1f - weapons.AimBlend : 1f;
            if (crossOn < 0.05f) return;
            var accent = new Color(ReticleCol.r, ReticleCol.g, ReticleCol.b, ReticleCol.a * crossOn);
            var dimmed = new Color(1f, 1f, 1f, 0.55f * crossOn);
            if (look != Reticle.Shotgun && look != Reticle.Rocket)
                Round(new Rect(cx - twig * 0.8f, cy - twig * 0.8f, twig * 1.6f, twig * 1.6f), accent, twig);

            // An aimed use without a gun stops at the centre dot.
            if (aimedUse && !scope) return;

            // A held gun opens the gap by its current spread.
            float spread = scope ? AnglePx(weapons.Spread) + 4 * u : 0f;

            switch (look)
            {
                case Reticle.Fists:
                    // Knuckles, not guns: two small brackets either side of the centre.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Line(new Rect(cx + side * 9 * u - dot / 2, cy - 5 * u, dot, 10 * u), dimmed);
                        Line(new Rect(cx + side * 9 * u - (side > 0 ? 4 * u : 0), cy - 5 * u - dot / 2, 4 * u, dot), dimmed);
                        Line(new Rect(cx + side * 9 * u - (side > 0 ? 4 * u : 0), cy + 5 * u - dot / 2, 4 * u, dot), dimmed);
                    }
                    break;
                case Reticle.Blade:
                    // A knife's two strokes through the centre.
                    Spoke(cx, cy, -40, 6 * u, 15 * u, dot, dimmed);
                    Spoke(cx, cy, 140, 6 * u, 15 * u, dot, dimmed);
                    break;
                case Reticle.Tool:
                    // The ring a tool breaks things with.
                    Ring(new Rect(cx - 8 * u, cy - 8 * u, 16 * u, 16 * u), dimmed, dot, 8 * u);
                    break;
                case Reticle.Spear:
                    Line(new Rect(cx - dot / 2, cy - 18 * u, dot, 10 * u), dimmed);
                    Line(new Rect(cx - dot / 2, cy + 8 * u, dot, 10 * u), dimmed);
                    // The charge ring: big while it's winding, tight and gold when it's ready.
                    if (_root.ThrowRaise > 0f)
                    {
                        float rr = Mathf.Lerp(26f, 8f, _root.ThrowRaise) * u;
                        var c = _root.ThrowRaise >= 1f ? new Color(1f, 0.85f, 0.4f, 0.95f) : new Color(1, 1, 1, 0.75f);
                        Ring(new Rect(cx - rr, cy - rr, rr * 2, rr * 2), c, dot, rr);
                    }
                    break;
                case Reticle.Bow:
                case Reticle.Crossbow:
                {
                    // Each weapon's own arc, drawn where the round will actually land, so a
                    // mark under the eye IS where the next shot will lie at that range.
                    var arc = Ranged.Get(item);
                    float pull = look == Reticle.Bow ? _root.BowDraw : 1f;
                    float spd = Ranged.LaunchSpeed(arc, look == Reticle.Bow ? Mathf.Max(pull, 0.6f) : 1f);
                    var marks = arc.ZeroRange > 0f ? Ranged.CrossbowMarks : Ranged.BowMarks;
                    for (int i = 0; i < marks.Length; i++)
                    {
                        float y = cy + AnglePx(arc.ZeroRange > 0f
                            ? Ranged.DropBelowAimDeg(arc, spd, marks[i])
                            : DropDeg(spd, arc.Gravity, marks[i]));
                        // Each further mark shorter than the last — the ladder reads as
                        // one curve going down the screen, not a row of identical ticks.
                        float depth = (7 - i * 1.6f) * u;
                        Line(new Rect(cx - depth, y - dot / 2, depth * 2, dot), dimmed);
                    }
                    // Short strokes either side of the centre.
                    Line(new Rect(cx - 16 * u, cy - dot / 2, 9 * u, dot), dimmed);
                    Line(new Rect(cx + 7 * u, cy - dot / 2, 9 * u, dot), dimmed);

                    // The draw (bow only): four spokes close in as the string comes back
                    // and turn gold at full draw.
                    if (look == Reticle.Bow && _root.Drawing)
                    {
                        float r = Mathf.Lerp(28f, 9f, pull) * u;
                        var c = pull >= 1f ? new Color(1f, 0.85f, 0.4f, 0.95f) : new Color(1f, 1f, 1f, 0.8f);
                        for (int i = 0; i < 4; i++)
                            Spoke(cx, cy, 45 + i * 90, r, r + 7 * u, dot, c);
                    }
                    // The crossbow adds the gun gap over its marks.
                    if (look == Reticle.Crossbow) DrawGunGap(cx, cy, spread, 6 * u, dot, accent);
                    break;
                }
                case Reticle.Pistol:
                    DrawGunGap(cx, cy, spread, 6 * u, dot, accent);
                    break;
                case Reticle.Rifle:
                    DrawGunGap(cx, cy, spread, 11 * u, dot, accent);
                    break;
                case Reticle.Shotgun:
                {
                    // A pellet cloud is a disc: a ring with four spokes opens to the
                    // spread, framing where the pellets will land.
                    float ar = Mathf.Max(10 * u, spread);
                    Ring(new Rect(cx - ar, cy - ar, ar * 2, ar * 2), accent, dot, ar);
                    for (int i = 0; i < 4; i++) Spoke(cx, cy, i * 90, ar, ar + 5 * u, dot, accent);
                    Round(new Rect(cx - twig * 0.6f, cy - twig * 0.6f, twig * 1.2f, twig * 1.2f), accent, twig);
                    break;
                }
                case Reticle.Rocket:
                {
                    // The rocket's fall at 2.5 m/s²: drop lines under the eye at
                    // 50/100/150 m where the round is by then, shorter the further down
                    // the screen they get, over a hairline reaching there.
                    var rs = Weapons.Get(ItemId.RocketLauncher);
                    Ring(new Rect(cx - 7 * u, cy - 7 * u, NearAngle * u, NearAngle * u), accent, dot, 1 * u);
                    Line(new Rect(cx - 22 * u, cy - dot / 2, 13 * u, dot), accent);
                    Line(new Rect(cx + 9 * u, cy - dot / 2, 13 * u, dot), accent);
                    float[] marks = { 50f, 100f, 150f };
                    for (int i = 0; i < marks.Length; i++)
                    {
                        float y = cy + AnglePx(DropDeg(rs.Velocity, 2.5f, marks[i]));
                        float depth = (10 - i * 2.5f) * u;
                        Line(new Rect(cx - depth, y - dot / 2, depth * 2, dot), dimmed);
                    }
                    Line(new Rect(cx - dot / 2, cy + 7 * u, dot,
                        AnglePx(DropDeg(rs.Velocity, 2.5f, 150f)) - 6 * u), new Color(1f, 1f, 1f, 0.3f * crossOn));
                    break;
                }
                default:
                {
                    // Anything else gets the plain gap cross — except in touch mode,
                    // where it's left off.
                    if (!Settings.TouchMode)
                        DrawGunGap(cx, cy, 6 * u, 9 * u, dot, new Color(1, 1, 1, 0.55f));
                    break;
                }
            }
        }

        /// <summary>The four strokes around an open gap.</summary>
        void DrawGunGap(float cx, float cy, float gap, float len, float th, Color c)
        {
            Line(new Rect(cx - gap - len, cy - th / 2, len, th), c);
            Line(new Rect(cx + gap, cy - th / 2, len, th), c);
            Line(new Rect(cx - th / 2, cy - gap - len, th, len), c);
            Line(new Rect(cx - th / 2, cy + gap, th, len), c);
        }

        /// <summary>The holo-sight look: a red dot with a soft red glow and a faint ring,
        /// fading in over the last stretch of the aim blend.</summary>
        /// <param name="cx">Centre x.</param>
        /// <param name="cy">Centre y.</param>
        void DrawHoloDot(float cx, float cy, float aim)
        {
            float k = Mathf.Clamp01((aim - 0.8f) / (1f - 0.8f));

            float r = TechMaxZoom * _u;
            Round(new Rect(cx - 2.2f * r, cy - 2.2f * r, 4.4f * r, 4.4f * r), new Color(1f, 0.2f, 0.12f, 0.18f * k), r * TechMaxZoom);
            Round(new Rect(cx - r, cy - r, r * 2f, r * 2f), new Color(1f, 0.25f, 0.15f, 0.95f * k), r);
            float ring = 13f * _u;
            Ring(new Rect(cx - ring, cy - ring, ring * 2f, ring * 2f),
                new Color(1f, 0.25f, 0.15f, 0.55f * k), Mathf.Max(1f, 1.3f * _u), ring);
        }

        /// <summary>The scope view: the lens texture fades to black past its clear circle,
        /// the screen outside the lens square is blacked out, and the glass carries a dark
        /// reticle with mil-dots and a small red centre dot.</summary>
        void DrawScope(float cx, float cy)
        {
            if (_scopeTex == null) _scopeTex = MakeScopeTexture(256);
            float size = Mathf.Min(Screen.width, Screen.height) * 0.98f;
            var rect = new Rect(cx - size / 2f, cy - size / 2f, size, size);
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(rect, _scopeTex, ScaleMode.StretchToFill, true);

            // The blackout: screen rim to the lens square, overlapping it by a pixel.
            Color darkener = Color.black;
            Fill(new Rect(0, 0, rect.x + 1, Screen.height), darkener);
            Fill(new Rect(rect.xMax - 1, 0, Screen.width - rect.xMax + 1, Screen.height), darkener);
            Fill(new Rect(0, 0, Screen.width, rect.y + 1), darkener);
            Fill(new Rect(0, rect.yMax - 1, Screen.width, Screen.height - rect.yMax + 1), darkener);

            // The crosshair, sized with the glass (0.42·size is the plate's half-width),
            // not a fixed-pixel cross: thin lines in the middle, thick posts outside.
            float plate = size * 0.42f;
            float bar = Mathf.Max(1f, 1.2f * _u);
            float gap = Mathf.Max(3f, 4f * _u);
            float len = plate * 0.3f;
            Color mark = new Color(0.03f, 0.03f, 0.03f, 0.95f);
            Fill(new Rect(cx - len, cy - bar / 2, len * 2, bar), mark);
            Fill(new Rect(cx - bar / 2, cy - len, bar, len * 2), mark);
            Fill(new Rect(cx - plate, cy - gap / 2, plate - len, gap), mark);
            Fill(new Rect(cx + len, cy - gap / 2, plate - len, gap), mark);
            Fill(new Rect(cx - gap / 2, cy + len, gap, plate - len), mark);
            for (int i = 1; i <= 3; i++) // the lower mil-dots
            {
                float y = cy + len * i / 3.5f, b = 1.6f * _u;
                Round(new Rect(cx - b, y - b, b * 2, b * 2), mark, b);
            }
            // The aim dot, small and red, at the glass's exact center.
            Round(new Rect(cx - 1.5f * _u, cy - 1.5f * _u, 3 * _u, 3 * _u), new Color(0.9f, 0.15f, 0.1f, 0.9f), 1.5f * _u);
        }

        /// <summary>The scope lens, generated not authored: one vignette field — clear inside,
        /// a faint darkening ring, and sharp to black past the rim. Bilinear filtering keeps it
        /// smooth at any size on screen.</summary>
        static Texture2D MakeScopeTexture(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float nx = (x + 0.5f) / n * 2f - 1f, ny = (y + 0.5f) / n * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                // The vignette: the clear circle ends towards the rim.
                float black = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.8f, 0.98f, r));
                // A faint ring darkening further in.
                float ring = Mathf.InverseLerp(0.55f, 0.85f, r) * 0.22f;
                float alpha = Mathf.Clamp01(Mathf.Max(black, ring));
                px[y * n + x] = new Color(0.010f, 0.012f, 0.020f, alpha); // near-black cool blue
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        /// <summary>Opens settings on a given tab and, for controls, sub-tab — the doors that
        /// aim at one place rather than remembering where the menu was left.</summary>
        public void ShowSettings(int tab, int sub)
        {
            _root.Paused = true;
            SettingsOpen = true;
            _setTab = Mathf.Clamp(tab, 0, SetTabs.Length - 1);
            _ctlTab = Mathf.Clamp(sub, 0, CtlTabs.Length - 1);
        }

        void OpenSettings()
        {
            SettingsOpen = true;
            _rebind = -1;
        }

        void CloseSettings()
        {
            SettingsOpen = false;
            _rebind = -1;
            Settings.Save();
            VoiceSettings.Save();
        }

        float _rowH => 50f * _u;

        // --- Settings widgets --------------------------------------------------

        // A row's label, with an optional value appended in a rich-text orange tag.
        void RowLabel(Rect r, string text, string value = null)
        {
            GUI.Label(r, value == null ? text : text + "  <color=#ffc060>" + value + "</color>", _label);
        }

        /// <summary>A permanently-laid-out option with a captioned button per choice; returns
        /// the (possibly changed) index. `labelW` lets a column make its rows agree on one
        /// gutter instead of each sizing its own.</summary>
        int Choice(float x, ref float y, float w, string label, string[] options, int value, float labelW = -1f)
        {
            float labelWidth = labelW > 0 ? labelW : Mathf.Min(260 * _u, w * 0.30f);
            float pad = 8 * _u, rowH = _rowH;
            RowLabel(new Rect(x, y, labelWidth, rowH), label);
            float btnW = (w - labelWidth - pad * (options.Length - 1)) / options.Length;
            for (int i = 0; i < options.Length; i++)
            {
                if (Btn(new Rect(x + labelWidth + i * (btnW + pad), y + 3 * _u, btnW, rowH - 6 * _u),
                    options[i], true, value == i, _btnSmall))
                {
                    value = i;
                    Settings.Dirty = true;
                }
            }
            y += rowH + 6 * _u;
            return value;
        }

        bool Toggle(float x, ref float y, float w, string label, bool value, string note = null)
        {
            float rowH = _rowH;
            float btnW = Mathf.Min(150 * _u, w * 0.34f);
            float textW = w - btnW - 10 * _u;
            float height = rowH;
            RowLabel(new Rect(x, y, textW, note != null ? rowH * 0.6f : rowH), label);
            if (note != null)
            {
                string shown = "<color=#9aa0a6>" + note + "</color>";
                _tmp.text = shown;
                float noteH = Mathf.Max(rowH * 0.48f, _note.CalcHeight(_tmp, textW));
                GUI.Label(new Rect(x, y + rowH * 0.52f, textW, noteH), shown, _note);
                // Grow with the note so the next row doesn't start inside it.
                height = Mathf.Max(rowH, rowH * 0.52f + noteH);
            }
            if (Btn(new Rect(x + w - btnW, y + 3 * _u, btnW, rowH - 6 * _u),
                    value ? "Вкл" : "Выкл", true, value, _btnSmall))
            {
                value = !value;
                Settings.Dirty = true;
            }
            y += height + 6 * _u;
            return value;
        }

        float SliderRow(float x, ref float y, float w, string label, string valueText, float value, float min, float max, bool enabled = true)
        {
            var prev = GUI.color;
            if (!enabled) GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.4f);
            RowLabel(new Rect(x, y, w, 28 * _u), label, valueText);
            y += 28 * _u;
            float result = Slider(new Rect(x, y, w, 34 * _u), value, min, max);
            GUI.color = prev;
            y += 42 * _u;
            if (!enabled) return value; // a disabled row keeps its value
            if (Mathf.Abs(result - value) > 0.0001f)
            {
                Settings.Dirty = true;
                return result;
            }
            return value;
        }

        static string Pct(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }
        static string X(float v) { return "×" + v.ToString("0.00"); }
    }
}
