/*
 * Checks that JsonStateMachine splits a character stream into whole JSON objects, keeping
 * unfinished ones across Feed calls.
 */
using Xunit;

namespace SerialPortMonitor.Tests
{
    public class JsonStateMachineTests
    {
        [Fact]
        public void ObjectsAreCutWhereTheyEndWhateverTheFeedCalls()
        {
            JsonStateMachine jsonStateMachine = new JsonStateMachine();
            // An object still open gives nothing until a later feed closes it.
            Assert.Empty(jsonStateMachine.Feed("{\"send\":{\"a\":"));
            Assert.Equal(2, (int)jsonStateMachine.Feed("[2]}}")[0]["send"]["a"][0]);
            var both = jsonStateMachine.Feed("{\"a\":1}{\"b\":2}");
            Assert.Equal(new[] { 1, 2 }, new[] { (int)both[0]["a"], (int)both[1]["b"] });
        }

        [Fact]
        public void BracesAndQuotesInsideStringsDoNotCount()
        {
            // Holds an escaped quote and single-quoted strings, whose braces must not change the
            // nesting depth.
            var result = new JsonStateMachine().Feed("{\"a\":\"}{\\\"\",'b':'}'}");
            Assert.Equal("}{\"", (string)Assert.Single(result)["a"]);
        }

        [Fact]
        public void WhatDoesNotParseIsDropped()
        {
            JsonStateMachine jsonStateMachine = new JsonStateMachine();
            Assert.Empty(jsonStateMachine.Feed("{oops}"));
            // The stray closing brace and the text before the next object yield nothing.
            Assert.Equal(1, (int)Assert.Single(jsonStateMachine.Feed("} x{\"a\":1}"))["a"]);
        }
    }
}
