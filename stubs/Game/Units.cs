// Stand-in for the game's unit types: the unit, its data, health, death and the death broadcast,
// written from src/'s calls. No AI and no combat of its own.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using TFBGames;
using UnityEngine;

namespace TFBGames
{
    public interface IHighlight
    {
        bool IsHighlighted { get; }
        void BeginHighlight();
        void SetHighlightColor(Color color);
    }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }
    public enum DamageType { Default, Killing }

    public class UnitHighlighter : IHighlight
    {
        public bool IsHighlighted { get; private set; }
        public Color Color { get; private set; }
        public void BeginHighlight() { IsHighlighted = true; }
        public void SetHighlightColor(Color color) { Color = color; }
    }

    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
        public Team Team;
        public bool dead;
        IHighlight m_highlighter = new UnitHighlighter();

        public Color HighlightColor { get; private set; }
        public void SetHighlight(Color color) { HighlightColor = color; }

        // 移除单位
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyUnit() { Destroy(gameObject); }
    }

    public class UnitInput
    {
        public bool hasControl = true;
    }

    public class DataHandler : MonoBehaviour
    {
        bool isDead;
        public Unit unit;
        public HealthHandler healthHandler;
        public float health, maxHealth;
        public float ragdollControl = 1f, muscleControl = 1f;
        public UnitInput input = new UnitInput();
        public Rigidbody mainRig;
        public Transform head, torso, leftArm, rightArm, leftHand, rightHand, legLeft, legRight, footLeft, footRight;

        // 副本有自己的输入状态
        internal override void OnCloned() { input = new UnitInput { hasControl = input.hasControl }; }

        public bool Dead
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return isDead; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { isDead = value; }
        }
    }

    public abstract class Damagable : MonoBehaviour
    {
        public abstract void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType);
    }

    public class HealthHandler : Damagable
    {
        // 扣血，归零即死
        public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            var data = GetComponent<DataHandler>();
            if (data == null || data.Dead) { return; }
            data.health -= damage;
            if (data.health <= 0f) { Die(damager); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager) { Kill(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(bool playSound) { Kill(); }

        void Kill()
        {
            var unit = GetComponent<Unit>();
            if (unit == null || unit.dead) { return; }
            unit.dead = true;
            unit.data.Dead = true;
            var api = GetComponent<UnitAPI>();
            if (api != null) { api.SetIsDead(); }
            ServiceLocator.GetService<TeamSystem>().TriggerUnitDeathAction(unit);
        }
    }

    public class WeaponHandler : MonoBehaviour
    {
        public float attackSpeedMultiplier = 1f;
    }

    public class UnitSounds : MonoBehaviour
    {
        // 播过的叫声
        public readonly List<Vocal> Played = new List<Vocal>();

        public struct Vocal
        {
            public int Index;
            public float Pitch, Time;
        }

        public void PlayVocalSound(int index, float pitch, Vector3 position)
        {
            Played.Add(new Vocal { Index = index, Pitch = pitch, Time = UnityEngine.Time.time });
        }
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        public bool IsDead { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsDead() { IsDead = true; }
    }
}

namespace Landfall.TABS.AI.Systems
{
    public class TeamSystem
    {
        // 把死亡通知给当前的游戏模式
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerUnitDeathAction(Unit unit)
        {
            var mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            if (mode != null) { mode.OnUnitDied(unit); }
        }
    }
}
