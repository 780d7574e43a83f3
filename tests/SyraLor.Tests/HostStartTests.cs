using Xunit;

namespace SyraLor.Tests
{
    [Collection("host")]
    public class HealthTests
    {
        readonly PosProc _h;
        public HealthTests(SharedHost h) { _h = h.P; }

        // The --host start binds a test port, writes host.port and answers health and info.
        [Fact]
        public void Host_answers_health_and_info()
        {
            Assert.InRange(_h.Port, 28765, 28769);
            Reply r = _h.Get("/api/health");
            Assert.Equal(200, r.Code);
            Assert.Equal(true, r["ok"]);
            Assert.Equal("SYRALOR", r["app"]);
            Assert.Equal("3.9.558.73", _h.Get("/api/info")["version"]);
        }
    }
}
