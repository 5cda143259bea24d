/*
 * Tests that JsonOldCertificateMemory keeps its predecessor and successor pairs in its JSON file
 * across new instances, that a predecessor remembered again in other letter case replaces its
 * pair, and that pairs can be forgotten while they are being walked.
 */
namespace DraleRio.Reinnoire.Core.Tests;

public class JsonOldCertificateMemoryTests
{
    [Fact]
    public void Pairs_survive_a_restart_and_can_be_forgotten_while_walked()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var memory = new JsonOldCertificateMemory(path);
            memory.Remember("AA", "BB");
            memory.Remember("aa", "CC");
            memory.Remember("DD", "EE");

            var again = new JsonOldCertificateMemory(path);
            // The "aa" pair replaced "AA", keeping the later casing.
            Assert.Equal([new OldCertificatePair("aa", "CC"), new OldCertificatePair("DD", "EE")], again.Pairs);
            foreach (var pair in again.Pairs)
                again.Forget(pair.Predecessor.ToUpperInvariant());
            Assert.Empty(new JsonOldCertificateMemory(path).Pairs);
        }
        finally { File.Delete(path); }
    }
}
