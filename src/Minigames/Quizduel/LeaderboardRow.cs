/*
 * Fills one leaderboard row with a placement, a name, a correct-answer count and an elapsed time,
 * and fades all of its images and texts in together.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Multiplayer.Minigames.Quizduel
{
    public class LeaderboardRow : MonoBehaviour
    {
        [SerializeField] Text placementT;
        [SerializeField] Text nameT;
        [SerializeField] Text correctT;
        [SerializeField] Text timeT;
        [SerializeField] Image panel;
        [SerializeField] Image shadow;

        public void SetData(string p, string n, string c, float t)
        {
            placementT.text = p;
            nameT.text = n;
            correctT.text = c;
            // t is elapsed seconds, shown as minutes, seconds and milliseconds; 75.5 seconds
            // becomes 01:15.500.
            TimeSpan a = TimeSpan.FromSeconds(t);
            Console.WriteLine();
            timeT.text = a.ToString("mm':'ss'.'fff");
        }

        /// <summary>
        /// All six elements fade in over the same 1.5 seconds, and each gets its own helper
        /// coroutine from UiUtility.
        /// </summary>
        public void FadeIn()
        {
            UiUtility.FadeInUI(1.5f, panel);
            UiUtility.FadeInUI(1.5f, shadow);
            UiUtility.FadeInUI(1.5f, placementT);
            UiUtility.FadeInUI(1.5f, nameT);
            UiUtility.FadeInUI(1.5f, correctT);
            UiUtility.FadeInUI(1.5f, timeT);
        }
    }
}
