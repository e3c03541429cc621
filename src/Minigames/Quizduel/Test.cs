/*
 * Loads every question category on Start and logs how many categories there are and how many
 * questions each one holds.
 */
using UnityEngine;

namespace Multiplayer.Minigames.Quizduel
{
    public class Test : MonoBehaviour
    {
        void Start()
        {
            var res = Question.LoadQuestions();
            print(res.Count);

            foreach (var item in res)
            {
                print(item.Key + " " + item.Value.questions.Length);
            }
        }

    }
}
