/*
 * Loads the question catalogue scene in a standalone world and ticks it once. The test checks the
 * logged lines: the category count first, then each category with its question count. The assembly
 * attribute runs every test in this assembly one at a time, because the tests set process-wide
 * environment variables.
 */
using System.Collections.Generic;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void TestScenePrintsEachCategoryWithItsQuestionCount()
        {
            List<string> log = new List<string>();
            // log.Add is the line sink, so every line the world prints lands in the list that the
            // test compares.
            World world = new World("catalogue", 0, "Example.Scenes, Example", log.Add);
            world.Load("QuestionCatalogue");
            world.Tick();
            Assert.Equal(new[] { "3", "Geography 10", "History 10", "Science 10" }, log);
        }
    }
}
