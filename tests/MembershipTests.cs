using System.Web.Security;
using Xunit;

namespace Tests
{
    public class MembershipTests
    {
        [Fact]
        public void CreatedUserLogsInWithTheRightPasswordOnly()
        {
            MembershipCreateStatus status;
            Membership.CreateUser("login", "password1", "login@example.com", "color", "blue", true, out status);

            Assert.Equal(MembershipCreateStatus.Success, status);
            Assert.True(Membership.ValidateUser("login", "password1"));
            Assert.False(Membership.ValidateUser("login", "password2"));
        }
    }
}
