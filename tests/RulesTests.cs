/*
 * Checks the value types and helpers beneath the task code: how versions are ordered and parsed,
 * signature equality, dependency lists, ini lookup, and the nested status frames of a task.
 */
using System.Linq;
using Quavavo.Britetix.Packages;
using Quavavo.Britetix.State;
using Quavavo.Britetix.Tasks;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class RulesTests
    {
        /// <summary>
        /// Returns null for text that is not a version.
        /// </summary>
        private static ApplicationVersion? V(string text) => ApplicationVersion.Parse(text);

        [Fact]
        public void VersionsCompareNumberByNumberBetweenZeroAndVoid()
        {
            // Compared number by number: 10 is greater than 9 in the third place, even though text
            // order would put it first.
            Assert.True(V("1.2.10") > V("1.2.9"));
            // Trailing zeros do not count, so the hash codes must match as well, or hashed
            // collections would treat equal versions as different.
            Assert.True(V("1.0") == V("1"));
            Assert.Equal(V("1.0").GetHashCode(), V("1").GetHashCode());
            // Zero sorts below every real version and Void sorts above all of them.
            Assert.True(ApplicationVersion.Zero < V("0.0.1") && V("99") < ApplicationVersion.Void);
            Assert.True(V("0.0").Value.IsZero && V("VOID").Value.IsVoid && !V("0.1").Value.IsZeroOrVoid);
            // Non-numbers and empty parts make parsing fail.
            Assert.Null(V("1.x"));
            Assert.Null(V("1..2"));
            Assert.Equal("1.2.10", (string)V("1.2.10").Value);
        }

        [Fact]
        public void SignaturesCompareWithoutCommentAndWithoutCaseOfTheName()
        {
            // The parts are name, source version, destination version, then an optional comment
            // after a further underscore.
            var signature = PackageSignature.FromString("Kasse_1.0_1.1_Fehlerkorrektur");

            Assert.Equal("kasse", signature.ApplicationName.ToString().ToLowerInvariant());
            // Equality and the hash code both ignore the comment.
            Assert.True(signature == PackageSignature.FromString("kasse_1.0_1.1"));
            Assert.Equal(signature.GetHashCode(), PackageSignature.FromString("kasse_1.0_1.1").GetHashCode());
            Assert.True(signature != PackageSignature.FromString("kasse_1.0_1.2"));
            // NoComment keeps the original case of the name.
            Assert.Equal("Kasse_1.0_1.1", signature.NoComment.ToString());
            Assert.True(signature.IsSameApplication(PackageSignature.FromString("KASSE_0_1.0")));
            // A signature without a destination yields null for DestinationVersion.
            Assert.Null(PackageSignature.FromString("kasse_1.0").DestinationVersion);
        }

        [Fact]
        public void DependenciesAndIniFilesAreRead()
        {
            // The second argument separates the name=version entries; ToString joins them back in
            // the same form.
            var dependencies = DependenciesCollection.Create("base=1.0 tools=2.3", " ");
            Assert.Equal(new[] { "base", "tools" }, dependencies.Select(dependency => dependency.Key.ToString()));
            Assert.Equal("base=1.0 tools=2.3", dependencies.ToString());
            Assert.Empty(DependenciesCollection.Create("", " "));

            // Keys before any section fall into the section named ""; ';' lines are comments;
            // sections and keys are looked up without regard to case, and values are trimmed
            // around '='.
            var ini = new IniFile(new[] { "Vorne=1", "; Kommentar", "[Gauss]", "LlTargetDir = C:\\Quavavo", "[Zweite]", "llTargetDir=anders" });
            Assert.Equal("1", ini["", "Vorne"]);
            Assert.Equal("C:\\Quavavo", ini["gauss", "LLTARGETDIR"]);
            Assert.Null(ini["Gauss", "Fehlt"]);
            // Sections keep the order in which they appear.
            Assert.Equal(new[] { "", "Gauss", "Zweite" }, ini.Sections);
        }

        [Fact]
        public void StatusUpdateFramesNestAndRestoreTheEarlierStatus()
        {
            var task = InstallTask.CreateBest(PackageFixture.App("lauf", "0"));

            // Each StatusUpdate opens a frame, and disposing it brings back the status that was in
            // force before.
            using (task.StatusUpdate("Installiere Anwendung"))
            {
                using (task.StatusUpdate("Prüfe kasse.exe", 0.5))
                    Assert.Equal(("Prüfe kasse.exe", 0.5), (task.Status, task.Progress));
                // The overload that takes only progress keeps the outer status text.
                using (task.StatusUpdate(0.25))
                    Assert.Equal(("Installiere Anwendung", 0.25), (task.Status, task.Progress));
                // A frame opened without a progress value shows 0.0 once the inner frames close.
                Assert.Equal(("Installiere Anwendung", 0.0), (task.Status, task.Progress));
            }
            // With every frame closed, the status is empty.
            Assert.Equal("", task.Status);
        }
    }
}
