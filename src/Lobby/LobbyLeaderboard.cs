using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Multiplayer.Lobby
{
    /// <summary>The placements of every minigame played in this lobby; kept across scenes.</summary>
    public class LobbyLeaderboard : MonoBehaviour
    {
        public interface ILeaderboardEntry
        {
            void ApplyLeaderboardEntry();
        }

        public class PlayerPlacement
        {
            public int placement;
            public int conId;

            public PlayerPlacement(int placement, int conId)
            {
                this.placement = placement;
                this.conId = conId;
            }
        }

        public class LeaderboardEntry
        {
            public string scene;
            public PlayerPlacement[] playerPlacements;
        }

        public static LobbyLeaderboard instance;
        public List<LeaderboardEntry> leaderboard = new List<LeaderboardEntry>();

        void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public void AddLeaderboardEntry(Scene scene, PlayerPlacement[] placements)
        {
            leaderboard.Add(new LeaderboardEntry { scene = scene.name, playerPlacements = placements });
            Debug.Log("Leaderboard " + scene.name + ": " + string.Join(", ", placements.Select(p => p.placement + ". connection " + p.conId)));
        }
    }
}
