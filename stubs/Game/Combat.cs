// Stand-in for the game's projectiles, unit effects and explosions, written from src/'s calls.
using UnityEngine;

namespace Landfall.TABS
{
    public class ProjectileHit : MonoBehaviour
    {
        public Team? team = Team.Red;

        // 飞行体不再属于任何一方
        public void ResetTeam() { team = null; }
    }

    public class MoveTransform : MonoBehaviour
    {
        public Vector3 velocity;

        void Update() { transform.position += velocity * Time.deltaTime; }
    }

    public class UnitEffectBase : MonoBehaviour
    {
        public bool ShouldSkipDeadTests;
        public int EffectsDone { get; private set; }

        public virtual void DoEffect() { EffectsDone++; }
    }

    public class Explosion : MonoBehaviour
    {
        public float damage = 100f, force = 20f, radius = 4f;

        // 半径内的活单位受伤并被推开
        public void Explode()
        {
            foreach (var u in FindObjectsOfType<Unit>())
            {
                if (u.dead || u.data == null) { continue; }
                Vector3 d = u.transform.position - transform.position;
                if (d.sqrMagnitude > radius * radius) { continue; }
                d.Normalize();
                if (damage > 0f && u.data.healthHandler != null) { u.data.healthHandler.TakeDamage(damage, d, null, DamageType.Default); }
                if (force <= 0f) { continue; }
                foreach (var rb in u.GetComponentsInChildren<Rigidbody>()) { rb.velocity += d * force; }
            }
        }
    }
}

namespace Landfall.Modding
{
    public class ApplyMapGroundMaterial : MonoBehaviour { }
}
