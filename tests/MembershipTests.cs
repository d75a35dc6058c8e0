/*
 * These xUnit tests drive the static Membership API as App.config configures it. The provider sits
 * over the organization named by the "Crm" connection string. That organization lives for the
 * whole test run, so records from one test stay visible to the others, and each test uses its own
 * user names to avoid clashes. Organization writes records straight into the organization to set
 * up states the provider can't, such as a lockout or a contact. NewUser creates an approved user
 * with password "password1", question "color" and answer "blue". WithSetting changes one provider
 * parameter for the length of an action.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web.Configuration;
using System.Web.Security;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Tests
{
    public class MembershipTests
    {
        // The organization of App.config, written to straight, as another program would.
        internal static OrganizationService Organization()
        {
            // Each call parses the connection string again; with the same Url the service reaches
            // the same in-memory organization.
            return new OrganizationService(CrmConnection.Parse(WebConfigurationManager.ConnectionStrings["Crm"].ConnectionString));
        }

        internal static MembershipUser NewUser(string name)
        {
            MembershipCreateStatus status;
            // Asserting success here makes a name clash fail inside the test that caused it.
            MembershipUser user = Membership.CreateUser(name, "password1", name + "@example.com", "color", "blue", true, out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
            return user;
        }

        // Runs action with one parameter of the membership provider's configuration set to value.
        internal static void WithSetting(string name, string value, Action action)
        {
            // The old value is put back in the finally block, so a failing assertion inside the
            // action doesn't leave the changed setting in place for later tests.
            ProviderSettings settings = ((MembershipSection)WebConfigurationManager.GetSection("system.web/membership")).Providers["CrmMembershipProvider"];
            string old = settings.Parameters[name];
            settings.Parameters[name] = value;
            try { action(); }
            finally { settings.Parameters[name] = old; }
        }

        [Fact]
        public void CreateUserStoresTheUserOnceByName()
        {
            MembershipUser created = NewUser("create");
            MembershipCreateStatus status;

            // A second create with the same name returns null with DuplicateUserName. The checks
            // below show the stored record keeps the first user's key, email and question.
            Assert.Null(Membership.CreateUser("create", "password2", "other@example.com", "q", "a", true, out status));
            Assert.Equal(MembershipCreateStatus.DuplicateUserName, status);
            MembershipUser stored = Membership.GetUser("create");
            Assert.Equal(created.ProviderUserKey, stored.ProviderUserKey);
            Assert.Equal("create@example.com", stored.Email);
            Assert.Equal("color", stored.PasswordQuestion);
            // An unset comment reads back as an empty string, not null.
            Assert.Equal("", stored.Comment);
        }

        [Fact]
        public void ValidateUserTakesOnlyTheRightPasswordOfAnApprovedUnlockedUser()
        {
            NewUser("login");
            MembershipCreateStatus status;
            // This user is created with approval set to false.
            Membership.CreateUser("login-unapproved", "password1", "unapproved@example.com", "color", "blue", false, out status);
            // The provider key is the Guid of the "appl_webmembership" record. The update sends
            // only the lockout flag, so the other stored attributes are left as they were.
            Entity locked = new Entity("appl_webmembership", (Guid)NewUser("login-locked").ProviderUserKey);
            locked["appl_islockedout"] = true;
            Organization().Update(locked);

            Assert.True(Membership.ValidateUser("login", "password1"));
            Assert.False(Membership.ValidateUser("login", "password2"));
            // An unknown user gives false rather than an exception.
            Assert.False(Membership.ValidateUser("login-unknown", "password1"));
            Assert.False(Membership.ValidateUser("login-unapproved", "password1"));
            Assert.False(Membership.ValidateUser("login-locked", "password1"));
        }

        [Fact]
        public void ChangePasswordNeedsTheOldPassword()
        {
            NewUser("change");

            // A wrong old password returns false and leaves the stored password unchanged, as the
            // next assertion checks.
            Assert.False(Membership.Provider.ChangePassword("change", "wrong", "password3"));
            Assert.True(Membership.ValidateUser("change", "password1"));
            Assert.True(Membership.Provider.ChangePassword("change", "password1", "password2"));
            Assert.True(Membership.ValidateUser("change", "password2"));
            Assert.False(Membership.ValidateUser("change", "password1"));
        }

        [Fact]
        public void ChangePasswordQuestionAndAnswerNeedsThePassword()
        {
            NewUser("question");

            Assert.False(Membership.Provider.ChangePasswordQuestionAndAnswer("question", "wrong", "pet", "cat"));
            Assert.Equal("color", Membership.GetUser("question").PasswordQuestion);
            Assert.True(Membership.Provider.ChangePasswordQuestionAndAnswer("question", "password1", "pet", "cat"));
            Assert.Equal("pet", Membership.GetUser("question").PasswordQuestion);
            // The stored password is still "password1" and is returned for the new answer "cat".
            Assert.Equal("password1", Membership.Provider.GetPassword("question", "cat"));
        }

        [Fact]
        public void UsersAreFoundByNameKeyAndEmail()
        {
            object key = NewUser("lookup").ProviderUserKey;

            Assert.Equal("lookup", Membership.GetUser(key).UserName);
            Assert.Equal(key, Membership.GetUser("lookup").ProviderUserKey);
            Assert.Equal("lookup", Membership.GetUserNameByEmail("lookup@example.com"));
            // An unknown name or email gives null.
            Assert.Null(Membership.GetUser("lookup-unknown"));
            Assert.Null(Membership.GetUserNameByEmail("lookup-unknown@example.com"));
        }

        [Fact]
        public void FindAndListUsersWithTheirTotal()
        {
            NewUser("find");
            int total;

            // "FIND" matches "find", so the name search ignores case. The total counts matching
            // records, not the page.
            MembershipUserCollection byName = Membership.FindUsersByName("FIND", 0, int.MaxValue, out total);
            Assert.Equal(1, total);
            Assert.Equal("find", byName.Cast<MembershipUser>().Single().UserName);
            Assert.Equal("find", Membership.FindUsersByEmail("find@example.com", 0, int.MaxValue, out total).Cast<MembershipUser>().Single().UserName);
            Assert.Equal(1, total);
            MembershipUserCollection all = Membership.GetAllUsers(0, int.MaxValue, out total);
            // With one page of int.MaxValue every user comes back, so the count equals the total;
            // the collection is indexed by user name.
            Assert.Equal(all.Count, total);
            Assert.NotNull(all["find"]);
            // These three users share one email and are created without a question or answer.
            foreach (string name in new[] { "page1", "page2", "page3" }) Membership.CreateUser(name, "password1", "page@example.com");
            // Page 0 of size 2 holds two users and page 1 the third; the total is 3 both times.
            // The names are sorted because the page order isn't fixed.
            MembershipUserCollection first = Membership.FindUsersByEmail("page@example.com", 0, 2, out total);
            MembershipUserCollection second = Membership.FindUsersByEmail("page@example.com", 1, 2, out total);
            Assert.Equal(3, total);
            Assert.Equal(new[] { "page1", "page2", "page3" }, first.Cast<MembershipUser>().Concat(second.Cast<MembershipUser>()).Select(u => u.UserName).OrderBy(n => n));
        }

        [Fact]
        public void GetPasswordNeedsTheAnswer()
        {
            NewUser("retrieve");

            // "BLUE" matches the answer "blue", so answers compare ignoring case. A wrong answer
            // gives an empty string, not an exception.
            Assert.Equal("password1", Membership.Provider.GetPassword("retrieve", "BLUE"));
            Assert.Equal("", Membership.Provider.GetPassword("retrieve", "red"));
            Membership.CreateUser("retrieve-none", "password1", "retrieve-none@example.com");
            // For a user with no answer stored, every answer gives an empty string.
            Assert.Equal("", Membership.Provider.GetPassword("retrieve-none", "blue"));
            WithSetting("enablePasswordRetrieval", "false", () => Assert.Throws<NotSupportedException>(() => Membership.Provider.GetPassword("retrieve", "blue")));
        }

        [Fact]
        public void ResetPasswordNeedsTheAnswer()
        {
            NewUser("reset");

            Assert.Equal("", Membership.Provider.ResetPassword("reset", "red"));
            Assert.True(Membership.ValidateUser("reset", "password1"));
            string password = Membership.Provider.ResetPassword("reset", "blue");
            // The generated password is exactly the configured minimum length long.
            Assert.Equal(Membership.MinRequiredPasswordLength, password.Length);
            Assert.True(Membership.ValidateUser("reset", password));
            Assert.False(Membership.ValidateUser("reset", "password1"));
            // With the parameter set to null, the expected generated length is 7.
            WithSetting("minRequiredPasswordLength", null, () => Assert.Equal(7, Membership.Provider.ResetPassword("reset", "blue").Length));
            WithSetting("enablePasswordReset", "false", () => Assert.Throws<NotSupportedException>(() => Membership.Provider.ResetPassword("reset", "blue")));
            Membership.CreateUser("reset-none", "password1", "reset-none@example.com");
            Assert.Equal("", Membership.Provider.ResetPassword("reset-none", "blue"));
        }

        [Fact]
        public void UnlockUserClearsTheLockOfAKnownUser()
        {
            Entity locked = new Entity("appl_webmembership", (Guid)NewUser("unlock").ProviderUserKey);
            locked["appl_islockedout"] = true;
            Organization().Update(locked);
            // The provider reports the lockout flag written straight to the record.
            Assert.True(Membership.GetUser("unlock").IsLockedOut);

            Assert.True(Membership.Provider.UnlockUser("unlock"));
            Assert.False(Membership.GetUser("unlock").IsLockedOut);
            // An unknown user gives false.
            Assert.False(Membership.Provider.UnlockUser("unlock-unknown"));
        }

        [Fact]
        public void UpdateUserStoresTheEmailAndApproval()
        {
            MembershipUser user = NewUser("update");
            user.Email = "changed@example.com";
            user.IsApproved = false;

            Membership.UpdateUser(user);

            Assert.Equal("changed@example.com", Membership.GetUser("update").Email);
            Assert.False(Membership.GetUser("update").IsApproved);
        }

        [Fact]
        public void DeleteUserRemovesAKnownUser()
        {
            NewUser("delete");

            Assert.True(Membership.DeleteUser("delete"));
            Assert.Null(Membership.GetUser("delete"));
            // Deleting the same user again gives false.
            Assert.False(Membership.DeleteUser("delete"));
        }

        [Fact]
        public void NewUserIsLinkedToTheContactWithItsEmail()
        {
            // The contact is created directly in the organization. Creating a user with the same
            // email then sets the user's "appl_contactid" reference to it.
            Entity contact = new Entity("contact");
            contact["emailaddress1"] = "contact@example.com";
            Guid contactId = Organization().Create(contact);

            MembershipCreateStatus status;
            object key = Membership.CreateUser("contact", "password1", "contact@example.com", "color", "blue", true, out status).ProviderUserKey;

            Entity user = Organization().Retrieve("appl_webmembership", (Guid)key, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal(contactId, user.GetAttributeValue<EntityReference>("appl_contactid").Id);
        }
    }
}
