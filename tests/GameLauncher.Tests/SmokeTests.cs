using GameLauncher.Forms;
using Xunit;

namespace GameLauncher.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Parses()
        {
            QqWebLoginResult r;
            Assert.True(QqWebLoginForm.TryParseLoginResult("http://x/?openid=a&openkey=b", out r));
        }
    }
}
