/*
 * Drives the quiz question screen. It shows a question, uncovers the four options one after
 * another and forwards the local player's pick to the network. It then covers the options again,
 * lists under each one the players who chose it and colours the right and wrong answers. Each
 * phase takes an optional callback that fires only after its timed animations finish, so callers
 * chain the phases through callbacks. Guesses are matched to options by comparing text.
 */
using Mirror;
using Multiplayer.Lobby;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using Random = UnityEngine.Random;

namespace Multiplayer.Minigames.Quizduel
{
    public class QuestionLayout : MonoBehaviour
    {
        [SerializeField] QuestionOptionPanel A, B, C, D;
        [SerializeField] Text questionBarText;
        [SerializeField] public Text questionCounter;

        /// <summary>
        /// Kept so that ShowCorrectAnswer can compare its answer with each option's text.
        /// </summary>
        public Question currentQuestion { get; private set; }

        /// <summary>
        /// For example, the question text fades in over 2.5 seconds, then options A to D are
        /// uncovered at 0.75, 1.5, 2.25 and 3 seconds. D's half-second fade ends about 6 seconds
        /// after the call, and that is when callback runs.
        /// </summary>
        public void SetQuestion(Question question, Action callback = null)
        {
            A.SetAnimation("Empty");
            B.SetAnimation("Empty");
            C.SetAnimation("Empty");
            D.SetAnimation("Empty");
            
            currentQuestion = question;
            questionBarText.text = question.question;
            
            questionBarText.color = new Color(questionBarText.color.r, questionBarText.color.g, questionBarText.color.b, 0);
            UiUtility.FadeInUI(2.5f, questionBarText);

            HelperFunction.Wait(2.5f, () =>
            {
                var tt = .75f;
                // The buttons are disabled while the options appear, and SetQuestion itself never
                // enables them again.
                toggleAllButtons(false);
                A.SetOption(question.A).FadeOutHideLayer(delay: tt);
                B.SetOption(question.B).FadeOutHideLayer(delay: 2 * tt);
                C.SetOption(question.C).FadeOutHideLayer(delay: 3 * tt);
                D.SetOption(question.D).FadeOutHideLayer(delay: 4 * tt, callback: () =>
                {
                    callback?.Invoke();
                });
            });
        }
        
        public void RemovePlayerGuesses()
        {
            A.RemovePlayerGuesses();
            B.RemovePlayerGuesses();
            C.RemovePlayerGuesses();
            D.RemovePlayerGuesses();
        }

        public void OnAnswerSelected(string answer)
        {
            // Disabling every button first stops the player from sending a second answer to this
            // question.
            toggleAllButtons(false);
            NetworkClient.localPlayer.GetComponent<QuizPlayer>().OnAnswerSelected(answer);
            print("Selected answer " + answer);
        }

        /// <summary>
        /// With delay 0 all four covers fade in at once, each over 0.25 seconds, so waiting only
        /// for D's completion is enough before guesses are shown.
        /// </summary>
        public void ShowPlayerAnswers(Action callback = null)
        {
            var delay = 0f;
            A.FadeInHideLayer(delay);
            B.FadeInHideLayer(delay);
            C.FadeInHideLayer(delay);
            D.FadeInHideLayer(delay, () =>
            {
                SpawnPlayerAnswers(callback);
            });
        }

        /// <summary>
        /// Shows guesses panel by panel. Once the last name on a panel starts fading in, the next
        /// panel waits 1.5 seconds, or no time if the panel had no guesses. With two names on A, B
        /// starts at 0.75 + 1.5 = 2.25 seconds. After D comes a 4-second pause before callback.
        /// </summary>
        void SpawnPlayerAnswers(Action callback=null)
        {
            float d = 1.5f;
            
            string[] A_guess = getPlayerNamesByAnswer(A);
            string[] B_guess = getPlayerNamesByAnswer(B);
            string[] C_guess = getPlayerNamesByAnswer(C);
            string[] D_guess = getPlayerNamesByAnswer(D);
            
            A.InstantiatePlayerGuesses(A_guess, () =>
            {
                HelperFunction.Wait(A_guess.Length == 0 ? 0 : d, () =>
                { 
                    B.InstantiatePlayerGuesses(B_guess, () =>{
                        HelperFunction.Wait(B_guess.Length == 0 ? 0 : d, () =>
                        {
                            C.InstantiatePlayerGuesses(C_guess, () =>
                            {
                                HelperFunction.Wait(C_guess.Length == 0 ? 0 : d, () =>
                                {
                                    D.InstantiatePlayerGuesses(D_guess, () =>
                                    {
                                        HelperFunction.Wait(4, () =>
                                        {
                                            if (callback != null)
                                            {
                                                print("checked D - callback");
                                                callback();
                                            }
                                            
                                        });
                                    });
                                });

                            });
                        });

                    });

                });

            });
        }

        /// <summary>
        /// Takes every QuizPlayer whose synced selectedAnswer equals this panel's option text; each
        /// such player needs a LobbyClient on the same object.
        /// </summary>
        string[] getPlayerNamesByAnswer(QuestionOptionPanel p)
        {
           return FindObjectsOfType<QuizPlayer>().Where(x => x.selectedAnswer == p.option).
            Select(x=>x.gameObject.GetComponent<LobbyClient>().playerName).ToArray();
        }

        /// <summary>
        /// D uses its own pair of animation states, while A to C share the red and green ones.
        /// </summary>
        public void ShowCorrectAnswer()
        {
            string Anim(QuestionOptionPanel p)
            {
                return currentQuestion.answer != p.option ? "QuestionAnimationRed" : "QuestionGreenAnimation";
            }
            A.SetAnimation(Anim(A));
            B.SetAnimation(Anim(B));
            C.SetAnimation(Anim(C));

            D.SetAnimation(currentQuestion.answer != D.option ? "QuestionAnimationDOrangeRed" : "QuestionAnimationDOrangeGreen");
        }

        public void toggleAllButtons(bool a)
        {
            A.ToggleButtonInteractable(a);
            B.ToggleButtonInteractable(a);
            C.ToggleButtonInteractable(a);
            D.ToggleButtonInteractable(a);
        }
        void FadeOptionsIn()
        {
        }

        public void FadeOutQuestionBar()
        {
            UiUtility.FadeOutUI(1.5f, questionBarText);
        }
        void Start()
        {
            
        }
        void Update()
        {
        }
    }
}
