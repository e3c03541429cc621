/*
 * Plays Quizduel rounds with scripted votes and answers, then checks the chosen category, the
 * questions asked, the results board and the vote counters. PlayRound polls every client on each
 * tick. While the category screen and countdown are up, it casts the scripted vote once and
 * records the visible counters. When a question is active, it waits that player's delay in polls
 * and then clicks the right option or a lettered one. It snapshots client 0's leaderboard the
 * first time there is one row per player, and stops when the server is back in the lobby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;
using static Example.Program;
using static Tests.Play;

namespace Tests
{
    public class QuizduelTests
    {
        const string Quiz = "Multiplayer.Minigames.Quizduel.";

        /// <summary>What one round showed: the questions asked, the results board and each client's vote counters.</summary>
        class Round
        {
            public readonly List<string> asked = new List<string>();
            public string[][] board;
            /// <summary>
            /// One slot per client index, so it holds rounds of up to three clients.
            /// </summary>
            public readonly Dictionary<string, string>[] counters = new Dictionary<string, string>[3];
        }

        /// <summary>
        /// Plays a round to its end: each player votes its category (null: none) and answers "right", an option
        /// letter or never (null), that many seconds after the question opens.
        /// </summary>
        static Round PlayRound(Session session, string[] votes, string[] answers, float[] delays)
        {
            Round round = new Round();
            int players = session.Clients.Count;
            // voted makes each client vote once, answered keeps the last question text answered so
            // each question gets one click, and waited counts polls toward the delay.
            bool[] voted = new bool[players];
            string[] answered = new string[players];
            int[] waited = new int[players];
            Switch(session, "Quizduel");
            Assert.True(session.RunUntil(() =>
            {
                for (int i = 0; i < players; i++)
                {
                    World c = session.Clients[i];
                    if (c.Find(Quiz + "CategoryLayout") != null && c.Find(Quiz + "QuizCountdown") != null)
                    {
                        dynamic[] categories = c.FindAll(Quiz + "Category");
                        if (!voted[i] && votes[i] != null) { categories.First(k => k.category == votes[i]).OnCategoryClick(); }
                        // Set even when the vote is null, so no vote is retried. The counters are
                        // rewritten on every poll, so the last view before the screen closes wins.
                        voted[i] = true;
                        round.counters[i] = categories.Where(k => ((dynamic)World.Member(k, "counterObj")).activeSelf)
                            .ToDictionary(k => (string)k.category, k => (string)((dynamic)World.Member(k, "counterText")).text);
                    }
                    dynamic question = c.Find(Quiz + "QuestionLayout")?.currentQuestion;
                    if (question == null) { continue; }
                    // Questions are recorded from client 0 only, and once per text.
                    if (i == 0 && !round.asked.Contains((string)question.question)) { round.asked.Add(question.question); }
                    if (answers[i] == null || answered[i] == question.question || !Local(c, Quiz + "QuizPlayer").questionActive) { continue; }
                    // The delay is turned into polls: with a FrameTime of 0.1, a 1.5 s delay gives
                    // 15, and because of the post-increment the click lands on the 16th poll.
                    if (waited[i]++ < delays[i] / session.FrameTime) { continue; }
                    waited[i] = 0;
                    answered[i] = question.question;
                    // "right" picks the panel whose option equals the answer; any other value
                    // picks the panel named "Option" plus that letter, such as "OptionA".
                    c.FindAll(Quiz + "QuestionOptionPanel").First(p => answers[i] == "right" ? p.option == question.answer : p.name == "Option" + answers[i]).OnAnswerClicked();
                }
                dynamic[] rows = session.Clients[0].FindAll(Quiz + "LeaderboardRow");
                // Each row holds placement, name, correct count and time, taken once when the row
                // count first matches the player count.
                if (round.board == null && rows.Length == players)
                {
                    round.board = rows.Select(r => new[] { "placementT", "nameT", "correctT", "timeT" }.Select(f => (string)((dynamic)World.Member(r, f)).text).ToArray()).ToArray();
                }
                return Scene(session.Server) == "LobbyRunning";
            }, 900));
            return round;
        }

        [Fact]
        public void MostVotedCategoryTenQuestionsScoredBoardAndLeaderboard()
        {
            Session session = Lobby(3);
            // History gets two votes and Science one. p1 always answers right, p2 always picks A,
            // and p3 never answers.
            Round round = PlayRound(session, new[] { "History", "History", "Science" }, new[] { "right", "A", null }, new[] { 0f, 0f, 0f });

            Assert.True(session.Logged("[server] Countdown ended - selected category:History"));
            dynamic catalogue = ((dynamic)session.Server.Static(Quiz + "GameHandler", "questionCategories"))["History"];
            Assert.Equal(10, round.asked.Distinct().Count());
            Assert.Subset(((object[])catalogue.questions).Select(q => (string)((dynamic)q).question).ToHashSet(), round.asked.ToHashSet());
            Assert.Equal(new[] { "1", "p1", "10" }, round.board[0].Take(3));
            Assert.Equal(new[] { "p1", "p2", "p3" }, round.board.Select(r => r[1]));
            Assert.Equal(new[] { "1", "2", "3" }, round.board.Select(r => r[0]));
            // Every client shows History 2 and Science 1; a category with no votes shows no
            // counter.
            Assert.All(round.counters, c => Assert.Equal(new Dictionary<string, string> { ["History"] = "2", ["Science"] = "1" }, c));
            dynamic entry = LastEntry(session.Server);
            Assert.Equal("Quizduel", (string)entry.scene);
            // Connection ids are stored in placement order.
            Assert.Equal(new[] { 1, 2, 3 }, ConIds(entry));
        }

        [Fact]
        public void WithoutVotesARandomExistingCategoryIsTaken()
        {
            // With a single player who never votes, the server still picks one of the three
            // catalogue categories.
            Session session = Lobby(1);
            Switch(session, "Quizduel");
            Assert.True(session.RunUntil(() => session.Logged("selected category:"), 30));
            string selected = (string)World.Member(session.Server.Find(Quiz + "GameHandler"), "selectedCategoryKey");
            Assert.Contains(selected, new[] { "Geography", "History", "Science" });
        }

        [Fact]
        public void EqualScoresAreOrderedByLessAnswerTimeShownAsMinutesSecondsMilliseconds()
        {
            Session session = Lobby(2);
            // Both players always answer right, but p1 waits 1.5 s on each question. The tie on
            // ten correct answers goes to p2, who needed less time, and p1's ten waits add up to
            // at least 15 s, so its time begins "00:1".
            Round round = PlayRound(session, new string[2], new[] { "right", "right" }, new[] { 1.5f, 0f });
            Assert.Equal(new[] { "p2", "p1" }, round.board.Select(r => r[1]));
            Assert.Equal(new[] { "10", "10" }, round.board.Select(r => r[2]));
            Assert.All(round.board, r => Assert.Matches(new Regex(@"^\d\d:\d\d\.\d{3}$"), r[3]));
            Assert.StartsWith("00:1", round.board[1][3]);
        }
    }
}
