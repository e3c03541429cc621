/*
 * Runs a networked quiz round in three phases: players vote on a category, then answer a fixed
 * number of questions from it, then see a ranked leaderboard before the server returns everyone to
 * the lobby scene. The server drives the sequence with timed waits and mirrors each layout change
 * to clients through ClientRpc calls, while SyncVars carry the chosen category and the question
 * position. One QuizCountdown calls OnCountdownEnd for both phases, and the inCategorySelection
 * flag decides whether that call closes voting or closes a question. Players are ranked by correct
 * answers, most first, then by answer time, lowest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mirror;
using Multiplayer.Lobby;
using Multiplayer.Minigames.Quizduel;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

namespace Multiplayer.Minigames.Quizduel
{
    public class GameHandler : NetworkBehaviour, LobbyLeaderboard.ILeaderboardEntry, PlayersReadyForMinigameStart.IPlayerTagRemove, QuizCountdown.CountdownEvent
    {
        public const int NUMBER_OF_QUESTIONS_PER_GAME = 10;
        private const int CATEGORY_TIMER = 11;
        private const int QUESTION_TIMER = 16;

        [SerializeField] QuestionLayout questionLayout;
        [SerializeField] CategoryLayout categoryLayout;
        [SerializeField] QuizCountdown quizCountdown;
        [SerializeField] LeaderboardLayout leaderboardLayout;
        [SerializeField] AudioSource backgroundMusic;
    

        /// <summary>
        /// Set only on the server once voting ends; the hook pushes the chosen category into the
        /// category layout on each client.
        /// </summary>
        [SyncVar(hook = "OnCategoryChanged")] string selectedCategoryKey;
        /// <summary>
        /// -1 means no question has been shown yet; SelectNextQuestion increments before use, so
        /// the first question uses slot 0 and the hook shows "1/10".
        /// </summary>
        [SyncVar(hook = "OnSelectedQuestionIndexChange")] int selectedQuestionIndex = -1;
        /// <summary>
        /// Filled only on the server and never synced; clients get the chosen question index
        /// through SelectNextQuestionClient instead.
        /// </summary>
        int[] selectedQuestionIndices;
        [SyncVar] float timerCountdown;
        /// <summary>
        /// Chooses the branch in OnCountdownEnd. It is set true only after the fade-in wait in
        /// ServerStart and cleared on the server when voting closes.
        /// </summary>
        [SyncVar] bool inCategorySelection;
        float categoryFadeInTime = 3.5f;
        /// <summary>
        /// Static, so every instance shares it. It stays null until the deferred load in Start has
        /// run, and later steps index into it.
        /// </summary>
        public static Dictionary<string, Question.QuestionCategory> questionCategories { get; private set; }

        #region PlayersReadyForMinigameStart.IPlayerTagRemove implemenation

        public void SetRemovingTag()
        {
            PlayersReadyForMinigameStart.TagToDeleteAfterDestroyStatic = "QuizPlayer";
        }

        #endregion

        #region LobbyLeaderboard.ILeaderboardEntry implementation

        [Server]
        public void ApplyLeaderboardEntry()
        {
            List<LobbyLeaderboard.PlayerPlacement> PlayerPlacements = new List<LobbyLeaderboard.PlayerPlacement>();
            QuizPlayer[] players = sortedPlayers();

            int placement = 1;
            foreach (QuizPlayer player in players)
            {
                // Placements follow sortedPlayers order and are keyed by connection id, so the
                // first element gets placement 1.
                PlayerPlacements.Add(new LobbyLeaderboard.PlayerPlacement(placement, player.connectionToClient.connectionId));
                placement++;
            }

            LobbyLeaderboard.instance.AddLeaderboardEntry(SceneManager.GetActiveScene(), PlayerPlacements.ToArray());

            // Logging only: with no players, players[0] throws and the exception is swallowed.
            try
            {
                Debug.Log("first place " + players[0].GetComponent<LobbyClient>().playerName);
            }
            catch(Exception e)
            {}

        }

        #endregion

        #region Structure

        void Awake(){
            SetRemovingTag();
        }

        void Start()
        {
            HelperFunction.WaitForNextFrame(() =>{
                questionCategories = Question.LoadQuestions();
            }, 2);
        }

        void Update()
        {
            HelperFunction.LockCurser(false);
        }

        #endregion

        #region Server/Client Communication

        [Client]
        public void ClientStart()
        {
            backgroundMusic.Play();
            ToggleCategoryLayoutTab(categoryFadeInTime);
        }

        [Server]
        public void ServerStart()
        {
            ToggleCategoryLayoutTab(categoryFadeInTime);
            // Clients run their own reveal in ClientStart; the server waits out the same fade time
            // before it starts the voting countdown on itself and on all clients.
            HelperFunction.Wait(categoryFadeInTime, () =>{
                CategoryCountdownStart(CATEGORY_TIMER);
                CategoryCountdownStartClient(CATEGORY_TIMER);
                inCategorySelection = true;
            });   
        }

        void ToggleCategoryLayoutTab(float time)
        {
            categoryLayout.gameObject.SetActive(true);
            questionLayout.gameObject.SetActive(false);
            leaderboardLayout.gameObject.SetActive(false);
            float counter = 0;

            // Spreads the reveal over the time minus half a unit. Example: time 3.5 with 5
            // categories gives interval 0.6, so categories appear at 0, 0.6, 1.2, 1.8 and 2.4.
            float interval = (time - .5f) / categoryLayout.categories.Count;

            foreach(Category category in categoryLayout.categories){
                HelperFunction.Wait(interval * counter, () =>{
                    category.SetActive(true);
                });
                
                counter++;
            }
        }

        void SetAllCategoriesActive()
        {
            foreach (Category category in categoryLayout.categories)
            {
                category.SetActive(true);
            }
        }

        #endregion

        #region  Category Functions

        void CategoryCountdownStart(int t){
            // Shows every category at once, in case the staggered reveal has not finished when
            // voting starts.
            SetAllCategoriesActive();
            quizCountdown.StartCountdown(t);
            categoryLayout.gameObject.SetActive(true);
            categoryLayout.categoryParent.SetActive(true);
            categoryLayout.ToggleAllButtons(true);
        }

        [ClientRpc]
        void CategoryCountdownStartClient(int t){
            print("Countdown start " + t);
            CategoryCountdownStart(t);
        }

        #endregion

        #region Question

        [Server]
        void QuestionCountdownStartServer(int t)
        {
            QuestionCountdownStart(t);
            QuestionCountdownStartClient(t);

            foreach (QuizPlayer player in FindObjectsOfType<QuizPlayer>())
            {
                // Set only on the server copies; OnCountdownEnd clears the flag on every peer when
                // the question ends.
                player.questionActive = true;
            }
        }

        [ClientRpc]
        void QuestionCountdownStartClient(int t)
        {
            print("Countdown start " + t);
            QuestionCountdownStart(t);
        }

        void QuestionCountdownStart(int t){
            questionLayout.toggleAllButtons(true);
            quizCountdown.StartCountdown(t);
        }

        void OnSelectedQuestionIndexChange(int oldq, int newq){
            // Example: newq 0 shows "1/10" and newq 9 shows "10/10"; any negative value clears the
            // text.
            questionLayout.questionCounter.text = newq >= 0 ? string.Format("{0}/{1}", newq + 1, NUMBER_OF_QUESTIONS_PER_GAME) : "";
        }

        #endregion

        #region  Category Selection End

        /// <summary>
        /// requiresAuthority false lets any client call this. The server relays the refresh to all
        /// clients and then refreshes its own counters.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void UpdateCategoryCountersCommand()
        {
            UpdateCategoryCountersClient();
            categoryLayout.SetCounters();
        }

        [ClientRpc]
        private void UpdateCategoryCountersClient()
        {
            categoryLayout.SetCounters();
        }

        /// <summary>
        /// Called when the shared countdown finishes. It runs on the server and on each client, so
        /// the server-only work is guarded with isServer.
        /// </summary>
        public void OnCountdownEnd()
        {
            if (inCategorySelection)
            {
                categoryLayout.ToggleAllButtons(false);

                // The 2-unit wait happens on every peer, but only the server picks the category
                // and the questions.
                HelperFunction.Wait(2, () =>{
                    if(isServer){
                        inCategorySelection = false;
                        selectedCategoryKey = FindHighestSelectedCategory();
                        print("Countdown ended - selected category:" + selectedCategoryKey);
                        // FindHighestSelectedCategory returns "" when there are no QuizPlayer
                        // objects, so a random loaded category is used then.
                        if (String.IsNullOrEmpty(selectedCategoryKey)){
                            selectedCategoryKey = HelperFunction.RandomArrayElement(questionCategories.Keys.ToArray());
                        }

                        // Draws NUMBER_OF_QUESTIONS_PER_GAME question positions from the chosen
                        // category; SelectNextQuestion walks through them in order.
                        selectedQuestionIndices = HelperFunction.RandomArrayIndices(questionCategories[selectedCategoryKey].questions, NUMBER_OF_QUESTIONS_PER_GAME);
                        print("Indices: " + String.Join(", ", selectedQuestionIndices));

                        HelperFunction.Wait(4f, () =>{
                            GoToQuestionTab();
                            SelectNextQuestion();
                        });
                    }
                });
            }
            else
            { //question end	
                foreach (QuizPlayer player in FindObjectsOfType<QuizPlayer>())
                {
                    player.questionActive = false;
                }

                // Only the server counts correct answers. Every peer then plays the answer reveal.
                if (isServer){
                    EvaluatePlayerAnswers();
                }
                ShowPlayerAnswers();
            }
        }

        [Server]
        private void EvaluatePlayerAnswers()
        {
            foreach (QuizPlayer player in FindObjectsOfType<QuizPlayer>())
            {
                if (player.selectedAnswer == questionLayout.currentQuestion.answer)
                {
                    player.correctAnswerCounter = player.correctAnswerCounter + 1;
                }
            }
        }
        
        [Server]
        private string FindHighestSelectedCategory()
        {
            // Counts votes per category key. Because the comparison below is strict, in a tie the
            // key reached first while enumerating the dictionary wins.
            Dictionary<string, int> categoryOccurance = new Dictionary<string, int>();

            foreach (QuizPlayer player in FindObjectsOfType<QuizPlayer>())
            {
                if (categoryOccurance.ContainsKey(player.selectedCategory)){
                    categoryOccurance[player.selectedCategory] += 1;
                }
                else{
                    categoryOccurance.Add(player.selectedCategory, 1);
                }
            }

            string highestSelectedKey = "";
            int highestSelectedCount = -1;

            foreach (string key in categoryOccurance.Keys)
            {
                if (categoryOccurance[key] > highestSelectedCount){
                    highestSelectedCount = categoryOccurance[key];
                    highestSelectedKey = key;
                }
            }

            return highestSelectedKey;
        }

        void OnCategoryChanged(string oldC, string newC){
            categoryLayout.SetSelectedCategory(newC);
        }

        [Server]
        private void GoToQuestionTab()
        {
            PrepareLayouts();
            ToggleCategoryLayout();
        }

        private void ToggleCategoryLayout(){
            questionLayout.gameObject.SetActive(true);
            categoryLayout.gameObject.SetActive(false);
        }

        [ClientRpc]
        private void PrepareLayouts()
        {
            ToggleCategoryLayout();
        }

        private void ShowPlayerAnswers()
        {
            // ShowCorrectAnswers runs as the callback once the players' answers have been shown.
            questionLayout.ShowPlayerAnswers(ShowCorrectAnswers);
        }

        private void ShowCorrectAnswers(){
            questionLayout.ShowCorrectAnswer();
            HelperFunction.Wait(2.0f, () =>{
                questionLayout.RemovePlayerGuesses();
                questionLayout.FadeOutQuestionBar();
            });

            // The server schedules the next question 6 units after the reveal, which closes the
            // loop question, countdown, OnCountdownEnd, reveal, next question.
            if(isServer){
                HelperFunction.Wait(6, SelectNextQuestion);
            }
        }

        [Server]
        private void SelectNextQuestion()
        {
            // Example: after the tenth question the index is 9, which is
            // NUMBER_OF_QUESTIONS_PER_GAME - 1, so the game moves to the leaderboard instead of a
            // new question.
            if (selectedQuestionIndex >= NUMBER_OF_QUESTIONS_PER_GAME - 1)
            {
                LeaderboardServer();
                print("END");
                return; 
            }

            selectedQuestionIndex += 1;
            // Both the server and the clients load the same question from the synced category key
            // and the same index.
            selectQuestion(selectedQuestionIndices[selectedQuestionIndex]);
            SelectNextQuestionClient(selectedQuestionIndices[selectedQuestionIndex]);
        }

        [ClientRpc]
        private void SelectNextQuestionClient(int index){
            selectQuestion(index);
        }

        private void selectQuestion(int index){
            // After the question layout finishes setting up, only the server waits 2 units and
            // then starts the answer countdown for everyone.
            questionLayout.SetQuestion(questionCategories[selectedCategoryKey].questions[index], () => {
                if(isServer){
                    HelperFunction.Wait(2f, () =>{   
                        QuestionCountdownStartServer(QUESTION_TIMER);                    
                    });
                }
            });
        }
        #endregion

        #region Leaderboard

        [Server]
        private void LeaderboardServer()
        {
            ToggleLeaderboardLayout();
            LeaderboardClient();
        }

        [ClientRpc]
        private void LeaderboardClient(){
            ToggleLeaderboardLayout();
        }

        private void ToggleLeaderboardLayout(){
            categoryLayout.gameObject.SetActive(false);
            questionLayout.gameObject.SetActive(false);
            leaderboardLayout.gameObject.SetActive(true);

            // Leaderboard rows are built only after the header fade finishes.
            leaderboardLayout.FadeInQuestionBar(InstantiateLeaderboardRows);
        }

        void InstantiateLeaderboardRows(){
            QuizPlayer[] players = sortedPlayers();

            float interval = 1f;

            for (int i = 0; i < players.Length; i++)
            {
                QuizPlayer player = players[i];

                // Each peer builds its rows from its own QuizPlayer copies, and those must already
                // hold the answer counts and times the server set.
                LeaderboardRow row = leaderboardLayout.CreateLeaderboardRow((i + 1).ToString(), player.GetComponent<LobbyClient>().playerName, player.correctAnswerCounter.ToString(), player.timeToAnswerQuestion);

                // Row i fades in i units after the header, so the rows appear one after another in
                // rank order.
                HelperFunction.Wait(interval * i, () =>{
                    row.FadeIn();
                });
            }

            // Only the server records the placements, and it sends everyone back to the lobby
            // scene 15 units after the leaderboard is shown.
            if(isServer){
                ApplyLeaderboardEntry();
                HelperFunction.Wait(15, () =>{
                    FindObjectOfType<LobbyClient>().ChangeSceneFromServer("LobbyRunning");
                });
            }
        }
        #endregion

        #region Helper Functions

        QuizPlayer[] sortedPlayers(){
            // Ranks players by more correct answers first; equal scores are ordered by lower
            // timeToAnswerQuestion first.
            return FindObjectsOfType<QuizPlayer>().ToList().OrderByDescending(x=> x.correctAnswerCounter).ThenBy(x=> x.timeToAnswerQuestion).ToArray();
        }
        #endregion
    }
}
