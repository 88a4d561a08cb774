/*
 * Runs fights through the shared rules on the server and reads the outcome back through GameClient
 * events and tables. Helpers give items by admin command and wait for them, spawn an animal and
 * find the nearest live one within 10 m, and turn the client's aim toward a point. Each test waits
 * on pumped state: projectile start and end, animal state, HP, Fx events with their source ids,
 * turret targets, flares and planes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    // The stand-in's fight, animals and airdrops as the shared rules decide them, read back through
    // GameClient: arrows in flight, animals that run and bite, turrets, signal flares.
    public class FightRulesTests : ServerHarness
    {
        /// <summary>
        /// Squared distance in the ground plane, so the 100f limit below means 10 m.
        /// </summary>
        static float Dist2(GameClient c, float x, float z) => (x - c.RenderX) * (x - c.RenderX) + (z - c.RenderZ) * (z - c.RenderZ);

        // Turns the client's aim on a point, as its input carries it to the server.
        static void AimAt(GameClient c, float x, float y, float z)
        {
            float dx = x - c.RenderX, dy = y - (c.RenderY + c.EyeHeight), dz = z - c.RenderZ;
            // Yaw is 0 along +Z and 90 along +X, and pitch is negative when the point lies above
            // the eye; a point 3 m ahead and 3 m above the eye gives a pitch of −45.
            c.SetInput(0f, 0f, MathF.Atan2(dx, dz) * 180f / MathF.PI, -MathF.Atan2(dy, MathF.Sqrt(dx * dx + dz * dz)) * 180f / MathF.PI, false, false);
        }

        /// <summary>
        /// Waits for an absolute count, not an increase, then returns the first slot holding the
        /// item, or −1 if none does.
        /// </summary>
        int Given(GameClient c, ItemId item, int count)
        {
            c.SendAdminGive(item, count);
            Assert.True(Pump(() => c.Inv.CountOf(item) >= count, 5, c));
            return Array.FindIndex(c.Inv.Slots, s => s.Item == item);
        }

        RemoteAnimal Spawned(AnimalKind kind)
        {
            _client.SendAdminAnimal(kind);
            RemoteAnimal a = null;
            // Re-evaluated on every pump, so it settles on the nearest visible living animal of
            // the kind once one is within 10 m.
            Assert.True(Pump(() => (a = _client.Animals.Values.Where(x => x.Kind == kind && x.Visible && !x.Dead)
                .OrderBy(x => Dist2(_client, x.X, x.Z)).FirstOrDefault()) != null && Dist2(_client, a.X, a.Z) < 100f));
            return a;
        }

        // The player and then a bot, which comes to life a few steps ahead of it.
        RemotePlayer FacingABot(GameClient bot, string name)
        {
            Enter(_client, name);
            Enter(bot, "Бот");
            // The bot is pumped too, so its arrival reaches the player's view.
            Assert.True(Pump(() => _client.Players.TryGetValue(bot.MyId, out var b) && b.Visible, 5, bot));
            return _client.Players[bot.MyId];
        }

        [Fact]
        public void AnArrowFliesIntoABoarThatRunsOff()
        {
            Enter(_client, "Охотник");
            int bow = Given(_client, ItemId.Bow, 1);
            Given(_client, ItemId.Arrow, 5);
            var boar = Spawned(AnimalKind.Boar);
            var flights = new List<ProjectileInfo>();
            var ended = new List<int>();
            _client.Projectile += flights.Add;
            _client.ProjectileEnded += (id, x, y, z) => ended.Add(id);
            AimAt(_client, boar.X, boar.Y + 0.6f, boar.Z);
            _client.SendEquip(bow);
            // Lets the equip and the aim reach the server before the shot.
            Pump(() => false, 0.3);
            _client.SendAction(bow, 0, 255);

            Assert.True(Pump(() => ended.Count > 0 && boar.State == AnimalState.Flee));
            // Exactly one projectile must have started, and it is reported under the bow's item
            // id.
            Assert.Equal(ItemId.Bow, flights.Single().Item);
            Assert.Equal(flights[0].Id, ended[0]);
            Assert.True(boar.Health < 1f);
            // It keeps to its flight, at a run.
            float from = Dist2(_client, boar.X, boar.Z);
            // False means the boar never left Flee during the 1.5 s.
            Assert.False(Pump(() => boar.State != AnimalState.Flee, 1.5));
            // It must be more than 3 m further off than when the wait began.
            Assert.True(MathF.Sqrt(Dist2(_client, boar.X, boar.Z)) > MathF.Sqrt(from) + 3f);
        }

        [Fact]
        public void AWolfChasesAndBites()
        {
            Enter(_client, "Добыча");
            var bites = new List<int>();
            // Keeps the source of each animal attack, which the check below matches against the
            // wolf's id.
            _client.Fx += (kind, x, y, z, source) => { if (kind == FxKind.AnimalAttack) bites.Add(source); };
            var wolf = Spawned(AnimalKind.Wolf);
            Assert.True(Pump(() => bites.Contains(wolf.Id) && _client.Hp < GameConfig.PlayerMaxHp, 5));
            Assert.True((wolf.Flags & AnimalFlags.Noticed) != 0);
        }

        [Fact]
        public void ATurretFiresOnAStrangerButNotItsOwner()
        {
            using var bot = new GameClient { IsBot = true };
            var target = FacingABot(bot, "Хозяин");
            // The turret goes between, facing the bot.
            AimAt(_client, target.X, target.Y + 1f, target.Z);
            Given(_client, ItemId.Turret, 1);
            int ammo = Given(_client, ItemId.RifleAmmo, 50);
            Pump(() => false, 0.3, bot);
            // A point 2 m from the player along the line to the bot, with its height sampled from
            // the terrain.
            float dx = target.X - _client.RenderX, dz = target.Z - _client.RenderZ, d = MathF.Sqrt(dx * dx + dz * dz);
            float tx = _client.RenderX + dx / d * 2f, tz = _client.RenderZ + dz / d * 2f;
            _client.SendBuild(StructureKind.Turret, tx, _client.Field.Sample(tx, tz), tz);
            Structure turret = null;
            Assert.True(Pump(() => (turret = _client.Structures.All.Values.FirstOrDefault(s => s.Kind == StructureKind.Turret)) != null, 5, bot));
            _client.SendOpenBag(turret.Id);
            // The ammo slot is moved into the turret's container, which was opened on the line
            // before.
            _client.SendMoveItem(0, ammo, turret.Id, -1);
            _client.SendTurretOp(turret.Id, TurretOp.Power, true);
            var shots = new List<int>();
            _client.Fx += (kind, x, y, z, source) => { if (kind == FxKind.Shot) shots.Add(source); };

            Assert.True(Pump(() => bot.Hp < GameConfig.PlayerMaxHp, 5, bot));
            // A turret's shot comes with FxSourceBase plus its structure id as the source, which
            // tells it apart from a player's id.
            Assert.Contains(TurretRules.FxSourceBase + turret.Id, shots);
            Assert.True(_client.Turrets[turret.Id].HasTarget);
            // The owner stays at full health.
            Assert.Equal(GameConfig.PlayerMaxHp, _client.Hp);
        }

        [Fact]
        public void AShotIsToldAsABodyOrAHeadHit()
        {
            using var bot = new GameClient { IsBot = true };
            var target = FacingABot(bot, "Стрелок");
            int rifle = Given(_client, ItemId.Rifle, 1);
            var hits = new List<FxKind>();
            // Only this client's own shots whose kind falls between BulletBody and BulletHead in
            // the enum's order.
            _client.Fx += (kind, x, y, z, source) => { if (source == _client.MyId && kind >= FxKind.BulletBody && kind <= FxKind.BulletHead) hits.Add(kind); };
            _client.AimInput = true;
            _client.SendEquip(rifle);
            // First the chest at 1.1 m, then the middle of the head zone under the top of the
            // body.
            foreach (float height in new[] { 1.1f, GameConfig.PlayerHeight - Weapons.HeadZone * 0.5f })
            {
                AimAt(_client, target.X, target.Y + height, target.Z);
                // Waits out the rifle's cooldown so each shot is not refused for firing too soon.
                Pump(() => false, Items.Get(ItemId.Rifle).Cooldown + 0.1, bot);
                _client.SendAction(rifle, ActionFlags.Aiming);
                int before = hits.Count;
                Assert.True(Pump(() => hits.Count > before, 3, bot));
            }
            Assert.Equal(new[] { FxKind.BulletBody, FxKind.BulletHead }, hits);
        }

        [Fact]
        public void ASignalFlareCallsACargoPlane()
        {
            Enter(_client, "Сигнальщик");
            int gun = Given(_client, ItemId.FlareGun, 1);
            // A pitch of −75 aims steeply upward.
            _client.SetInput(0f, 0f, 0f, -75f, false, false);
            _client.SendEquip(gun);
            Pump(() => false, 0.3);
            _client.SendAction(gun);
            Assert.True(Pump(() => _client.FlaresInAir.Count == 1, 3));
            // The plane comes only after Flares.CallDelay, with 3 s of slack.
            Assert.True(Pump(() => _client.Planes.Count == 1, Flares.CallDelay + 3));
        }

        [Fact]
        public void ASecondFlareWhileTheFirstIsUpIsRefused()
        {
            Enter(_client, "Сигнальщик");
            int gun = Given(_client, ItemId.FlareGun, 1);
            Given(_client, ItemId.Flare, 1);
            var toasts = new List<string>();
            _client.Toast += toasts.Add;
            _client.SetInput(0f, 0f, 0f, -75f, false, false);
            _client.SendEquip(gun);
            Pump(() => false, 0.3);
            _client.SendAction(gun);
            Assert.True(Pump(() => _client.FlaresInAir.Count == 1 && _client.Inv.Slots[gun].Ammo == 0, 3));
            // Loads the single flare that was given.
            _client.SendReload(gun);
            Assert.True(Pump(() => _client.Inv.Slots[gun].Ammo == 1, 3));
            // Waits out the cooldown, so the refusal can only come from the flare still in the
            // air.
            Pump(() => false, Items.Get(ItemId.FlareGun).Cooldown);
            _client.SendAction(gun);
            Assert.True(Pump(() => toasts.Count > 0, 3));
            // The refused shot uses up no ammo.
            Assert.Equal(1, _client.Inv.Slots[gun].Ammo);
            Assert.Single(_client.FlaresInAir);
        }
    }
}
