/*
 * Drives a scripted capture session. The parameterless Run connects, waits until the client is in
 * game or quits after about a minute, and then applies the capture settings. Run(string) takes one
 * roll line, splits it into tokens and dispatches on the first token through a large switch. Each
 * case does one of three things: sets override fields on the view, HUD, vehicle or weapon classes;
 * sends a request through the client or the optional second character in _bot; or yields to wait
 * out time, frames or a nested coroutine. A word the switch does not know passes to a chain of
 * further handlers, and the first handler that accepts it wins.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// Screenshot-driven validation. Connects, reads a roll file of directives, one per line,
    /// renders frames, and quits. Some of the roll lines:
    ///   time <0-1>                       set the day/night cycle
    ///   wait <seconds>
    ///   swinghit                         one melee swing, waiting out its windup
    ///   swing [<n> [<gap>]]              one swing pose, or n attacks gap seconds apart
    ///                                    (default 0.6)
    ///   shoot                            fire the held weapon once
    ///   shot <name>                      save a screenshot
    /// </summary>
    public sealed partial class ShotRunner : MonoBehaviour
    {
        // The run's start: connect (the address TryStart chose), or say why not and quit; then the settings
        // the pictures are taken with.
        private IEnumerator Run()
        {
            yield return null;
            _root.Connect();
            // Polls every 0.1 s for at most 600 tries, so the wait lasts about 60 s plus frame
            // slack before the run gives up.
            for (var i = 0; i < 600 && !_root.InGame; i++)
                yield return new WaitForSeconds(0.1f);
            // Checks InGame again because the loop above can also end by running out of tries.
            if (!_root.InGame)
            {
                Log($"could not connect: {_root.MenuMessage}");
                // Application.Quit is ignored in the Unity editor, so the yield break below is
                // what actually stops this coroutine there.
                Application.Quit();
                yield break;
            }
            HideHud = true;
            // vSync is turned off so that targetFrameRate governs the frame rate: 60 on mobile,
            // and -1 (the platform default, uncapped once vSync is off) elsewhere.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = Settings.IsMobile ? 60 : -1;
            // Holds two seconds after entering the game before the coroutine finishes.
            yield return new WaitForSeconds(2f);
        }

        // One line of the roll through the command switch; RunOne hands it every line its own piece doesn't take.
        private IEnumerator Run(string raw)
        {
            {
                // The line is trimmed first, so an indented "#" still marks a comment and a line
                // of only whitespace is skipped.
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) yield break;
                // Runs of spaces or tabs collapse because empty entries are dropped, and p[0]
                // always exists because the trimmed line is not empty.
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var view = _root.View;
                // The probe sees every non-blank, non-comment line before dispatch, including
                // words that no case handles.
                if (_probe != null) _probe.Command(line);
                // A case that reads p[1] or any later index expects that token to be present on
                // the line.
                switch (p[0])
                {
                    case "wait":
                        yield return new WaitForSeconds(Num(1, ref p));
                        break;

                    case "social":
                        yield return SocialCmd(p);
                        break;

                    case "time":
                        view.DayTimeOverride = Num(1, ref p);
                        break;

                    case "hud":
                        // Only the token "0" hides the HUD; any other value shows it.
                        HideHud = p[1] == "0";
                        break;

                    case "quality":  // "quality <level>": Unity quality level by index
                        // The true argument lets Unity apply the expensive changes that come with
                        // the new level.
                        QualitySettings.SetQualityLevel(int.Parse(p[1]), true);
                        // A Unity quality level carries its own vSync count, so vSync is zeroed
                        // again after the switch to keep the frame rate uncapped.
                        QualitySettings.vSyncCount = 0;
                        break;

                    case "held":
                        // An ItemId pins that model; "none" pins no model and "bare" the bare hands.
                        HeldOverride = p[1] == "none" ? ItemId.Count
                            : p[1] == "bare" ? ItemId.None
                            : (ItemId)Enum.Parse(typeof(ItemId), p[1]);
                        // Clears HideHeld so the pinned model is actually drawn.
                        view.HideHeld = false;
                        break;

                    case "cam":
                        Camera(p, view);
                        break;

                    case "slot":
                        _root.HotbarSlot = int.Parse(p[1]);
                        break;

                    case "look":
                        Look(p);
                        break;

                    case "swinghit":
                    {
                        // One melee swing, then wait out the held item's windup.
                        view.PlaySwing();
                        // The windup is looked up for the item in the currently selected hotbar
                        // slot of the client inventory, so "slot" affects how long this waits.
                        yield return new WaitForSeconds(Melee.Windup(
                            _root.Client.Inv.Slots[_root.HotbarSlot].Item));
                        break;
                    }

                    case "swing":  // "swing <count> [<gap>]": attack count times, gap seconds apart
                    {
                        // With no count this plays a single swing pose and does not wait; with a
                        // count it performs real attacks instead.
                        if (p.Length < 2) { view.PlaySwing(); break; }
                        // The count is parsed once in the initializer. For example, "swing 3 0.4"
                        // attacks three times with a 0.4 s wait after each, 1.2 s in all,
                        // including the wait after the last attack.
                        for (int n = 0, count = int.Parse(p[1]); n < count; n++)
                        {
                            _root.Attack();
                            yield return new WaitForSeconds(p.Length > 2 ? Num(2, ref p) : 0.6f);
                        }
                        break;
                    }

                    case "shoot":
                        view.PlayAttack(true, false);
                        break;

                    case "use":  // one use of the held consumable
                        view.PlayUse();
                        break;

                    case "swingat":  // "swingat off" or "swingat <sec> [hit] [back]"
                        // "off" stores the -1 sentinel; otherwise the second token is the time to
                        // hold the swing at.
                        view.SwingOverride = p[1] == "off" ? -1 : Num(1, ref p);
                        // IndexOf > 1 looks only at tokens after the time argument. So "swingat
                        // 0.3 hit" sets Hit and clears Back, and each call sets both flags afresh.
                        view.SwingOverrideHit = Array.IndexOf(p, "hit") > 1;
                        view.SwingOverrideBack = Array.IndexOf(p, "back") > 1;
                        break;

                    case "useat":
                        // Uses the same -1 sentinel for "off" as swingat.
                        ViewModel.UseFreeze = p[1] == "off" ? -1 : Num(1, ref p);
                        break;

                    case "drawat":
                        WeaponView.DrawFreeze = p[1] == "off" ? -1 : Num(1, ref p);
                        break;

                    case "fpclips":
                        FpClip.Enabled = p[1] == "1";
                        break;

                    case "fidget":
                        Fidget(p);
                        break;

                    case "fptune":
                        FpTune(p[1], Num(2, ref p));
                        break;

                    case "clipelbows":
                        ViewModel.ClipElbows = p[1] == "1";
                        // The neutral value changes only when a third token is given; otherwise
                        // the earlier value stays.
                        if (p.Length > 2) ViewModel.ClipElbowNeutral = Num(2, ref p);
                        break;

                    case "crouch":  // "crouch 0|1": hold or release the crouch toggle
                        _root.Controls.CrouchToggled = p[1] == "1";
                        break;

                    case "aim":  // "aim 1": freeze ADS; "aim 0": hip
                        AimOverride = p[1] == "1";
                        // The flag is stored both on the runner and on the root, which keeps the
                        // two copies in step.
                        _root.AimOverride = AimOverride;
                        break;

                    case "shot":
                        // Waits for the end of the frame so the capture sees a fully rendered
                        // frame.
                        yield return new WaitForEndOfFrame();
                        // The file goes into _dir as "<name>.png"; a name that repeats overwrites
                        // the earlier picture.
                        var path = Path.Combine(_dir, $"{p[1]}.png");
                        ScreenCapture.CaptureScreenshot(path);
                        Log($"shot {path}");
                        // Two more frames pass after the request before the next roll line starts.
                        yield return null;
                        yield return null;
                        // Releases the effect freeze that "fire" or "fxfreeze 1" set, so one
                        // frozen pose serves one screenshot.
                        WeaponFx.Freeze = false;
                        break;

                    case "fps":  // "fps <seconds> <label>": time the frames of a span, report avg/worst
                    {
                        var seconds = Num(1, ref p);
                        float acc = 0f, worst = 0f;
                        int frames = 0;
                        // Sums unscaledDeltaTime so that a changed timeScale does not skew the
                        // timing, and stops once the sum reaches the span.
                        while (acc < seconds)
                        {
                            yield return null;
                            var d = Time.unscaledDeltaTime;
                            acc += d;
                            frames++;
                            worst = Mathf.Max(worst, d);
                        }
                        // Average frame time is total time divided by frames. For example, 120
                        // frames over 2.0 s reports 60.0 fps, 16.67 ms average, and the worst
                        // single delta in ms.
                        float avg = acc / Mathf.Max(1, frames);
                        // The label p[2] must be present.
                        Log($"fps {p[2]}: {frames / acc:0.0} fps avg, {avg * 1000f:0.00} ms avg, " +
                            $"worst {worst * 1000f:0.0} ms over {frames} frames, " +
                            $"quality {QualitySettings.names[QualitySettings.GetQualityLevel()]}, " +
                            $"{Screen.width}x{Screen.height}");
                        break;
                    }

                    case "bench":
                        yield return Bench(p);
                        break;

                    case "census":
                        Census(p.Length > 1 ? p[1] : "");
                        break;

                    case "opt":
                        Opt(p);
                        break;

                    case "teleport":  // "teleport <x> <z>": admin move
                        // The first and second numbers are sent as x and z.
                        _root.Client.SendAdminTeleport(Num(1, ref p), Num(2, ref p));
                        break;

                    case "stats":
                        // The label is optional and only tags the log line.
                        Log($"stats {(p.Length > 1 ? p[1] : "")}: {ResourceStats()}");
                        break;

                    case "audio":  // "audio <label>": what the audio has played
                        // When there is no GameAudio instance, "no audio" is logged instead of
                        // stats.
                        Log($"audio {(p.Length > 1 ? p[1] : "")}: " +
                            (GameAudio.I != null ? GameAudio.I.PlayedStats() : "no audio"));
                        break;

                    case "audioclips":  // "audioclips <label>": the recent clips
                        Log($"audioclips {(p.Length > 1 ? p[1] : "")}: " +
                            (GameAudio.I != null ? GameAudio.I.RecentClips() : "no audio"));
                        break;

                    case "audiolog":  // "audiolog 1": print every clip to the player log
                        // The flag turns on only for "1"; "audiolog" alone or any other value
                        // turns it off.
                        GameAudio.LogClips = p.Length > 1 && p[1] == "1";
                        break;

                    case "audiorec":
                        // "audiorec <file> <seconds>": hear what the run plays
                        AudioTap.Ensure(view.Cam != null ? view.Cam.gameObject : null);
                        Log($"audiorec {p[1]}: {AudioTap.Record(Path.Combine(_dir, p[1] + ".wav"), Num(2, ref p))}");
                        break;

                    case "audiorounds":  // own and remote round counts
                        Log($"audiorounds {(p.Length > 1 ? p[1] : "")}: " +
                            (GameAudio.I != null
                                ? $"own {GameAudio.I.OwnRounds} remote {GameAudio.I.RemoteRounds}" : "no audio"));
                        break;

                    case "clearclips":  // reset the clip ledger
                        // Does nothing when there is no audio instance.
                        GameAudio.I?.ClearRecent();
                        break;

                    case "tech":
                        Tech(p);
                        break;

                    case "ui":  // "ui close" / "ui inv" / anything else: the workbench
                        // "close" shuts the inventory and also asks the server to close an open
                        // container; "inv" opens the inventory; any other word opens the
                        // workbench, in research mode only for "research".
                        if (p[1] == "close") { _root.InventoryOpen = false; if (_root.Client.OpenContainer != null) _root.Client.SendCloseContainer(); }
                        else if (p[1] == "inv") _root.InventoryOpen = true;
                        else _root.OpenWorkbench(p[1] == "research");
                        break;

                    case "touch":
                        Settings.ShowTouchButtons = p[1] == "1";
                        _root.Controls.ReleaseAll();
                        break;

                    case "card":  // "card off" or an item id: pin that object's card
                        // "off" maps to ItemId.None to unpin; any other token must parse as an
                        // ItemId name.
                        _root.GetComponent<Hud>().PinCard(p[1] == "off"
                            ? ItemId.None : (ItemId)Enum.Parse(typeof(ItemId), p[1]));
                        break;

                    case "tp":  // "tp <0|1> [orbitYaw [distance]]"
                        // Any value other than "1" turns the third-person view off.
                        ThirdPersonView.On = p[1] == "1";
                        if (p.Length > 2)
                            ThirdPersonView.OrbitYaw = float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
                        if (p.Length > 3)
                            ThirdPersonView.Distance = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case "toast":
                        // Rejoins every token after the command with single spaces, so any
                        // original extra spacing in the message is lost.
                        _root.ShowToast(string.Join(" ", p, 1, p.Length - 1));
                        break;

                    case "pause":
                        _root.Paused = p[1] == "1";
                        break;

                    case "credits":  // "credits 1 [stopAt]" or "credits 0"
                        _root.GetComponent<Hud>()
                            .OpenCredits(p[1] == "1", p.Length > 2 ? Num(2, ref p) : 0f);
                        break;

                    case "interact":
                        _root.Interact();
                        // Holds half a second after the interaction before the next line.
                        yield return new WaitForSeconds(0.5f);
                        break;

                    case "usekey":
                        _root.UseNow();
                        yield return new WaitForSeconds(0.5f);
                        break;

                    case "build":  // "build <Kind>" or "build off": force the ghost
                        // "off" clears the forced ghost with StructureKind.None.
                        _root.BuildKind = p[1] == "off"
                            ? StructureKind.None
                            : (StructureKind)Enum.Parse(typeof(StructureKind), p[1]);
                        break;

                    case "pickcraft":  // "pickcraft <ItemId>", the page's Craft button
                        var it2 = (ItemId)Enum.Parse(typeof(ItemId), p[1]);
                        // Takes the first recipe with Tier at or below zero that yields the item;
                        // if none matches, the line does nothing.
                        var rec2 = System.Linq.Enumerable.FirstOrDefault(
                            Items.Recipes, r2 => r2.Tier <= 0 && r2.Result == it2);
                        if (rec2 == null) break;
                        _root.GetComponent<Hud>().PickCraft(rec2.Id);
                        break;

                    case "pickslot":  // "pickslot <n>", the page's hovered-slot source
                        _root.GetComponent<Hud>().PickSlot(0, int.Parse(p[1]));
                        break;

                    case "thirst":  // "thirst <0..100>"
                        Hud.ThirstOverride = Num(1, ref p);
                        break;

                    case "death":  // "death 1|0"
                        Hud.PreviewDeath = p[1] == "1";
                        break;

                    case "disconnect":
                        _root.Disconnect();
                        yield return new WaitForSeconds(0.5f);
                        break;

                    case "gain":  // "gain <ItemId> <n>": fake a pickup, for the harvest screen
                        _root.GetComponent<Hud>().PreviewGain(
                            (ItemId)Enum.Parse(typeof(ItemId), p[1]), int.Parse(p[2]));
                        break;

                    case "craft":  // "craft <outputItemId>"
                    {
                        // Finds a recipe the same way as pickcraft, but sends the craft request to
                        // the server rather than choosing it on the HUD page.
                        var item = (ItemId)Enum.Parse(typeof(ItemId), p[1]);
                        var recipe = Array.Find(Items.Recipes,
                            r => r.Tier <= 0 && r.Result == item);
                        if (recipe == null) break;
                        _root.Client.SendCraft(recipe.Id);
                        break;
                    }

                    case "pick":  // "pick <ItemId>", the research screen's Pick button
                    {
                        // Research.ForItem returning null makes the line a no-op.
                        var learn = Research.ForItem((ItemId)Enum.Parse(typeof(ItemId), p[1]));
                        if (learn == null) break;
                        _root.GetComponent<Hud>().PickResearch(learn.Id);
                        break;
                    }

                    case "research":  // "research <ItemId> [scheme]": request the grant from the server
                    {
                        var point = Research.ForItem((ItemId)Enum.Parse(typeof(ItemId), p[1]));
                        if (point == null) break;
                        // Scheme mode applies only when the third token is exactly "scheme";
                        // otherwise Item mode is used.
                        _root.Client.SendResearch(point.Id,
                            p.Length > 2 && p[2] == "scheme"
                                ? ResearchMode.Scheme : ResearchMode.Item);
                        break;
                    }

                    case "equip":  // "equip <ItemId>": carry the item
                        yield return Equip((ItemId)Enum.Parse(typeof(ItemId), p[1]));
                        break;

                    case "give":  // "give <ItemId> [n]": admin-give the item
                        // The count defaults to 1.
                        yield return Give((ItemId)Enum.Parse(typeof(ItemId), p[1]),
                            p.Length > 2 ? int.Parse(p[2]) : 1);
                        break;

                    case "iconpng":  // "iconpng <modelKey | Item:<ItemId> | All:<StructureKind>> [size]": render and save a file
                    {
                        // The icon size defaults to 256, giving a square texture of size by size.
                        int size = p.Length > 2 ? int.Parse(p[2]) : 256;
                        var pix = IconStudio.Render(p[1], size);
                        // A null pixel array means no model for the key, which is logged and
                        // writes no file.
                        if (pix == null) { Log($"iconpng {p[1]}: no model"); break; }
                        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                        tex.SetPixels32(pix);
                        tex.Apply();
                        // Slashes and plus signs in the key become underscores so the key can
                        // serve as a file name; for example "a/b+c" is saved as
                        // "a_b+c"→"a_b_c.png".
                        File.WriteAllBytes(Path.Combine(_dir, $"{p[1].Replace('/', '_').Replace('+', '_')}.png"), tex.EncodeToPNG());
                        // A Texture2D is a Unity object that garbage collection does not free, so
                        // it is destroyed once it has been encoded.
                        UnityEngine.Object.Destroy(tex);
                        break;
                    }

                    case "clearinv":  // empty the inventory
                        _root.Client.SendAdmin(AdminOp.ClearInventory);
                        yield return new WaitForSeconds(0.5f);
                        break;

                    case "dropitem":  // "dropitem <ItemId>": drop every stack of it from the inventory
                    {
                        var id = (ItemId)Enum.Parse(typeof(ItemId), p[1]);
                        // Every slot holding the item gets its own drop request, so three stacks
                        // send three requests before the single half-second wait.
                        for (int ds = 0; ds < _root.Client.Inv.Slots.Length; ds++)
                            if (_root.Client.Inv.Slots[ds].Item == id) _root.Client.SendDropItem(0, ds);
                        yield return new WaitForSeconds(0.5f);
                        break;
                    }

                    case "condition":  // "condition <n> <value>": set the equipped gun's condition
                        _root.Client.SendAdminCondition(int.Parse(p[1]), Num(2, ref p));
                        yield return new WaitForSeconds(0.4f);
                        break;

                    case "draw":  // "draw off" or "draw <sec>": freeze the deploy move, to read its tail
                        // "off" stores -1, the same sentinel the other freeze commands use.
                        GameRoot.DrawOverride = p[1] == "off" ? -1 : Num(1, ref p);
                        break;

                    case "attach":  // "attach <Mod> | none": fit or remove an attachment on the gun in hand
                        // The attachment request always targets the currently selected hotbar
                        // slot; "none" sends ItemId.None.
                        _root.Client.SendAttach(_root.HotbarSlot,
                            p[1] == "none" ? ItemId.None
                                : (ItemId)Enum.Parse(typeof(ItemId), p[1]));
                        yield return new WaitForSeconds(0.4f);
                        break;

                    case "fire":  // fire the held gun once, and freeze the weapon's effects
                    {             // for a stationary capture of them.
                        // Attacks, lets one frame pass so the shot's effects can appear, then
                        // freezes them; the next "shot" line releases the freeze.
                        _root.Attack();
                        yield return null;
                        WeaponFx.Freeze = true;
                        break;
                    }

                    case "fxfreeze":
                        WeaponFx.Freeze = p[1] == "1";
                        break;

                    case "burst":  // "burst <sec>": re-fire until the clock runs out
                    {
                        // Uses scaled Time.time and calls Attack once per frame, so the call count
                        // depends on frame rate: half a second at 60 fps gives about 30 calls.
                        float end = Time.time + Num(1, ref p);
                        while (Time.time < end) { _root.Attack(); yield return null; }
                        break;
                    }

                    case "reload":
                        _root.ReloadGun();
                        break;

                    case "lookloot":
                        // Passes null when no argument is given.
                        LookLoot(p.Length > 1 ? p[1] : null);
                        break;

                    case "lookstruct":  // "lookstruct <wall|doorway|floor> [heading]"
                        yield return LookStruct(p);
                        break;

                    case "inv":
                        _root.InventoryOpen = p[1] == "1";
                        break;

                    case "freeze":  // "freeze off" or "freeze <sec>": hold the gun mid-reload
                        view.Weapons.ReloadFreeze = p[1] == "off" ? -1f : Num(1, ref p);
                        break;

                    case "tilt":  // "tilt off" or "tilt <px> <py> <pz> <rx> <ry> <rz>"
                        // "off" clears both overrides; any other form needs all six numbers.
                        if (p[1] == "off") { WeaponView.TiltPosOverride = null;
                                            WeaponView.TiltRotOverride = null; }
                        else
                        {
                            WeaponView.TiltPosOverride = new Vector3(Num(1, ref p), Num(2, ref p), Num(3, ref p));
                            WeaponView.TiltRotOverride = new Vector3(Num(4, ref p), Num(5, ref p), Num(6, ref p));
                        }
                        break;

                    case "turn":  // "turn <yawDelta> <pitchDelta>": true-up nudge, degrees
                        // Adds to the current yaw and pitch, unlike aimbot, which replaces them.
                        _root.Controls.Yaw += Num(1, ref p);
                        _root.Controls.Pitch += Num(2, ref p);
                        break;

                    case "wall":  // "wall <face>": build one wall
                        yield return BuildWall(Num(1, ref p));
                        break;

                    case "tribase":  // "tribase <face>"
                        yield return TriBase(Num(1, ref p));
                        break;

                    case "cupboard":
                        yield return CupboardCmd(p);
                        break;

                    case "lookat":  // true up on the last wall put
                        // Only a third token replaces HitchLimit; this case does not read the
                        // second token.
                        LookAtWall(p.Length > 2 ? Num(2, ref p) : HitchLimit);
                        break;

                    case "upgrade":  // "upgrade <Wood|Stone|Metal>": hammer upgrade
                        _root.Client.SendHammer(HammerOp.Upgrade,
                            (BuildGrade)Enum.Parse(typeof(BuildGrade), p[1]));
                        break;

                    case "bot":  // connect the second character
                        // The value passed to StartBot defaults to 60.
                        StartBot(p.Length > 1 ? Num(1, ref p) : 60f);
                        break;
                    case "botfire":  // bot fires the gun in a hotbar slot once
                        // Fires the slot named on the line, or the bot's current _botSlot when
                        // none is given.
                        if (_bot != null)
                            _bot.SendAction(p.Length > 1 ? int.Parse(p[1]) : _botSlot, 0, 255);
                        break;
                    case "botreload":
                        _bot?.SendReload(_botSlot);
                        break;
                    case "botgive":  // "botgive <ItemId> [n]": admin gift to the bot's inventory
                        if (_bot == null) break;
                        {
                        // Looks for an empty slot among the first 24 only, so the bot's slot array
                        // must have at least 24 entries.
                        int freeSlot = Array.FindIndex(_bot.Inv.Slots, 0, 24,
                            s => s.Item == ItemId.None);
                        // When those 24 are full, drops the highest occupied slot from 23 down to
                        // 6, which leaves slots 0 to 5 untouched.
                        if (freeSlot < 0)
                            for (int ej = 23; ej >= 6; ej--)
                                if (_bot.Inv.Slots[ej].Item != ItemId.None)
                                { _bot.SendDropItem(0, ej); break; }
                        }
                        // Waits 0.4 s so the drop can go through before the gift is requested.
                        yield return new WaitForSeconds(0.4f);
                        _bot.SendAdminGive((ItemId)Enum.Parse(typeof(ItemId), p[1]),
                            p.Length > 2 ? int.Parse(p[2]) : 1);
                        break;
                    case "botequip":  // bot carries it: find the item, hand it to its hotbar slot, equip
                        if (_bot == null) break;
                        {
                            var want = (ItemId)Enum.Parse(typeof(ItemId), p[1]);
                            // Takes the first slot holding the item and moves it into _botSlot
                            // unless it is already there.
                            for (int bi = 0; bi < _bot.Inv.Slots.Length; bi++)
                                if (_bot.Inv.Slots[bi].Item == want)
                                {
                                    if (bi != _botSlot)
                                        _bot.SendMoveItem(0, bi, 0, _botSlot);
                                    break;
                                }
                        }
                        // The equip is sent for _botSlot even when the item was not found.
                        _bot.SendEquip(_botSlot);
                        break;
                    case "botslot":
                        _botSlot = int.Parse(p[1]);
                        // The slot is stored even with no bot, so a later bot uses it.
                        _bot?.SendEquip(_botSlot);
                        break;
                    case "botcrouch":
                        _botCrouch = p[1] == "1";
                        break;
                    case "botface":
                        _botFace = Num(1, ref p);
                        break;
                    case "botstay":
                        _botStay = p[1] == "1";
                        break;
                    case "botauto":
                        _botAuto = p[1] == "1";
                        break;
                    case "botdie":
                        // Automatic behaviour is switched off before the bot is told to die.
                        _botAuto = false;
                        _bot?.SendAdmin(AdminOp.Die);
                        break;
                    case "tab":  // "tab <n>": force the build menu's strip tab
                        _root.Hud?.SelectBuildTab(int.Parse(p[1]));
                        break;
                    case "deploy":  // "deploy <Kind> <dist>": place it ahead, as a click does
                    {
                        var kind = (StructureKind)Enum.Parse(typeof(StructureKind), p[1]);
                        var me = _root.Client;
                        // Uses the client's yaw with zero pitch, so the placement point lies level
                        // along the facing direction.
                        Shared.Aim.Direction(me.Yaw, 0, out var ax, out _, out var az);
                        // Num is called for the same distance token on both axes, placing the
                        // point that many metres ahead.
                        var hx = me.RenderX + ax * Num(2, ref p);
                        var hz = me.RenderZ + az * Num(2, ref p);
                        // An open container is closed before the build request is sent.
                        if (me.OpenContainer != null) me.SendCloseContainer();
                        // The height comes from sampling the terrain field at the chosen x and z.
                        me.SendBuild(kind, hx, me.Field.Sample(hx, hz), hz, -1);
                        yield return new WaitForSeconds(0.6f);
                        // Reports "built" when the client knows any structure of that kind, and
                        // otherwise logs the current toast text.
                        Log($"deploy {kind}: {(_root.Client.Structures.All.Values.Any(b => b.Kind == kind) ? "built" : "not built, " + _root.CurrentToast)}");
                        break;
                    }

                    case "botvehicle":  // "botvehicle <copter|buggy> [seat] [mine]": bot walks over and climbs in
                    {
                        if (_bot == null) break;
                        // Any word other than "copter" selects the buggy.
                        var kind = p[1] == "copter" ? VehicleKind.Minicopter : VehicleKind.Buggy;
                        var cm = _root.Client;
                        var botPos = new Vector3(_bot.RenderX, _bot.RenderY, _bot.RenderZ);
                        var mine = p.Length > 3 && p[3] == "mine";
                        // With "mine" the vehicle is the client's own vehicle; otherwise it is the
                        // vehicle of that kind nearest the bot, ranked by squared horizontal
                        // distance.
                        var v = mine ? cm.MyVehicle
                            : System.Linq.Enumerable.FirstOrDefault(
                                cm.Vehicles.Values.Where(x => x.Def.Kind == kind)
                                    .OrderBy(x => (x.State.Pos.X - botPos.x) * (x.State.Pos.X - botPos.x)
                                                + (x.State.Pos.Z - botPos.z) * (x.State.Pos.Z - botPos.z)));
                        if (v == null)
                        {
                            Log($"no {kind} for the bot");
                            break;
                        }
                        float wait = 0f;
                        // Tries for at most 30 s of scaled frame time and recomputes the seat each
                        // frame, because the vehicle can move.
                        while (wait < 30f)
                        {
                            // Rotates seat 0's horizontal offset by the vehicle rotation and adds
                            // it to the vehicle position; the seat height is ignored.
                            var seat = v.State.Pos + v.State.Rot.Rotate(
                                new Vec3(v.Def.Seats[0].X, 0, v.Def.Seats[0].Z));
                            var batDist = (seat.X - _bot.RenderX) * (seat.X - _bot.RenderX)
                                        + (seat.Z - _bot.RenderZ) * (seat.Z - _bot.RenderZ);
                            // Stops once the bot is within 1.8 m of the seat horizontally,
                            // compared as squared distances (3.24).
                            if (batDist < 1.8f * 1.8f) break;
                            _botGoal = new Vector3(seat.X, 0, seat.Z);
                            yield return null;
                            wait += Time.deltaTime;
                        }
                        // Whether the bot arrived or the 30 s ran out, the goal is cleared and the
                        // enter request is sent with the given seat, or -1 when none is named.
                        _botGoal = null;
                        _botSeated = true;
                        _bot.SendEnterVehicle(v.Id, p.Length > 2 ? int.Parse(p[2]) : -1);
                        yield return new WaitForSeconds(0.5f);
                        // SeatOf below zero is read as not seated.
                        Log($"bot seat: {(v.SeatOf(_bot.MyId) < 0 ? "not seated" : "in seat " + v.SeatOf(_bot.MyId))}");
                        break;
                    }

                    case "botexit":
                        // Clears the seated flag before the exit request.
                        _botSeated = false;
                        _bot?.SendExitVehicle();
                        break;

                    case "botmove":  // "botmove <from> <to>": move a stack in the bot's inventory
                        _bot?.SendMoveItem(0, int.Parse(p[1]), 0, int.Parse(p[2]));
                        break;

                    case "botrespawn":
                        _bot?.SendRespawn(false);
                        break;

                    case "respawn":
                        // Respawns only when the client is dead and then waits two seconds; the
                        // stack count is logged either way.
                        if (_root.Client.Dead)
                        {
                            _root.Client.SendRespawn(false);
                            yield return new WaitForSeconds(2f);
                        }
                        Log($"alive, {_root.Client.Inv.Slots.Count(s => !s.IsEmpty)} stacks");
                        break;

                    case "aimbot":  // "aimbot [height]": turn and pitch this player onto the bot
                    {
                        // Needs both a bot and the bot's entry in the client's player table.
                        if (_bot == null || !_root.Client.Players.TryGetValue(_bot.MyId, out var tgt))
                        { Log("no bot to aim at"); break; }
                        var cm = _root.Client;
                        var eye = new Vector3(cm.RenderX, cm.RenderY + view.EyeHeight, cm.RenderZ);
                        // Aims from the eye, which is the render position raised by EyeHeight, at
                        // a point 1.3 m or the given height above the bot's position.
                        var aim = new Vector3(tgt.X, tgt.Y + (p.Length > 1 ? Num(1, ref p) : 1.3f), tgt.Z) - eye;
                        // Atan2(x, z) makes yaw 0 face +z and 90 face +x. Pitch is the negated
                        // elevation angle: a target 10 m ahead and 1 m below the eye gives an
                        // elevation of about -5.7°, so pitch +5.7°.
                        _root.Controls.Yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
                        _root.Controls.Pitch = -Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude)
                                               * Mathf.Rad2Deg;
                        break;
                    }

                    case "botburst":  // "botburst <sec>": bot fires slot 0 every 0.1 s
                    {
                        float durb = Time.time + Num(1, ref p);
                        // Fires slot 0 about ten times a second, so "botburst 2" sends about 20
                        // actions, and stops early if the bot goes away.
                        while (Time.time < durb && _bot != null)
                        {
                            _bot.SendAction(0, 0, 255);
                            yield return new WaitForSeconds(0.1f);
                        }
                        break;
                    }

                    case "vehicle":
                        Vehicle(p);
                        break;

                    case "avatar":  // "avatar <Name|off>"
                        // Anything other than "off" forces that name; "off" or a missing name
                        // clears the forced name with null.
                        CharacterLibrary.ForceName = p.Length > 1 && p[1] != "off" ? p[1] : null;
                        break;

                    case "wheels":  // "wheels off" or "wheels <len> [<steer>]"
                        // NaN marks an override as off; "wheels 0.4" sets the length and also
                        // clears the steer, because there is no third token.
                        VehicleView.ScriptWheelLength = p[1] == "off" ? float.NaN : Num(1, ref p);
                        VehicleView.ScriptSteer = p[1] == "off" || p.Length < 3 ? float.NaN : Num(2, ref p);
                        break;

                    case "walkbot":  // walk toward the bot: "walkbot [reach]"
                    {
                        // The reach defaults to 6 m, and the walk is capped at 60 s of scaled time
                        // or until the bot is gone.
                        float reach = p.Length > 1 ? Num(1, ref p) : 6f;
                        var cm = _root.Client;
                        float walked = 0f;
                        while (walked < 60f && _bot != null)
                        {
                            float dx = _bot.RenderX - cm.RenderX, dz = _bot.RenderZ - cm.RenderZ;
                            if (dx * dx + dz * dz < reach * reach) break;
                            // Heading uses the same Atan2(x, z) convention as aimbot, and setting
                            // Walking each frame keeps the walk going toward a moving bot.
                            WalkYaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                            Walking = true;
                            yield return null;
                            walked += Time.deltaTime;
                        }
                        Walking = false;
                        // Logs the final horizontal distance, or "no bot" when it disappeared.
                        Log($"walkbot: {(_bot == null ? "no bot" : Vector2.Distance(new Vector2(_bot.RenderX, _bot.RenderZ), new Vector2(cm.RenderX, cm.RenderZ)).ToString("0.0") + " m")}");
                        yield return new WaitForSeconds(0.4f);
                        break;
                    }

                    case "walk":  // "walk node <kind> <nth> <reach>" or "walk <copter|buggy>"
                    {
                        // The node form needs all five tokens; any other shape is treated as a
                        // vehicle walk.
                        if (p.Length > 4 && p[1] == "node")
                        {
                            var cm = _root.Client;
                            var kind = (NodeKind)Enum.Parse(typeof(NodeKind), p[2]);
                            var me0 = new Vector3(cm.RenderX, cm.RenderY, cm.RenderZ);
                            // Keeps nodes of the kind that are still alive, sorts them by squared
                            // distance from the starting position, and skips nth of them, so 0
                            // picks the nearest.
                            var node = System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderBy(
                                System.Linq.Enumerable.Where(cm.Nodes.Values,
                                    n => n.Kind == kind && cm.IsNodeAlive(n.Id)),
                                n => (n.X - me0.x) * (n.X - me0.x) + (n.Z - me0.z) * (n.Z - me0.z)),
                                int.Parse(p[3])).FirstOrDefault();
                            float reach = Num(4, ref p);
                            float walked = 0f;
                            // The walk runs only while node.Id is nonzero and lasts at most 40 s
                            // of scaled time.
                            while (walked < 40f && node.Id != 0)
                            {
                                float dx = node.X - cm.RenderX, dz = node.Z - cm.RenderZ;
                                if (dx * dx + dz * dz < reach * reach) break;
                                WalkYaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                                Walking = true;
                                yield return null;
                                walked += Time.deltaTime;
                            }
                            Walking = false;
                            // Logs the horizontal distance left to the node.
                            Log($"walked to {kind} {node.Id}: {Mathf.Sqrt((node.X - cm.RenderX) * (node.X - cm.RenderX) + (node.Z - cm.RenderZ) * (node.Z - cm.RenderZ)):0.00} m");
                        }
                        else
                        {
                            // Walk toward the nearest vehicle of the kind until beside its seat.
                            var cm = _root.Client;
                            var driveKind = p[1] == "copter"
                                ? VehicleKind.Minicopter : VehicleKind.Buggy;
                            float walked = 0f;
                            while (walked < 25f)
                            {
                                // The nearest vehicle of the kind is picked again every frame from
                                // the current position.
                                var me = new Vector3(cm.RenderX, cm.RenderY, cm.RenderZ);
                                var v = System.Linq.Enumerable.FirstOrDefault(
                                    System.Linq.Enumerable.OrderBy(
                                        System.Linq.Enumerable.Where(cm.Vehicles.Values,
                                            x => x.Def.Kind == driveKind),
                                        x => (x.State.Pos.X - me.x) * (x.State.Pos.X - me.x)
                                            + (x.State.Pos.Z - me.z) * (x.State.Pos.Z - me.z)));
                                if (v == null) break;
                                // Aims 1.8 m to the -x side of seat 0 in the vehicle's frame, so
                                // the player stops beside the seat rather than on it.
                                var seat = v.State.Pos + v.State.Rot.Rotate(
                                    new Vec3(-1.8f, 0, v.Def.Seats[0].Z));
                                float dxx = seat.X - me.x, dzz = seat.Z - me.z;
                                // Stops within 0.5 m of that point, when no vehicle of the kind
                                // exists, or after 25 s.
                                if (dxx * dxx + dzz * dzz < 0.5f * 0.5f) break;
                                WalkYaw = Mathf.Atan2(dxx, dzz) * Mathf.Rad2Deg;
                                Walking = true;
                                yield return null;
                                walked += Time.deltaTime;
                            }
                            Walking = false;
                        }
                        yield return new WaitForSeconds(0.4f);
                        break;
                    }

                    case "goto":  // "goto <x> <z> [limit]": walk to a point
                        // The walk limit defaults to 60.
                        yield return GoTo(new Vector2(Num(1, ref p), Num(2, ref p)),
                            p.Length > 3 ? Num(3, ref p) : 60f);
                        break;

                    case "gosea":  // "gosea [band]": walk out into deep water
                        // The band defaults to 4, and the walk gets a 120 limit.
                        yield return GoTo(DeepWater(p.Length > 1 ? Num(1, ref p) : 4f), 120f);
                        break;

                    case "gorock":  // "gorock <n> [reach]": walk to the nth rock
                        // The reach defaults to 2.4.
                        yield return GoToRock(int.Parse(p[1]), p.Length > 2 ? Num(2, ref p) : 2.4f);
                        break;

                    case "jump":
                        // Sets a single jump press on the controls.
                        _root.Controls.JumpPressed = true;
                        break;

                    case "swimup":  // "swimup 1" or "swimup 0"
                        SwimUp = p[1] == "1";
                        break;

                    case "forward":  // "forward <seconds>": walk straight ahead
                    {
                        // Re-reads the current yaw every frame, so a turn during the walk changes
                        // its heading; the duration uses scaled time.
                        float fwalk = Time.time + Num(1, ref p);
                        while (Time.time < fwalk)
                        {
                            WalkYaw = _root.Controls.Yaw;
                            Walking = true;
                            yield return null;
                        }
                        Walking = false;
                        break;
                    }
                    case "pos": { LogPos(p.Length > 1 ? p[1] : ""); break; }
                    case "botsea":  // "botsea [band] [alongOffset]"
                    {
                        var deep = DeepWater(p.Length > 1 ? Num(1, ref p) : 4f);
                        // The bot's goal is the deep-water point shifted along x by the optional
                        // offset, and the arrival flag is cleared.
                        _botGoal = new Vector3(deep.x + (p.Length > 2 ? Num(2, ref p) : 0f), 0, deep.y);
                        _botArrived = false;
                        break;
                    }
                    case "botgoal":  // "botgoal off" or "botgoal <x> <z>"
                        // "off" clears the goal; otherwise the goal is set at ground level 0 with
                        // the given x and z.
                        _botGoal = p[1] == "off" ? null
                            : (Vector3?)new Vector3(Num(1, ref p), 0, Num(2, ref p));
                        _botArrived = false;
                        break;
                    case "run":
                        // "run 1" turns on both walking and sprinting, and "run 0" turns both off;
                        // the heading is fixed to the yaw at the moment of the command.
                        Sprinting = Walking = p[1] == "1";
                        WalkYaw = _root.Controls.Yaw;
                        break;
                    case "fwd":
                        // Walks without sprinting, with the heading fixed the same way as "run".
                        Sprinting = false;
                        Walking = p[1] == "1";
                        WalkYaw = _root.Controls.Yaw;
                        break;
                    case "drive":
                        // Any first token other than "off" turns scripted driving on, and then
                        // throttle, steer and the third token are all required.
                        VehicleHud.Scripted = p[1] != "off";
                        if (!VehicleHud.Scripted) break;
                        VehicleHud.ScriptThrottle = Num(1, ref p);
                        VehicleHud.ScriptSteer = Num(2, ref p);
                        // The third token "1" pulls the handbrake and "d" drifts; any other value
                        // does neither. Roll and lift default to 0.
                        VehicleHud.ScriptHandbrake = p[3] == "1";
                        VehicleHud.ScriptDrift = p[3] == "d";
                        VehicleHud.ScriptRoll = p.Length > 4 ? Num(4, ref p) : 0;
                        VehicleHud.ScriptLift = p.Length > 5 ? Num(5, ref p) : 0;
                        break;
                    case "vcam":
                        // "off" turns the camera script off with a NaN yaw and a distance of -1;
                        // pitch is left as it was.
                        if (p[1] == "off") { VehicleView.ScriptYaw = float.NaN;
                                            VehicleView.ScriptDistance = -1; }
                        else
                        {
                            VehicleView.ScriptYaw = Num(1, ref p);
                            VehicleView.ScriptPitch = Num(2, ref p);
                            VehicleView.ScriptDistance = Num(3, ref p);
                        }
                        break;
                    case "fp":
                        // Has an effect only when the view has a vehicle view.
                        if (view.Vehicles != null) view.Vehicles.FirstPerson = p[1] == "1";
                        break;
                    case "vlog":
                        Log($"vehicle {(p.Length > 1 ? p[1] : "")}: {VehicleLine()}");
                        break;

                    case "quit":
                        // Quits and then stops the coroutine, since the editor ignores
                        // Application.Quit.
                        Application.Quit();
                        yield break;

                    default:
                        // Unknown words go through the extra handlers in a fixed order, and the
                        // first that accepts the word ends the search.
                        if (HudCmd(p) || MapCmd(p)) break;
                        // These handlers report acceptance and can hand back a coroutine, which
                        // runs to completion before the line is finished; a null coroutine just
                        // ends the line.
                        if (CrashCmd(p, view, out var crash))
                        {
                            if (crash != null) yield return crash;
                            break;
                        }
                        if (InteractCmd(p, view, out var anim))
                        {
                            if (anim != null) yield return anim;
                            break;
                        }
                        if (AvatarCmd(p, view, out var perform))
                        {
                            if (perform != null) yield return perform;
                            break;
                        }
                        if (LegsCmd(p, view, out var legPerform))
                        {
                            if (legPerform != null) yield return legPerform;
                            break;
                        }
                        if (AirdropCmd(p, view, out var airdrop))
                        {
                            if (airdrop != null) yield return airdrop;
                            break;
                        }
                        // A word that no handler accepts, including BowCmd, is ignored without a
                        // log line.
                        if (MarksCmd(p) || ChargeCmd(p, view) || DrawCmd(p)) break;
                        if (BowCmd(p, view, out var bow) && bow != null)
                            yield return bow;
                        break;
                }
            }
        }
    }
}
