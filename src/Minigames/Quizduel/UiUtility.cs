/*
 * Fades the alpha of UI graphics through static calls. Each call creates a new GameObject carrying
 * an empty MonoBehaviour to run the coroutine, and destroys it when the fade ends, just before
 * OnComplete runs. The colour channels other than alpha keep the values they had when the fade
 * began.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Multiplayer.Minigames.Quizduel
{
    public static class UiUtility
    {
        class _monoHelper : MonoBehaviour { }

        static _monoHelper InitMono()
        {
            GameObject mono = new GameObject();
            return mono.AddComponent<_monoHelper>();
        }
        public static void FadeInUI(float time, MaskableGraphic maskableGraphic, float resultValue = 1, Action OnComplete = null)
        {
            var h = InitMono();
            h.StartCoroutine(_FadeIn(time, maskableGraphic, resultValue, h.gameObject, OnComplete));
        }
        static System.Collections.IEnumerator _FadeIn(float time, MaskableGraphic maskableGraphic, float resultValue, GameObject mono, Action OnComplete)
        {
            var result = resultValue;
            // The step count is fixed from the frame time at the start, so the real duration
            // follows the frame rate. At 1.5 seconds and 60 frames per second the count is 90, and
            // the loop runs 91 frames of SmoothStep from 0.
            var frameCount = time / Time.deltaTime;
            var framesPassed = 0f;
            var c = maskableGraphic.color;
            while (framesPassed <= frameCount)
            {
                var timePassed = framesPassed++ / frameCount;
                maskableGraphic.color = new Color(c.r,c.g,c.b,Mathf.SmoothStep(0, result, timePassed));
                yield return null;
            }
            maskableGraphic.color = new Color(c.r, c.g, c.b, resultValue);
            GameObject.Destroy(mono);
            OnComplete?.Invoke();
        }

        public static void FadeOutUI(float time, MaskableGraphic maskableGraphic, float resultValue = 0, Action OnComplete = null)
        {
            var h = InitMono();
            h.StartCoroutine(_FadeOut(time, maskableGraphic, resultValue, h.gameObject, OnComplete));
        }
        static System.Collections.IEnumerator _FadeOut(float time, MaskableGraphic maskableGraphic, float resultValue, GameObject mono, Action OnComplete = null)
        {
            var c = maskableGraphic.color;
            var result = resultValue;
            // Fading in always starts from alpha 0, but fading out starts from the current alpha.
            var frameCount = time / Time.deltaTime;
            var framesPassed = 0f;

            var startA = maskableGraphic.color.a;
            while (framesPassed <= frameCount)
            {
                var timePassed = framesPassed++ / frameCount;
                maskableGraphic.color = new Color(c.r, c.g, c.b, Mathf.SmoothStep(startA, result, timePassed));
                yield return null;
            }
            maskableGraphic.color = new Color(c.r, c.g, c.b, resultValue);
            GameObject.Destroy(mono);
            OnComplete?.Invoke();
        }
    }
}
