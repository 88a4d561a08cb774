/*
 * Puts the target client and an attacking bot in the world, moves the bot 1.5 m along −Z from the
 * target, aims it at the target's chest and swings the rock. CombatFeedback, built on the target's
 * client, must then report a hit whose origin lies at the bot, and after 3 s more it must report
 * none.
 */
using System;
using GaldaLix.Client;
using GaldaLix.Shared;
using UnityEngine;
using Xunit;

namespace GaldaLix.Tests
{
    public class CombatFeedbackTests : ServerHarness
    {
        [Fact]
        public void AHitOnThePlayerShowsWhereItCameFromUntilItFades()
        {
            using var bot = new GameClient { IsBot = true };
            Enter(_client, "Цель");
            Enter(bot, "Забияка");
            var feedback = new CombatFeedback(_client);
            // The attacker steps up a metre and a half south of the target and swings its rock at it.
            bot.SendAdminTeleport(_client.RenderX, _client.RenderZ - 1.5f);
            // The hit is judged against the bot's position as the target sees it, so the wait also
            // needs that view within 0.1 m of the bot's own.
            bool Seen() => _client.Players.TryGetValue(bot.MyId, out var p) && new Vector2(p.X - bot.RenderX, p.Z - bot.RenderZ).magnitude < 0.1f;
            Assert.True(Pump(() => Mathf.Abs(bot.RenderZ - (_client.RenderZ - 1.5f)) < 0.3f && Mathf.Abs(bot.RenderX - _client.RenderX) < 0.3f && Seen(), 10, bot));
            var chest = new Vector3(_client.RenderX, _client.RenderY + 1.1f, _client.RenderZ);
            var eye = new Vector3(bot.RenderX, bot.RenderY + bot.EyeHeight, bot.RenderZ);
            float yaw = Mathf.Atan2(chest.x - eye.x, chest.z - eye.z) * Mathf.Rad2Deg;
            // Negated so that a point below the eye gives a positive pitch; here the chest lies
            // under the eye, so the bot looks down.
            float pitch = -Mathf.Atan2(chest.y - eye.y, new Vector2(chest.x - eye.x, chest.z - eye.z).magnitude) * Mathf.Rad2Deg;
            Aim.Direction(yaw, pitch, out float dx, out float dy, out float dz);
            Assert.True(Vector3.Dot(new Vector3(dx, dy, dz), (chest - eye).normalized) > 0.999f);   // aimed at the chest
            bot.SetInput(0f, 0f, yaw, pitch, false, false);
            // Index of the first slot holding a rock.
            bot.SendAction(Array.FindIndex(bot.Inv.Slots, s => s.Item == ItemId.Rock));
            Vector3 from = default;
            Assert.True(Pump(() => feedback.Dir(0, out from, out _), 5, bot), "no hit came");
            Assert.True(new Vector2(from.x - bot.RenderX, from.z - bot.RenderZ).magnitude < 0.5f);
            // Three seconds on, the marker has faded.
            feedback.Update(3f);
            Assert.False(feedback.Dir(0, out _, out _));
        }
    }
}
