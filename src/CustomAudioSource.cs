using System;
using System.Collections;
using UnityEngine;

namespace Multiplayer
{
    /// <summary>An AudioSource whose start, pause and resume fade the volume over the given seconds.</summary>
    [RequireComponent(typeof(AudioSource))]
    public class CustomAudioSource : MonoBehaviour
    {
        [SerializeField] float volume = 1;
        AudioSource audioSource;

        void Awake()
        {
            audioSource = GetComponent<AudioSource>();
        }

        public void FadeIn(float seconds)
        {
            audioSource.volume = 0;
            audioSource.Play();
            StartCoroutine(Fade(seconds, volume, null));
        }

        public void Pause(float seconds)
        {
            StartCoroutine(Fade(seconds, 0, audioSource.Pause));
        }

        public void UnPause(float seconds)
        {
            audioSource.UnPause();
            StartCoroutine(Fade(seconds, volume, null));
        }

        IEnumerator Fade(float seconds, float target, Action done)
        {
            float start = audioSource.volume;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                audioSource.volume = start + (target - start) * t / seconds;
                yield return null;
            }
            audioSource.volume = target;
            done?.Invoke();
        }
    }
}
