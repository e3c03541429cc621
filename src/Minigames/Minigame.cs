/*
 * Holds inspector-set data for one minigame: its scene name, title, description, image, minimum
 * and maximum player counts, controls text and whether tournaments may use it.
 */
using UnityEngine;

namespace Multiplayer.Minigames
{
    public class Minigame : MonoBehaviour
    {
        [SerializeField]
        public string scene;

        [SerializeField]
        public string minigameName;

        [SerializeField]
        public string description;

        [SerializeField]
        public Texture2D image;

        [SerializeField]
        public int minPlayer;

        [SerializeField]
        public int maxPlayer;

        [SerializeField]
        public string controls;

        [SerializeField]
        public bool availableForTournament;
    }
}
