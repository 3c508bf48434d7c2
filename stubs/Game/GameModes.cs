// Stand-in for the game's services, game state and game modes, written from src/'s calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Landfall.TABS
{
    public static class ServiceLocator
    {
        // 游戏启动时建好的服务
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>
        {
            { typeof(GameStateManager), new GameStateManager() },
            { typeof(GameModeService), new GameModeService() },
            { typeof(TeamSystem), new TeamSystem() },
        };

        public static T GetService<T>() where T : class
        {
            object s;
            return services.TryGetValue(typeof(T), out s) ? (T)s : null;
        }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState }

    public class GameStateManager
    {
        public GameState GameState { get; internal set; }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; internal set; }
    }

    public abstract class BaseGameMode
    {
        // 记下的胜者与子文本，以及胜利画面显示的
        public Team? Winner { get; private set; }
        public string WinText { get; private set; }
        public Team? ShownWinner { get; private set; }
        public string ShownText { get; private set; }

        public abstract void OnUnitDied(Unit unit);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner(Team winningTeam, string subText)
        {
            Winner = winningTeam;
            WinText = subText;
            OnWinnerDecided(winningTeam, subText);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWinnerDecided(Team winningTeam, string winSubText)
        {
            ShownWinner = winningTeam;
            ShownText = winSubText;
        }
    }

    public class UnitCreatorGameMode : BaseGameMode
    {
        // 一方没有活着的单位时，另一方获胜
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUnitDied(Unit unit)
        {
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                if (u != unit && u.Team == unit.Team && !u.dead && u.data != null && !u.data.Dead) { return; }
            }
            DecideWinner(unit.Team == Team.Red ? Team.Blue : Team.Red, "");
        }
    }
}
