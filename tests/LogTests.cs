/*
 * Checks that the static Log writes nothing until Path is set, then appends lines in call order,
 * each with a UTC timestamp ending in Z before the text.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 19: the log.
public class LogTests
{
    [Fact]
    public void LinesAreAppendedOnlyOnceThePathIsSet()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"evnenex-{Guid.NewGuid():N}.log");
        Log.Write("before the path");
        // Log is static, so the finally block resets Path to keep other tests from writing into
        // this file.
        Log.Path = path;
        try
        {
            Log.Write("first");
            Log.Write("second");
            var lines = File.ReadAllLines(path);
            Assert.DoesNotContain(lines, l => l.EndsWith(" before the path"));
            Assert.Contains(lines, l => l.EndsWith("Z first"));
            Assert.True(Array.FindIndex(lines, l => l.EndsWith(" first")) < Array.FindIndex(lines, l => l.EndsWith(" second")));
        }
        finally { Log.Path = null; File.Delete(path); }
    }
}
