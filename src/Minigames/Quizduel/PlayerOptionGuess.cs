/*
 * Shows one player's name as a chip under an answer option. The chip is created invisible, fades
 * in when its turn comes, and is later faded out and destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Multiplayer.Minigames.Quizduel
{
    public class PlayerOptionGuess : MonoBehaviour
    {
        [SerializeField] Image shadow;
        [SerializeField] Image image;
        [SerializeField] Text text;
        /*start with zero alpha*/
        public void SetData(string t = "" )
        {
            text.text = t;
            image.color = new Color(image.color.r, image.color.g, image.color.b, 0);
            text.color = new Color(text.color.r, text.color.g, text.color.b, 0);
            shadow.color = new Color(shadow.color.r, shadow.color.g, shadow.color.b, 0);
        }

        public void FadeIn()
        {
            UiUtility.FadeInUI(1.5f, image);
            UiUtility.FadeInUI(1.5f, text);
            UiUtility.FadeInUI(1.5f, shadow);
        }

        /// <summary>
        /// The GameObject is destroyed one second after the shadow's 1.5-second fade ends, so about
        /// 2.5 seconds after this call.
        /// </summary>
        public void FadeOutAndDestroy()
        {
            UiUtility.FadeOutUI(1.5f, image);
            UiUtility.FadeOutUI(1.5f, text);
            UiUtility.FadeOutUI(1.5f, shadow, OnComplete: ()=> Destroy(this.gameObject, 1));
        }
    }
}
