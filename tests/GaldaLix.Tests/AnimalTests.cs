using System.Linq;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    public class AnimalTests : ServerHarness
    {
        [Fact]
        public void AnAnimalSpawnedNearbyIsReadBackFromTheWire()
        {
            Enter(_client, "Охотник");
            _client.SendAdminAnimal(AnimalKind.Bear);
            // It comes to life a few metres before the player (other animals may roam in sight too).
            float Dist(RemoteAnimal a) => (a.X - _client.RenderX) * (a.X - _client.RenderX) + (a.Z - _client.RenderZ) * (a.Z - _client.RenderZ);
            Assert.True(Pump(() => _client.Animals.Values.Any(a => a.Kind == AnimalKind.Bear && a.Visible && Dist(a) < 100f)));
            var bear = _client.Animals.Values.Where(a => a.Kind == AnimalKind.Bear).OrderBy(Dist).First();
            Assert.True(bear.Health > 0 && !bear.Dead);
            Assert.NotEmpty(bear.Samples);
        }
    }
}
