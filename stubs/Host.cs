// The host's part, for the example and the tests: steps frames, loads a scene and the game's
// content, switches placement and battle, and places units. Stand-in for the game driving itself.
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        public const float Frame = 1f / 60f;

        public static void Step(float dt) { Engine.Step(dt); }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += Frame) { Engine.Step(Frame); }
        }

        // 新场景：销毁除 DontDestroyOnLoad 以外的物体，回到部署
        public static void LoadScene()
        {
            Engine.LoadScene();
            Time.timeScale = 1f;
            EnterPlacement();
        }

        public static void LoadContent()
        {
            DM.ContentDatabase.Instance().LandfallContentDatabase = LandfallContentDatabase.Load();
        }

        public static void EnterPlacement()
        {
            ServiceLocator.GetService<GameStateManager>().GameState = GameState.PlacementState;
        }

        public static BaseGameMode StartBattle()
        {
            var mode = new UnitCreatorGameMode();
            ServiceLocator.GetService<GameModeService>().CurrentGameMode = mode;
            ServiceLocator.GetService<GameStateManager>().GameState = GameState.BattleState;
            return mode;
        }

        public static Unit Place(UnitBlueprint blueprint, Team team, Vector3 position)
        {
            Unit unit = null;
            blueprint.Spawn(position, Quaternion.identity, team, ref unit, 1f, false, true, 0, null);
            return unit;
        }
    }
}
