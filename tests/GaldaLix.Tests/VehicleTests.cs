/*
 * VehicleTests drives a buggy in the running game through GameRoot. The player is taken to flat
 * ground, an admin order spawns a buggy and the player gets in. VehicleHud's scripted throttle
 * then stays on until the buggy has moved and is still moving. VehicleServerTests uses
 * ServerHarness and the same spot: Spawn teleports the player and waits for a new vehicle, and
 * Drive seats the player at full throttle. Its tests check the truck's fuel tank, a crash that an
 * onlooker sees, a walker knocked down and the truck's repair list.
 */
using System.Linq;
using GaldaLix.Client;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    // Vehicles from the start: GameRoot and its vehicle HUD drive.
    public class VehicleTests
    {
        // Level open ground of the default world (seed 20240), clear of nodes for 30 m around.
        internal const float FlatX = 13f, FlatZ = 86f;

        [Fact]
        public void SeatedInABuggyWithTheThrottleHeldItMoves()
        {
            using var server = new ServerThread();
            var root = Game.Enter(server.Address);
            var c = root.Client;
            c.SendAdminTeleport(FlatX, FlatZ);
            // Near needs the rendered position within 1 unit on the ground plane.
            Assert.True(Game.RunUntil(() => Near(c, FlatX, FlatZ), 10));
            c.SendAdminVehicle(VehicleKind.Buggy);
            // The check relies on the world having no other vehicle, so a count of 1 is the new
            // buggy.
            Assert.True(Game.RunUntil(() => c.Vehicles.Count == 1, 10));
            var buggy = c.Vehicles.Values.Single();
            c.SendEnterVehicle(buggy.Id);
            Assert.True(Game.RunUntil(() => c.Driving, 10));
            // The starting position, kept for the distance check.
            var from = buggy.State.Pos;
            // The throttle held as a scripted run holds it; the vehicle HUD's frame turns it into the input.
            VehicleHud.Scripted = true;
            VehicleHud.ScriptThrottle = 1f;
            try
            {
                // Done once the buggy has covered more than 4 units and its speed is above 2,
                // within 15 s.
                Assert.True(Game.RunUntil(() => (buggy.State.Pos - from).Length > 4f && buggy.State.Vel.Length > 2f, 15));
            }
            finally
            {
                // The static script flags are reset even on failure, since other tests share them.
                VehicleHud.Scripted = false;
                VehicleHud.ScriptThrottle = 0f;
                Game.End(root);
            }
        }

        /// <summary>
        /// The squared distance must be below 1; height is ignored.
        /// </summary>
        internal static bool Near(GameClient c, float x, float z) =>
            (c.RenderX - x) * (c.RenderX - x) + (c.RenderZ - z) * (c.RenderZ - z) < 1f;
    }

    // The stand-in's vehicles by the shared rules: the tank's fuel shown, crashes, knock-downs, the truck's repair.
    public class VehicleServerTests : ServerHarness
    {
        const float FlatX = VehicleTests.FlatX, FlatZ = VehicleTests.FlatZ;

        [Fact]
        public void FuelPutInTheTrucksTankIsShown()
        {
            Enter(_client, "Водитель");
            var truck = Spawn(VehicleKind.Truck, FlatX, FlatZ);
            _client.SendAdminGive(ItemId.LowGradeFuel, 30);
            _client.SendOpenVehicleStorage(truck.Id);
            // The truck's storage has a container id derived from the vehicle id through Protocol.
            int cid = Protocol.VehicleContainer(truck.Id);
            // Waits until the storage is open and the 30 fuel has arrived.
            Assert.True(Pump(() => _client.OpenContainerId == cid && _client.Inv.CountOf(ItemId.LowGradeFuel) == 30));
            int slot = System.Array.FindIndex(_client.Inv.Slots, s => s.Item == ItemId.LowGradeFuel);
            // Moves the fuel from its slot in container 0 into the truck's tank slot.
            _client.SendMoveItem(0, slot, cid, VehicleFuel.TankSlot(VehicleKind.Truck));
            // On failure the message shows what the tank reports instead.
            Assert.True(Pump(() => truck.FuelItems == 30, 5), "the tank shows " + truck.FuelItems);
        }

        [Fact]
        public void ACarDrivenIntoAnotherIsACrashOthersSeeAndBothAreDamaged()
        {
            Enter(_client, "Водитель");
            using var onlooker = new GameClient();
            Enter(onlooker, "Зритель");
            // The onlooker stands 10 units to the side of the driving line.
            onlooker.SendAdminTeleport(FlatX + 10f, FlatZ);
            // Both buggies spawn along +z, the parked one 20 units further on than the driven one,
            // so full throttle runs into it.
            var parked = Spawn(VehicleKind.Buggy, FlatX, FlatZ + 15f, onlooker);
            var mine = Spawn(VehicleKind.Buggy, FlatX, FlatZ - 5f, onlooker);
            VehicleCrash seen = default;
            onlooker.VehicleCrashed += crash => seen = crash;
            // Driving stops as soon as the onlooker sees any crash.
            Drive(mine, () => seen.VehicleId != 0, onlooker);
            Assert.Equal(mine.Id, seen.VehicleId);
            Assert.True(seen.IntoVehicle);
            var other = onlooker.Vehicles[parked.Id];
            // Within 3 s the onlooker must see both buggies below full health.
            Assert.True(Pump(() => other.Hp < other.Def.MaxHp && onlooker.Vehicles[mine.Id].Hp < mine.Def.MaxHp, 3, onlooker));
        }

        [Fact]
        public void ACarRunningIntoAPersonKnocksThemDownAndHurtsThem()
        {
            Enter(_client, "Водитель");
            using var walker = new GameClient();
            Enter(walker, "Пешеход");
            // The walker stands on the driving line, 20 units past the driver's spot.
            walker.SendAdminTeleport(FlatX, FlatZ + 15f);
            Assert.True(Pump(() => VehicleTests.Near(walker, FlatX, FlatZ + 15f), 10, walker));
            var mine = Spawn(VehicleKind.Buggy, FlatX, FlatZ - 5f, walker);
            float hp = walker.Hp;
            int knocked = 0;
            // Only knock-downs of people are counted, and id records who was knocked.
            walker.KnockedDown += (animal, id, dx, dz, seconds) => { if (!animal) knocked = id; };
            Drive(mine, () => knocked != 0, walker);
            Assert.Equal(walker.MyId, knocked);
            Assert.True(walker.Knocked);
            Assert.True(Pump(() => walker.Hp < hp, 3, walker));
        }

        [Fact]
        public void TheTruckComesBrokenAndRunsOnceAllItsPartsAreIn()
        {
            Enter(_client, "Механик");
            var truck = Spawn(VehicleKind.Truck, FlatX, FlatZ);
            // A freshly spawned truck must report Broken.
            Assert.True(Pump(() => truck.Broken, 3));
            // Everything on the list but the battery: installed, and still it won't start.
            foreach (var part in TruckSim.Repair.Where(p => p.Item != ItemId.CarBattery))
                _client.SendAdminGive(part.Item, part.Count);
            // MetalFragments reaching 150 is taken as the sign that the gives have arrived.
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.MetalFragments) >= 150));
            _client.SendRepairVehicle(truck.Id);
            int wheels = System.Array.FindIndex(TruckSim.Repair, p => p.Item == ItemId.WheelSet);
            // Brought holds the installed count per part, by the part's index in TruckSim.Repair;
            // a wheel set at 1 shows the parts went in.
            Assert.True(Pump(() => truck.Brought != null && truck.Brought[wheels] == 1, 5));
            // Without the battery the truck is still broken.
            Assert.True(truck.Broken);
            _client.SendAdminGive(ItemId.CarBattery, 1);
            Assert.True(Pump(() => _client.Inv.CountOf(ItemId.CarBattery) == 1));
            _client.SendRepairVehicle(truck.Id);
            // With the battery in as well, the repair finishes.
            Assert.True(Pump(() => !truck.Broken, 5));
        }

        // A vehicle of the kind, spawned ahead (+z) of a spot the player is taken to.
        ClientVehicle Spawn(VehicleKind kind, float x, float z, params GameClient[] more)
        {
            _client.SendAdminTeleport(x, z);
            Assert.True(Pump(() => VehicleTests.Near(_client, x, z), 10, more));
            // Counting first lets the wait see the new vehicle arrive; the one with the highest id
            // is then returned as the new one.
            int known = _client.Vehicles.Count;
            _client.SendAdminVehicle(kind);
            Assert.True(Pump(() => _client.Vehicles.Count > known, 5, more));
            return _client.Vehicles.Values.OrderBy(v => v.Id).Last();
        }

        // Seated at the wheel, full throttle straight ahead until done.
        void Drive(ClientVehicle v, System.Func<bool> done, params GameClient[] more)
        {
            _client.SendEnterVehicle(v.Id);
            Assert.True(Pump(() => _client.Driving, 5, more));
            // Throttle at 1 and every other input at zero or false, for full throttle straight
            // ahead.
            _client.SetVehicleInput(1f, 0f, 0f, 0f, false, false);
            // Allows up to 8 s of driving for done to hold.
            Assert.True(Pump(done, 8, more));
        }
    }
}
