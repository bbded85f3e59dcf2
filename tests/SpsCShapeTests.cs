/*
 * Checks SpsCShape against a local XML site. Main must print an item's role-assignment login names
 * as Base64. When arguments are missing or getRole fails, the logged message must show the inputs
 * but never the password.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace spsCShape
{
    public class SpsCShapeTests {
        private const string ListGuid = "032d1cd3-0992-4a82-8d56-cc0c6dc9a0b3";
        private const string ItemGuid = "6288f67a-8fad-4922-b293-bc8d141b423e";

        /// <summary>
        /// Redirects Console.Out to capture what the non-public Main prints, which is found through
        /// reflection; the finally block restores the original writer even if Invoke throws.
        /// </summary>
        private static string RunMain(params string[] args) {
            TextWriter stdout = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try {
                typeof(SpsCShape).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            finally {
                Console.SetOut(stdout);
            }
            return captured.ToString();
        }

        [Fact]
        public void MainPrintsItemMembersAsBase64() {
            string output = RunMain("CONTOSO", "alice", "secret", "site.xml", ListGuid, ItemGuid);
            // Decoded, the output is the two login names joined by a caret.
            Assert.Equal(@"i:0#.w|contoso\alice^contoso\hr team", Encoding.UTF8.GetString(Convert.FromBase64String(output)));
        }

        [Fact]
        public void MainWithFewerThanSixArgumentsPrintsNothingAndLogsNoPassword() {
            MemoryAppender memory = new MemoryAppender();
            // Routes log4net events into the memory appender so that the rendered message can be
            // inspected.
            BasicConfigurator.Configure(memory);
            Assert.Equal("", RunMain("CONTOSO", "alice", "secret", "site.xml", ListGuid));
            Assert.Contains("missing parameters: CONTOSO, alice, site.xml, " + ListGuid, memory.GetEvents()[0].RenderedMessage);
            Assert.DoesNotContain("secret", memory.GetEvents()[0].RenderedMessage);
        }

        [Fact]
        public void GetRoleFailureReturnsEmptyAndLogsInputsButNotPassword() {
            MemoryAppender memory = new MemoryAppender();
            BasicConfigurator.Configure(memory);
            // A list id that is not a GUID, and below it an empty item GUID, must each give an
            // empty string; together the two calls must log exactly two events.
            Assert.Equal("", SpsCShape.getRole("CONTOSO", "alice", "secret", "site.xml", "not-a-guid", ItemGuid));
            Assert.Equal("", SpsCShape.getRole("CONTOSO", "alice", "secret", "site.xml", ListGuid, Guid.Empty.ToString()));
            LoggingEvent[] events = memory.GetEvents();
            Assert.Equal(2, events.Length);
            foreach (LoggingEvent e in events) {
                Assert.Contains("domain: CONTOSO, userName: alice, url: site.xml, listGuid: ", e.RenderedMessage);
                Assert.DoesNotContain("secret", e.RenderedMessage);
            }
        }
    }
}
