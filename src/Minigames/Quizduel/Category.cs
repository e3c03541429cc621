using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace Multiplayer.Minigames.Quizduel
{
    /// <summary>
    /// Sets the initial data for a category button and attaching the correct listeners
    /// This script is not a network component. So we need to call player functions from the owning client 
    /// to modify questions.
    /// </summary>
    public class Category : MonoBehaviour
    {

        [SerializeField] private GameObject counterObj, panel;
        [SerializeField] private Text counterText, categoryText;
        [SerializeField] private Image categoryImage;
        [SerializeField] private Button categoryButton;
        [SerializeField] private MaterialUI.RippleConfig rippleConfig;

        public String category { get; private set; }

        public void SetCategoryData(string category)
        {
            this.category = category;
            categoryText.text = category;
            // The sprite is loaded by category name, so each category needs a same named image
            // under Resources/QuizduelResources/Images.
            categoryImage.sprite = Resources.Load<Sprite>("QuizduelResources/Images/" + category);
        }

        // Disables the couters game object (which shows the amount of players on the category) if its less or equal zero
        public void SetCounter(int counter)
        {

            // The badge is hidden for zero or negative counts, but the text is still updated.
            counterObj.SetActive(counter > 0);
            counterText.text = counter.ToString();
        }

        // Calls the correct function on the player to select the category
        public void OnCategoryClick()
        {
            // Category is not networked, so the selection goes through the local player's
            // QuizPlayer, which can reach the server.
            NetworkClient.localPlayer.GetComponent<QuizPlayer>().OnCategorySelected(category);
        }

        // Set the colored line animation
        public void SetAnimation(String animation)
        {
            // Needs an Animator on this same object with a state of that name.
            GetComponent<Animator>().Play(animation);
        }

        // Toggles buttons and ripple effect
        public void ToggleButton(bool a)
        {
            categoryButton.interactable = a;
            // Disabling the ripple as well keeps a disabled button from showing click feedback.
            rippleConfig.enabled = a;
        }

        //Toggles the category panel
        public void SetActive(bool a)
        {
            panel.SetActive(a);
        }
    }
}
