/*
 * Runs a visible countdown. StartCountdown shows the timer and sets the time, and Update lowers it
 * each frame while refreshing the number and the circular fill. StopCountdown, reached at zero or
 * when called, stops the sound and animation, passes OnCountdownEnd to
 * HelperFunction.InvokeInterfaceMethod and hides the object one second later.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Random = UnityEngine.Random;

namespace Multiplayer.Minigames.Quizduel
{
    public class QuizCountdown : MonoBehaviour
    {
        [SerializeField] Image countdownCircleTimer;
        [SerializeField] Text countdownText;
        float startTime = 30;
        float currentTime;
        bool updateTime;
        [SerializeField] Animator animator;
        
        public interface CountdownEvent
        {
            void OnCountdownEnd();
        }
        
        [SerializeField] AudioSource audioSource;

        void Start()
        {
        }
        void Update()
        {
            if (updateTime)
            {
                currentTime -= Time.deltaTime;
                // StopCountdown sets currentTime to 0, so the lines below then show 0 and an empty
                // circle.
                if (currentTime <= 0) StopCountdown();
                
                // The number is truncated, so 29.7 seconds left shows 29, and the fill is the
                // remaining share: 15 of 30 gives 0.5.
                countdownText.text = ((int)currentTime).ToString();
                float n = Mathf.Clamp(currentTime / startTime, 0, 1);
                countdownCircleTimer.fillAmount = n;
            }
        }

        public void StartCountdown(int countdown)
        {
            gameObject.SetActive(true);
            startTime = countdown;
            currentTime = countdown;
            countdownCircleTimer.fillAmount = 1f;
            countdownText.text = ((int)currentTime).ToString();
            updateTime = true;
            animator.Play("TimerAnimation");
            audioSource.Play();
        }
        public void StopCountdown()
        {
            audioSource.Stop();
            updateTime = false;
            currentTime = 0;
            animator.Play("Empty");
            HelperFunction.InvokeInterfaceMethod<CountdownEvent>(e => e.OnCountdownEnd());

            HelperFunction.Wait(1f, () =>
            {
                gameObject.SetActive(false);
            });

        }
    }
}
