/*
 * A persistent MonoBehaviour that polls every frame. Until the content database yields unit
 * blueprints, it retries registration at most every half second of unscaled time. After
 * registration, it rescans the scene every 0.4 seconds and passes each unit recognised as this
 * mod's to WraithBody.Attach.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace Wraith
{
    // 常驻托管：内容数据库就绪后注册无头将领，之后给场上的无头将领单位挂上行为。
    public class WraithHost : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared across instances. It is set once Register returns, even if
        /// Register logged a creation failure. A thrown exception leaves it false, so registration
        /// is retried on the next tick.
        /// </summary>
        static bool registered;
        float nextTry;
        float attachNext;

        void Update()
        {
            if (!registered)
            {
                if (Time.unscaledTime < nextTry) { return; }
                // Unscaled time keeps the throttle running while the game's time scale is zero.
                nextTry = Time.unscaledTime + 0.5f;
                if (!Ready()) { return; }
                try
                {
                    WraithContent.Register();
                    registered = true;
                }
                catch (Exception e) { Debug.LogError("[无头将领] 注册失败：" + e); }
                return;
            }
            Attach();
        }

        static bool Ready()
        {
            try
            {
                var db = DM.ContentDatabase.Instance();
                if (db == null || db.LandfallContentDatabase == null) { return false; }
                // Returns true as soon as one blueprint is enumerated. An empty list or any
                // exception counts as not ready.
                foreach (var _ in db.GetAllUnitBlueprints()) { return true; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Checks the blueprint reference first, then membership in the faction's unit list, then
        /// the entity name. A distinct blueprint instance with the same name therefore still
        /// matches.
        /// </summary>
        static bool IsOurs(Unit u)
        {
            if (u == null || u.unitBlueprint == null) { return false; }
            if (WraithContent.Blueprint != null && u.unitBlueprint == WraithContent.Blueprint) { return true; }
            try
            {
                var f = WraithContent.Faction;
                if (f != null && f.Units != null && Array.IndexOf(f.Units, u.unitBlueprint) >= 0) { return true; }
            }
            catch { }
            try
            {
                if (u.unitBlueprint.Entity != null && u.unitBlueprint.Entity.Name == WraithContent.UnitName) { return true; }
            }
            catch { }
            return false;
        }

        void Attach()
        {
            if (Time.unscaledTime < attachNext) { return; }
            attachNext = Time.unscaledTime + 0.4f;
            foreach (var u in FindObjectsOfType<Unit>())
            {
                if (u == null || u.unitBlueprint == null || u.unitBlueprint.Entity == null) { continue; }
                if (!IsOurs(u)) { continue; }
                // Called on every scan for each matching unit, including units seen on earlier
                // scans.
                WraithBody.Attach(u);
            }
        }
    }
}
