/*
 * These xUnit tests drive the static Roles API over the same organization as MembershipTests,
 * reusing its NewUser and Organization helpers. Each test creates its own users and roles under
 * distinct names, because records stay in the organization for the whole run. The last test writes
 * users and roles of another application straight into the organization. It checks that the
 * providers neither find, count nor link them. Sorted puts returned names in order so they can be
 * compared with fixed arrays.
 */
using System;
using System.Web.Security;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Tests
{
    public class RoleTests
    {
        [Fact]
        public void CreatedRoleExistsAndIsListed()
        {
            Roles.CreateRole("created");

            Assert.True(Roles.RoleExists("created"));
            Assert.Contains("created", Roles.GetAllRoles());
            Assert.False(Roles.RoleExists("created-unknown"));
        }

        [Fact]
        public void AddUsersToRolesLinksEveryUserWithEveryRole()
        {
            MembershipTests.NewUser("add1");
            MembershipTests.NewUser("add2");
            Roles.CreateRole("add-a");
            Roles.CreateRole("add-b");

            Roles.AddUsersToRoles(new[] { "add1", "add2" }, new[] { "add-a", "add-b" });

            // Two users and two roles give four links, so each user lists both roles.
            Assert.Equal(new[] { "add-a", "add-b" }, Sorted(Roles.GetRolesForUser("add1")));
            Assert.Equal(new[] { "add-a", "add-b" }, Sorted(Roles.GetRolesForUser("add2")));
        }

        [Fact]
        public void RemoveUsersFromRolesUnlinksOnlyThoseNamed()
        {
            MembershipTests.NewUser("remove1");
            MembershipTests.NewUser("remove2");
            Roles.CreateRole("remove-a");
            Roles.CreateRole("remove-b");
            Roles.AddUsersToRoles(new[] { "remove1", "remove2" }, new[] { "remove-a", "remove-b" });

            Roles.RemoveUsersFromRoles(new[] { "remove1" }, new[] { "remove-a" });

            // Only the named pair is unlinked: remove1 keeps remove-b, and remove2 keeps both
            // roles.
            Assert.Equal(new[] { "remove-b" }, Roles.GetRolesForUser("remove1"));
            Assert.Equal(new[] { "remove-a", "remove-b" }, Sorted(Roles.GetRolesForUser("remove2")));
        }

        [Fact]
        public void RoleMembershipIsReadBothWays()
        {
            MembershipTests.NewUser("member1");
            MembershipTests.NewUser("member2");
            Roles.CreateRole("member-a");
            Roles.CreateRole("member-b");
            Roles.AddUsersToRoles(new[] { "member1", "member2" }, new[] { "member-a" });
            Roles.AddUsersToRoles(new[] { "member2" }, new[] { "member-b" });

            Assert.Equal(new[] { "member1", "member2" }, Sorted(Roles.GetUsersInRole("member-a")));
            Assert.Equal(new[] { "member-a", "member-b" }, Sorted(Roles.GetRolesForUser("member2")));
            Assert.True(Roles.IsUserInRole("member2", "member-b"));
            Assert.False(Roles.IsUserInRole("member1", "member-b"));
            // The second argument is the user name to match among the role's members. A role
            // without that user gives an empty array.
            Assert.Equal(new[] { "member2" }, Roles.FindUsersInRole("member-b", "member2"));
            Assert.Empty(Roles.FindUsersInRole("member-b", "member1"));
            // An unknown role gives an empty array rather than an exception.
            Assert.Empty(Roles.GetUsersInRole("member-unknown"));
        }

        [Fact]
        public void DeleteRoleRemovesOnlyAnEmptyKnownRole()
        {
            MembershipTests.NewUser("deleter");
            Roles.CreateRole("delete-empty");
            Roles.CreateRole("delete-populated");
            Roles.AddUsersToRoles(new[] { "deleter" }, new[] { "delete-populated" });

            Assert.True(Roles.DeleteRole("delete-empty", true));
            Assert.False(Roles.RoleExists("delete-empty"));
            // xUnit's Assert.Throws passes only for an exception of exactly type Exception, not a
            // subclass.
            Assert.Throws<Exception>(() => Roles.DeleteRole("delete-populated", true));
            // With the throw flag off, deleting a role that has members returns false and the role
            // stays.
            Assert.False(Roles.DeleteRole("delete-populated", false));
            Assert.True(Roles.RoleExists("delete-populated"));
            Assert.False(Roles.DeleteRole("delete-unknown", false));
        }

        [Fact]
        public void RecordsOfAnotherApplicationAreNotFoundCountedOrLinked()
        {
            // These records carry "Other" as their application name, so the provider for
            // App.config's application should not see them.
            Entity user = new Entity("appl_webmembership");
            user["appl_name"] = "foreign";
            user["appl_applicationname"] = "Other";
            user["appl_password"] = "password1";
            MembershipTests.Organization().Create(user);
            Entity role = new Entity("appl_webrole");
            role["appl_name"] = "foreign-role";
            role["appl_applicationname"] = "Other";
            MembershipTests.Organization().Create(role);
            MembershipTests.NewUser("native");
            Roles.CreateRole("native-role");
            int total;

            Assert.Null(Membership.GetUser("foreign"));
            Assert.False(Membership.ValidateUser("foreign", "password1"));
            Assert.Empty(Membership.FindUsersByName("foreign", 0, int.MaxValue, out total));
            Assert.Equal(0, total);
            Assert.False(Roles.RoleExists("foreign-role"));
            // The other application's user and role are skipped rather than failing the call; only
            // native is linked with native-role.
            Roles.AddUsersToRoles(new[] { "foreign", "native" }, new[] { "foreign-role", "native-role" });
            Assert.Equal(new[] { "native" }, Roles.GetUsersInRole("native-role"));
            Assert.Equal(new[] { "native-role" }, Roles.GetRolesForUser("native"));
            // A user of the same name can still be created for this application, since NewUser
            // asserts Success.
            MembershipTests.NewUser("foreign");
        }

        private static string[] Sorted(string[] names)
        {
            // Array.Sort sorts the passed array in place, and that same array is returned.
            Array.Sort(names);
            return names;
        }
    }
}
