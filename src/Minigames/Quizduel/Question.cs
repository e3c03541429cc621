/*
 * Loads the quiz questions. Json.NET parses every JSON text asset under the
 * QuizduelResources/Questions resources folder into one category, stored by its category name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace Multiplayer.Minigames.Quizduel
{
    public class Question
    {
        public string category;
        public string question;
        /// <summary>
        /// ShowCorrectAnswer compares this with the option strings A to D as text, so it must hold
        /// the full answer text.
        /// </summary>
        public string answer;
        public string A;
        public string B;
        public string C;
        public string D;

        public static Dictionary<string,QuestionCategory> LoadQuestions()
        {
            TextAsset[] json = Resources.LoadAll<TextAsset>("QuizduelResources/Questions");
            Dictionary<string, QuestionCategory> res = new Dictionary<string, QuestionCategory>();
            foreach (var item in json)
            {
                var cat = JsonConvert.DeserializeObject<QuestionCategory>(item.text);
                // Two files with the same category name make Dictionary.Add throw, which ends the
                // load.
                res.Add(cat.category, cat);
            }

            return res;
        }

        public class QuestionCategory
        {
            public string category;
            public Question[] questions;
        }
    }
}
