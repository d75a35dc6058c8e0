// Plays the web application's part: reads commands from standard input, one a line, calls
// Membership and Roles as App.config sets them up, and prints one line for each command.
using System;
using System.Linq;
using System.Web.Security;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // A blank or all-space line is skipped and prints nothing.
                if (args.Length == 0) continue;
                // Any exception prints as "error: " and its message, and the loop goes on with the
                // next line. This includes an IndexOutOfRangeException from too few arguments and
                // the ArgumentException for an unknown command, so each command still gets exactly
                // one line.
                try { Console.WriteLine(Format(Run(args))); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
        }

        private static object Run(string[] a)
        {
            int total;
            switch (a[0])
            {
                case "CreateUser":
                    MembershipCreateStatus status;
                    // Arguments are name, password, email, question and answer, in that order. The
                    // user is always created approved.
                    MembershipUser created = Membership.CreateUser(a[1], a[2], a[3], a[4], a[5], true, out status);
                    // A failure prints only the status, such as "DuplicateUserName"; a success
                    // prints "Success" and the new user's key.
                    return created == null ? status.ToString() : status + " " + created.ProviderUserKey;
                case "ValidateUser": return Membership.ValidateUser(a[1], a[2]);
                case "ChangePassword": return Membership.Provider.ChangePassword(a[1], a[2], a[3]);
                case "ChangePasswordQuestionAndAnswer": return Membership.Provider.ChangePasswordQuestionAndAnswer(a[1], a[2], a[3], a[4]);
                case "GetUser": return Membership.GetUser(a[1]);
                // The cast to object picks the GetUser overload that looks up by provider key
                // rather than by user name.
                case "GetUserByKey": return Membership.GetUser((object)Guid.Parse(a[1]));
                case "GetUserNameByEmail": return Membership.GetUserNameByEmail(a[1]);
                // A page index of 0 with a size of int.MaxValue asks for every match in one page;
                // total receives the full count.
                case "FindUsersByName": return Users(Membership.FindUsersByName(a[1], 0, int.MaxValue, out total), total);
                case "FindUsersByEmail": return Users(Membership.FindUsersByEmail(a[1], 0, int.MaxValue, out total), total);
                case "GetAllUsers": return Users(Membership.GetAllUsers(0, int.MaxValue, out total), total);
                case "GetPassword": return Membership.Provider.GetPassword(a[1], a[2]);
                case "ResetPassword": return Membership.Provider.ResetPassword(a[1], a[2]);
                case "UnlockUser": return Membership.Provider.UnlockUser(a[1]);
                case "UpdateUser":
                    // Only the email is changed. An unknown name gives null here, and the next
                    // line then fails and prints as an error.
                    MembershipUser user = Membership.GetUser(a[1]);
                    user.Email = a[2];
                    Membership.UpdateUser(user);
                    return "ok";
                case "DeleteUser": return Membership.DeleteUser(a[1]);
                case "CreateRole": Roles.CreateRole(a[1]); return "ok";
                // The second argument is parsed as a bool ("true" or "false", in any case) and
                // passed as the throw-on-populated-role flag.
                case "DeleteRole": return Roles.DeleteRole(a[1], bool.Parse(a[2]));
                case "RoleExists": return Roles.RoleExists(a[1]);
                case "GetAllRoles": return Roles.GetAllRoles();
                // Both arguments are comma-separated lists, users first, then roles.
                case "AddUsersToRoles": Roles.AddUsersToRoles(a[1].Split(','), a[2].Split(',')); return "ok";
                case "RemoveUsersFromRoles": Roles.RemoveUsersFromRoles(a[1].Split(','), a[2].Split(',')); return "ok";
                case "GetUsersInRole": return Roles.GetUsersInRole(a[1]);
                case "GetRolesForUser": return Roles.GetRolesForUser(a[1]);
                case "IsUserInRole": return Roles.IsUserInRole(a[1], a[2]);
                case "FindUsersInRole": return Roles.FindUsersInRole(a[1], a[2]);
                default: throw new ArgumentException("unknown command " + a[0]);
            }
        }

        private static string Users(MembershipUserCollection users, int total)
        {
            // Two users give "2: ann bob"; no users give "0:".
            return total + ":" + string.Concat(users.Cast<MembershipUser>().Select(u => " " + u.UserName));
        }

        private static string Format(object result)
        {
            MembershipUser user = result as MembershipUser;
            string[] items = result as string[];
            // The order matters: null is handled first, a user prints four fields, a string array
            // (such as role lists) is joined with spaces and prints an empty line when empty, and
            // anything else, such as a bool, prints through ToString.
            if (result == null) return "null";
            if (user != null) return string.Join(" ", user.UserName, user.Email, user.PasswordQuestion, user.ProviderUserKey);
            if (items != null) return string.Join(" ", items);
            return result.ToString();
        }
    }
}
