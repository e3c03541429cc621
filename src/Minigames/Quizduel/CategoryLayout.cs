using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Multiplayer.Minigames.Quizduel
{
    /// <summary>
    /// Allows to instantiate every category and list them in the list categories
    /// The gameobjects can be found in the prefab Category
    /// </summary>
    public class CategoryLayout : MonoBehaviour
    {
        [SerializeField] private GameObject categoryPrefab;
        [SerializeField] public GameObject categoryParent;
        public List<Category> categories = new List<Category>();

        private void Start()
        {
            // Runs two frames late, presumably so question data is ready; until then categories is
            // empty and the other methods do nothing.
            HelperFunction.WaitForNextFrame(() =>
            {
                // load all available categories from the dictionary
                //Category.cs will load the image and title
                Dictionary<string, Question.QuestionCategory> d = Question.LoadQuestions();
                print("Start():: Category layout with " + d.Count);

                foreach (KeyValuePair<string, Question.QuestionCategory> kv in d)
                {
                    Category category = Instantiate(categoryPrefab, categoryParent.transform).GetComponent<Category>();
                    category.SetCategoryData(kv.Key);
                    categories.Add(category);
                    // Each category is created hidden and non-clickable, and stays so until
                    // something enables it.
                    category.SetActive(false);
                }

                ToggleAllButtons(false);
            }, 2);

        }


        // count players in each category and show that amount on the category
        public void SetCounters()
        {
            foreach (Category category in categories)
            {
                // Looks up every QuizPlayer again for each category, so the cost grows with
                // categories times players.
                category.SetCounter(FindObjectsOfType<QuizPlayer>().Where(x => x.selectedCategory == category.category).Count());
            }
        }

        public void SetSelectedCategory(string category)
        {
            // Category names are dictionary keys, so at most one entry should match.
            foreach (Category cat in categories.Where(cat => cat.category == category))
            {
                cat.SetAnimation("CategoryAnimation");
            }
        }

        public void ToggleAllButtons(bool a)
        {
            foreach (Category category in categories)
            {
                category.ToggleButton(a);
            }
        }
    }
}
