using Xunit;

namespace ProtocolRiftLauncher.Tests
{
    public class AccountTests : Harness
    {
        [Fact]
        public void SignInWithTheServersSpelling()
        {
            string Name = Registered();
            Account.I.SignOut().Wait();
            Assert.Null(Account.I.SignIn(Name.ToUpperInvariant(), "password1", false).Result);
            Assert.True(Account.I.LoggedIn);
            Assert.Equal(Name, Account.I.Username);
            Assert.Equal(Name + "@mail.test", Account.I.Email);
        }
    }
}
