/*
 * Runs one answer option. It keeps the option text behind a hide layer that can be faded away or
 * back, forwards clicks to the enclosing QuestionLayout, and spawns name chips for the players who
 * picked it. The setters return the panel, so calls can be chained. References are fetched in
 * Awake, which must run before the other methods.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Random = UnityEngine.Random;

namespace Multiplayer.Minigames.Quizduel
{
    public class QuestionOptionPanel : MonoBehaviour
    {
        [SerializeField] Image panelHideLayer;
        [SerializeField] Text panelHideLayerText;
        [SerializeField] Text questionOptionText;
        [SerializeField] Animator animator;
        
        Button button;
        /// <summary>
        /// This is the text last given to SetOption, and answers and guesses are matched against
        /// this string.
        /// </summary>
        public string option { get; private set; }
        
        [SerializeField] public GameObject playerOptionGuessPrefab;
        [SerializeField] public GameObject playerOptionGuessParent;
        
        [SerializeField] AudioSource clickSound;
        MaterialUI.RippleConfig rippleConfig;

        QuestionLayout questionLayout;

        /// <summary>
        /// The button, ripple config and layout come from children and parents, so they must exist
        /// in the hierarchy.
        /// </summary>
        void Awake()
        {
            button = GetComponentInChildren<Button>();
            rippleConfig = GetComponentInChildren<MaterialUI.RippleConfig>();
            questionLayout = GetComponentInParent<QuestionLayout>();
        }
        public void SetAnimation(string animation)
        {
            animator.Play(animation);
        }

        /// <summary>
        /// Each chip starts fading in 0.75 seconds after the one before it, and callback fires when
        /// the last chip begins its fade. For 3 names the fades start at 0, 0.75 and 1.5 seconds,
        /// and callback runs at 1.5. With no names, callback runs at once, before this method
        /// returns.
        /// </summary>
        public void InstantiatePlayerGuesses(string[] playerNames, Action callback = null)
        {
            int counter = 0;
            float f = .75f;
            if (playerNames.Length == 0 && callback!= null) callback();
            foreach (var item in playerNames)
            {
                GameObject i = Instantiate(playerOptionGuessPrefab, playerOptionGuessParent.transform);
                PlayerOptionGuess p = i.GetComponent<PlayerOptionGuess>();
                print("Player name: " + item);
                p.SetData(item);
                HelperFunction.Wait(f * counter,()=>p.FadeIn());
                
                if (counter == playerNames.Length - 1 && callback != null)
                {
                    HelperFunction.Wait(f * counter, () =>
                    {
                        callback();
                    });
                }

                counter++;
                
            }

        }

        public void RemovePlayerGuesses()
        {
            foreach (Transform item in playerOptionGuessParent.transform)
            {
                item.GetComponent<PlayerOptionGuess>().FadeOutAndDestroy();
            }
        }

        public void OnAnswerClicked()
        {
            clickSound.Play();
            // The shown text equals option after SetOption, so the answer is sent as that text.
            questionLayout.OnAnswerSelected(questionOptionText.text);
        }

        public QuestionOptionPanel ToggleButtonInteractable(bool a)
        {
            button.interactable = a;
            rippleConfig.enabled = a;
            return this;
        }

        public QuestionOptionPanel SetOption(string option)
        {
            questionOptionText.text = option;
            this.option = option;
            return this;
        }

        public QuestionOptionPanel FadeOutHideLayer(float delay = 0, Action callback = null)
        {
            // A positive delay reschedules the same call with delay 0.
            if (delay > 0)
            {
                HelperFunction.Wait(delay, () =>
                {
                    FadeOutHideLayer(callback:callback);
                });
                return this;
            }

            // Callback waits for the 0.5-second panel fade and runs after that layer is
            // deactivated; the text fades faster, in 0.25 seconds.
            UiUtility.FadeOutUI(.5f, panelHideLayer, OnComplete: ()=>
            {
                panelHideLayer.gameObject.SetActive(false);
                if(callback != null) callback();
            });
            UiUtility.FadeOutUI(.25f, panelHideLayerText, OnComplete: () =>
            {
                panelHideLayerText.gameObject.SetActive(false);
            });
            return this;
        }

        public QuestionOptionPanel FadeInHideLayer(float delay = 0, Action callback = null)
        {
            if (delay > 0)
            {
                HelperFunction.Wait(delay, () =>
                {
                    FadeInHideLayer(callback: callback);
                });
                return this;
            }

            // The layers are reactivated first, since FadeOutHideLayer deactivated them; callback
            // follows the 0.25-second panel fade.
            panelHideLayer.gameObject.SetActive(true);
            panelHideLayerText.gameObject.SetActive(true);
            UiUtility.FadeInUI(.25f, panelHideLayer, OnComplete: () =>
            {
                if (callback != null) callback();
            });
            UiUtility.FadeInUI(.5f, panelHideLayerText); 
            return this;
        }
    }
}
