/*
 * Tests the look applied to the plugin's units. An attach pass adds WraithBody, WraithOutline and
 * WraithSound once to each placed unit of the plugin blueprint. It then hides the head, adds eye
 * objects, shades the body, starts hand particles, sets an outline and plays voice lines. Each
 * test places a fresh unit through PlaceOurs and runs the host for about half a second or more, so
 * the periodic attach pass has run.
 */
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wraith.Tests
{
    public class LookTests
    {
        static Unit PlaceOurs()
        {
            Plugin.FreshScene();
            return Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
        }

        [Fact]
        public void AttachAddsTheThreeComponentsOnceAndOnlyToOurUnits()
        {
            var ours = PlaceOurs();
            var enemy = Host.Place(Plugin.Humanoid, Team.Blue, new Vector3(5f, 0f, 0f));
            // 1.5 s covers several attach passes, so a second copy on our unit would show up here.
            // The Blue humanoid must get none.
            Host.Run(1.5f);
            Assert.Single(ours.GetComponentsInChildren<WraithBody>());
            Assert.Single(ours.GetComponentsInChildren<WraithOutline>());
            Assert.Single(ours.GetComponentsInChildren<WraithSound>());
            Assert.Null(enemy.GetComponent<WraithBody>());
            Assert.Null(enemy.GetComponent<WraithOutline>());
            Assert.Null(enemy.GetComponent<WraithSound>());
        }

        [Fact]
        public void BodyHidesHeadScattersEyesPaintsGradientAndEmitsFromHands()
        {
            var unit = PlaceOurs();
            // The ready line carries the eye count, and 34 is also the number of WraithEye
            // renderers counted below.
            var log = Plugin.Capture(() => Host.Run(0.6f));
            Assert.Contains("[Wraith] 外观就绪（眼睛 34 只）", log);

            var d = unit.data;
            Assert.Equal(Vector3.zero, d.head.localScale);
            // Head renderers are searched with inactive children included and must all be off,
            // while every eye renderer stays enabled.
            Assert.All(d.head.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            var eyes = unit.GetComponentsInChildren<Renderer>(true).Where(r => r.gameObject.name == "WraithEye").ToArray();
            Assert.Equal(34, eyes.Length);
            Assert.All(eyes, r => Assert.True(r.enabled));

            // 自下而上由暗到亮
            float foot = d.footLeft.GetComponent<Renderer>().materials[0].color.r;
            float torso = d.torso.GetComponent<Renderer>().materials[0].color.r;
            float top = d.head.GetComponent<Renderer>().materials[0].color.r;
            Assert.True(foot < torso && torso < top, foot + " " + torso + " " + top);
            // The weapon uses a plain white shared material rather than the gradient.
            Assert.Equal(Color.white, d.rightHand.GetComponentInChildren<WeaponItem>().GetComponent<Renderer>().sharedMaterial.color);

            var fx = unit.GetComponentsInChildren<ParticleSystem>();
            // Exactly two particle systems, compared in name order, each parented under its own
            // hand.
            Assert.Equal(new[] { "WraithHandFx_L", "WraithHandFx_R" }, fx.Select(p => p.name).OrderBy(n => n));
            Assert.All(fx, p => Assert.True(p.isPlaying));
            Assert.Same(d.leftHand, fx.First(p => p.name.EndsWith("L")).transform.parent);

            // Even in placement, one frame puts health and maxHealth back to infinity.
            d.health = 5f;
            Host.Step(Host.Frame);
            Assert.Equal(float.PositiveInfinity, d.health);
            Assert.Equal(float.PositiveInfinity, d.maxHealth);
        }

        [Fact]
        public void HeadSwitchedBackOnIsHiddenAgainWithinHalfASecond()
        {
            var unit = PlaceOurs();
            Host.Run(0.6f);
            var head = unit.data.head.GetComponent<Renderer>();
            head.enabled = true;
            unit.data.head.localScale = Vector3.one;
            Host.Run(0.5f + Host.Frame);   // 每 0.5 秒重藏一次，再多一帧
            Assert.False(head.enabled);
            Assert.Equal(Vector3.zero, unit.data.head.localScale);
        }

        [Fact]
        public void OutlineUsesHighlighterOrFallsBackToSetHighlight()
        {
            var unit = PlaceOurs();
            Host.Run(0.6f);
            // m_highlighter is private, so it is read, and later set to null, through reflection.
            // With it null, the outline has to go through Unit.HighlightColor instead.
            var field = typeof(Unit).GetField("m_highlighter", BindingFlags.NonPublic | BindingFlags.Instance);
            var hl = (UnitHighlighter)field.GetValue(unit);
            Assert.True(hl.IsHighlighted);
            Assert.Equal(WraithFx.OutlineColor, hl.Color);

            var bare = Host.Place(WraithContent.Blueprint, Team.Red, new Vector3(3f, 0f, 0f));
            field.SetValue(bare, null);
            Host.Run(0.6f);
            Assert.Equal(WraithFx.OutlineColor, bare.HighlightColor);
        }

        [Fact]
        public void VoicePlaysOneOfFirstFourSoundsWithinTwoAndAHalfSeconds()
        {
            var unit = PlaceOurs();
            // Steps single frames until WraithSound is attached, so the delay is measured from
            // attachment rather than from placement.
            while (unit.GetComponent<WraithSound>() == null) { Host.Step(Host.Frame); }
            float attached = Time.time;
            Host.Run(2.6f);
            var sounds = unit.GetComponent<UnitSounds>().Played;
            Assert.NotEmpty(sounds);
            // The first sound comes 0.8 to 2.5 s after attach, with two frames of slack for step
            // size. Every sound uses an index from 0 to 3 and a pitch from 0.8 to 1.2.
            Assert.InRange(sounds[0].Time - attached, 0.8f, 2.5f + 2 * Host.Frame);
            Assert.All(sounds, s => { Assert.InRange(s.Index, 0, 3); Assert.InRange(s.Pitch, 0.8f, 1.2f); });
        }
    }
}
