/*
 * Holds one player's quiz state as Mirror SyncVars, set on the server. Clients send their category
 * and answer choices through Commands, and the server measures how long the player takes to
 * answer.
 */
using Mirror;
using UnityEngine;

namespace Multiplayer.Minigames.Quizduel
{
    public class QuizPlayer : NetworkBehaviour
    {
        [SyncVar(hook = nameof(OnSelectedCategoryChange))] public string selectedCategory;
        [SyncVar] public string selectedAnswer;
        GameHandler gameHandler;

        [SyncVar] public bool questionActive;
        [SyncVar] public float timeToAnswerQuestion = 0;
        [SyncVar] public int correctAnswerCounter = 0;

        void Start()
        {
            gameHandler = FindObjectOfType<GameHandler>();
        }

        void Update()
        {
            // Time adds up only on the server while questionActive is true; AnswerSelectedCommand
            // clears that flag, which freezes the total.
            if (questionActive&& isServer)
            {
                timeToAnswerQuestion += Time.deltaTime;

            }
        }

        public void OnAnswerSelected(string answer)
        {
            AnswerSelectedCommand(answer);
        }

        [Command]
        void AnswerSelectedCommand(string answer)
        {
            selectedAnswer = answer;
            questionActive = false;
            print("Answer selected: " + answer);
        }

        public void OnCategorySelected(string category)
        {
            CategorySelectedCommand(category);
        }

        [Command]
        void CategorySelectedCommand(string category)
        {
            selectedCategory = category;
        }

        /// <summary>
        /// Mirror calls this hook with the old and new value when selectedCategory changes;
        /// gameHandler is set in Start.
        /// </summary>
        void OnSelectedCategoryChange(string a, string b)
        {
            gameHandler.UpdateCategoryCountersCommand();
        }
    }
}
