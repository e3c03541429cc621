using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Multiplayer
{
    public class Achievement : NetworkBehaviour
    {
        /// <summary>The achievements this client's player has unlocked.</summary>
        public static readonly List<string> unlocked = new List<string>();

        [Server]
        public void InitAchievementProcedure(string achievement)
        {
            UnlockAchievementClient(achievement);
        }

        [ClientRpc]
        void UnlockAchievementClient(string achievement)
        {
            if (!isLocalPlayer || unlocked.Contains(achievement)) { return; }
            unlocked.Add(achievement);
            Debug.Log("Achievement unlocked: " + achievement);
        }
    }
}
