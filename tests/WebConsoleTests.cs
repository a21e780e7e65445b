/*
 * Redirects Console.Out to a StringWriter, calls the WebConsole methods and then matches the
 * output line by line. The finally block restores the real output even when a call throws.
 */
using System;
using System.IO;
using Xunit;

namespace Leaf.WebClient.Tests
{
    public class WebConsoleTests
    {
        [Fact]
        public void WritesWhatTheScriptLogs()
        {
            WebConsole console = new WebConsole();
            StringWriter output = new StringWriter();
            TextWriter saved = Console.Out;
            Console.SetOut(output);
            try
            {
                console.log("a {0} {1}", new object[] { 1, "b" });
                // With no arguments the format is printed as it stands, so "{0}" appears
                // literally.
                console.warn("w {0}");
                // Only the failing assertion writes its message. The passing one's message must
                // not appear anywhere in the output.
                console.assert(true, "hidden");
                console.assert(false, "shown");
                console.groupCollapsed("g1");
                console.groupEnd();
                // groupEnd with no label closes the last group opened, g1. With a label, it writes
                // that label, g0, even though no group is open.
                console.groupEnd("g0");
                console.trace();
                // With output redirected, clear is expected to return false.
                Assert.False(console.clear());
                // Each label keeps its own count: after count("c"), the next two lines start "c1)"
                // and "c2)". count("d") then starts a new count, "d1)".
                console.count("c");
                console.info("x");
                console.info("y");
                console.count("d");
                console.debug("z");
            }
            finally
            {
                Console.SetOut(saved);
            }

            string text = output.ToString();
            // Splitting on newlines lets Assert.Contains match whole lines, not substrings.
            string[] lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (string line in new[] { "[LOG]: a 1 b", "[WARNING]: w {0}", "[ASSERT]: shown", "<g1>", "</g1>", "</g0>",
                "c1) [INFO]: x", "c2) [INFO]: y", "d1) [DEBUG]: z" })
                Assert.Contains(line, lines);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("[STACK TRACE]: '", text);
            Assert.Contains("WebConsole.trace", text);
        }
    }
}
