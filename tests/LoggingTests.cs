/*
 * Checks the global log. SetGlobalBritetix writes into the log folder, and CloseAndMoveTo closes
 * the file and moves it to another folder. Nothing logged after the close reaches the moved file,
 * and SetGlobal takes a full path instead of a file name.
 */
using System.IO;
using Quavavo.Britetix.State;
using Xunit;

namespace Quavavo.Britetix.Tests
{
    [Collection(BritetixCollection.Name)]
    public sealed class LoggingTests
    {
        [Fact]
        public void SetGlobalWritesTheLogFileAndCloseAndMoveToMovesIt()
        {
            var target = Path.Combine(PackageFixture.Root, "archiv");
            Directory.CreateDirectory(target);

            Log.SetGlobalBritetix("BritetixTest.log");
            Log.Warning("Erste Zeile");
            Log.CloseAndMoveTo(target);
            // No file is open after the close, so this line must not reach the moved file; the
            // exact match below checks that.
            Log.Info("nach dem Schließen");

            Assert.False(File.Exists(InstalledBritetix.Instance.GetLogPath("BritetixTest.log")));
            // The expected format is a millisecond timestamp, the padded level, then the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} WARN +Erste Zeile\r?\n$", File.ReadAllText(Path.Combine(target, "BritetixTest.log")));

            var path = Path.Combine(PackageFixture.Root, "logs", "global.log");
            Log.SetGlobal(path);
            Log.Error("Fehlerzeile");
            Log.CloseAndMoveTo(target);
            Assert.Contains("ERROR Fehlerzeile", File.ReadAllText(Path.Combine(target, "global.log")));
        }
    }
}
