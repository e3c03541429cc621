/*
 * Displays the quiz's final ranking: it fades in the header text with an optional completion
 * callback and creates one row per player from a prefab.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Multiplayer.Minigames.Quizduel
{
    public class LeaderboardLayout : MonoBehaviour
    {
        [SerializeField] Text questionBarText;
        [SerializeField] GameObject leaderboardEntryPrefab;
        [SerializeField] GameObject leaderboardEntryParent;


        public void FadeInQuestionBar(System.Action callback = null)
        {
            UiUtility.FadeInUI(1, questionBarText, 1, callback);
        }

        public LeaderboardRow CreateLeaderboardRow(string placement, string name, string correct, float time)
        {
            // The new row is parented under leaderboardEntryParent, so rows appear in the order
            // they are created.
            LeaderboardRow row = Instantiate(leaderboardEntryPrefab, leaderboardEntryParent.transform).GetComponent<LeaderboardRow>();
            row.SetData(placement, name, correct, time);
            return row;
        }
    }
}
