/*
 * Implements ASP.NET membership on top of a CRM organization service, storing each member as a
 * record of a configurable entity type. Construction loads the provider entry named
 * CrmMembershipProvider from the membership configuration section and parses a connection, and
 * every later call reads entity and field names from that entry's parameters. Lookups go through
 * RetrieveMemberBy, which filters on one field plus the application name. Writes set attributes on
 * the retrieved entity and pass it to the CrmCommon helpers. ConvertToMembershipUser turns records
 * into MembershipUser objects, mapping absent dates to DateTime.MinValue.
 */
using System.Configuration;
using System.Linq;
using System.Web.Security;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System;

namespace Applications.Framework.Web.Providers
{
    /// <summary>
    /// Every constructor reads web configuration at once, and all later configuration properties
    /// need the membership section to hold a provider entry named CrmMembershipProvider.
    /// </summary>
    public class CrmMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Provider entry from the membership section. The configuration properties below index its
        /// Parameters on each access, so a missing key yields null rather than a default.
        /// </summary>
        private ProviderSettings Settings;
        /// <summary>
        /// Parsed connection shared by every query, create, update and delete in this class.
        /// </summary>
        private CrmConnection Connection;

        private string _EntityName = "appl_webmembership";
        private string _UserNameField = "appl_name";
        private string _EmailField = "emailaddress";
        private string _PasswordField = "appl_password";
        private string _PasswordQuestionField = "appl_passwordquestion";
        private string _PasswordAnswerField = "appl_passwordanswer";
        private string _LastLoginDateField = "appl_lastlogindate";
        private string _LastActivityDateField = "appl_lastactivitydate";
        private string _LastPasswordChangeDateField = "appl_lastpasswordchangedate";
        private string _LastLockoutDateField = "appl_lastlockoutdate";
        private string _IsLockedoutField = "appl_islockedout";
        private string _IsApprovedField = "appl_isapproved";
        private string _RelatedContactField = "appl_contactid";

        /// <summary>
        /// An empty string makes InitializeCrmConnection fall back to the connection string named
        /// by the connectionStringName parameter.
        /// </summary>
        public CrmMembershipProvider() { InitializeCrmConnection(""); }
        public CrmMembershipProvider(string CrmConnectionString) { InitializeCrmConnection(CrmConnectionString); }
        public CrmMembershipProvider(string OrganizationServiceUrl, string UserName, string Password, string DomainName) 
        {
            // Builds a key=value connection string from the four parts, and the Home Realm Uri
            // slot is always filled with an empty string.
            InitializeCrmConnection(string.Format("Url={0}; Home Realm Uri={1}; Username={2}; Password={3}; Domain={4}", OrganizationServiceUrl,"", UserName, Password, DomainName));
        }

        private void InitializeProviderSettings()
        {
            // Providers is indexed by the configured provider name, so it returns null when no
            // entry is named CrmMembershipProvider. Later reads of Settings.Parameters then throw
            // NullReferenceException.
            System.Web.Configuration.MembershipSection section = (System.Web.Configuration.MembershipSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/membership");
            Settings = section.Providers["CrmMembershipProvider"];
        }

        private void InitializeCrmConnection(string CrmConnectionString)
        {
            try
            {
                // Settings must be loaded first because the fallback below reads
                // connectionStringName from it.
                InitializeProviderSettings();

                if(string.IsNullOrEmpty(CrmConnectionString))
                {
                    // For example, connectionStringName="CrmDb" selects the connectionStrings
                    // entry named CrmDb. If no such entry exists, the indexer yields null and the
                    // ConnectionString read throws.
                    string connectionStringName = Settings.Parameters["connectionStringName"];
                    CrmConnectionString = System.Web.Configuration.WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
                }
                Connection = CrmConnection.Parse(CrmConnectionString);
                Connection.ServiceConfigurationInstanceMode = ServiceConfigurationInstanceMode.PerInstance;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Shared lookup for all username- and email-based operations. It finds the configured
        /// entity where FieldName equals Value and the application-name field equals
        /// ApplicationName.
        /// </summary>
        private Entity RetrieveMemberBy(string FieldName, string Value)
        {
            try
            {
                FilterExpression filter = new FilterExpression(LogicalOperator.And);
                filter.AddCondition(new ConditionExpression(FieldName, ConditionOperator.Equal, Value));
                filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));

                EntityCollection entities = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true);
                // Exactly one match is required. Zero matches and two or more both return null, so
                // callers report a duplicated username or email as not found.
                if (entities.Entities.Count == 1) return entities.Entities.First();
                else return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Converts each record in the order the query returned it, and an empty collection yields
        /// an empty MembershipUserCollection.
        /// </summary>
        private MembershipUserCollection ConvertToMembershipUserCollection(EntityCollection col)
        {
            MembershipUserCollection users = new MembershipUserCollection();
            foreach (Entity entity in col.Entities) users.Add(ConvertToMembershipUser(entity));
            return users;
        }

        /// <summary>
        /// The nullable read lets an absent or null date attribute map to DateTime.MinValue instead
        /// of throwing, since MembershipUser takes non-nullable dates.
        /// </summary>
        private DateTime GetDateOrMin(Entity entity, string FieldName)
        {
            DateTime? value = entity.GetAttributeValue<DateTime?>(FieldName);
            if (!value.HasValue) { return DateTime.MinValue; }
            else { return value.Value; }
        }

        /// <summary>
        /// The record Id becomes the provider key, so GetUser(object) and UpdateUser can find the
        /// record again by Guid. An absent boolean attribute reads as false, so a record with no
        /// approval value counts as not approved, and an absent createdon reads as
        /// DateTime.MinValue.
        /// </summary>
        private MembershipUser ConvertToMembershipUser(Entity entity)
        {
            return
                new MembershipUser("CrmMembershipProvider",
                    entity.GetAttributeValue<string>(UserNameField),
                    entity.Id, //Provider Key
                    entity.GetAttributeValue<string>(EmailField),
                    entity.GetAttributeValue<string>(PasswordQuestionField),//This method is lacking a PasswordAnswer argument.
                    "",//Comment. The password answer stays in the record.
                    entity.GetAttributeValue<bool>(IsApprovedField),
                    entity.GetAttributeValue<bool>(IsLockedoutField),
                    entity.GetAttributeValue<DateTime>("createdon"),//CreationDate
                    GetDateOrMin(entity, LastLoginDateField),
                    GetDateOrMin(entity, LastActivityDateField),
                    GetDateOrMin(entity, LastPasswordChangeDateField),
                    GetDateOrMin(entity, LastLockoutDateField));
        }

        /// <summary>
        /// Splits at the first space: "Jo Van Dyke" gives FirstName "Jo" and LastName "Van Dyke",
        /// "Jo" gives "Jo" and an empty last name, and " Jo" gives an empty first name and "Jo".
        /// Name must not be null.
        /// </summary>
        private static void SplitName(string Name, out string FirstName, out string LastName)
        {
            FirstName = LastName = "";
            if (Name.Contains(' '))
            {
                FirstName = Name.Substring(0, Name.IndexOf(' '));
                LastName = Name.Substring(Name.IndexOf(' ') + 1);
            }
            else FirstName = Name;
        }

        #region Properties representing Web.Config configurable settings

        /// <summary>
        /// Entity and field names come from the provider entry's parameters at each read, for
        /// example userNameField="appl_name". An absent parameter returns null, which then goes
        /// unchanged into query conditions and attribute names.
        /// </summary>
        public string EntityName { get { return Settings.Parameters["entityName"]; } }
        public string UserNameField { get { return Settings.Parameters["userNameField"]; } }
        public string EmailField { get { return Settings.Parameters["emailField"]; } }
        public string PasswordField { get { return Settings.Parameters["passwordField"]; } }
        public string PasswordQuestionField { get { return Settings.Parameters["passwordQuestionField"]; } }
        public string PasswordAnswerField { get { return Settings.Parameters["passwordAnswerField"]; } }
        public string LastLoginDateField { get { return Settings.Parameters["lastLoginDateField"]; } }
        public string LastActivityDateField { get { return Settings.Parameters["lastActivityDateField"]; } }
        public string LastPasswordChangeDateField { get { return Settings.Parameters["lastPasswordChangeDateField"]; } }
        public string LastLockoutDateField { get { return Settings.Parameters["lastLockoutDateField"]; } }
        public string IsLockedoutField { get { return Settings.Parameters["isLockedoutField"]; } }
        public string IsApprovedField { get { return Settings.Parameters["isApprovedField"]; } }
        public string RelatedContactField { get { return Settings.Parameters["relatedContactField"]; } }
        public string ApplicationNameField { get { return Settings.Parameters["applicationNameField"]; } }

        #endregion

        #region System.Web.Security.MembershipProvider implementation

        /// <summary>
        /// The name that scopes every query and is stored on new records comes only from the
        /// applicationName parameter. The setter discards assigned values.
        /// </summary>
        public override string ApplicationName
        {
            get { return Settings.Parameters["applicationName"]; }
            set { return; }
        }

        /// <summary>
        /// Checks the old password by an ordinal, case-sensitive comparison with the stored value.
        /// On a match it writes the new password and stamps activity and password-change times in
        /// one update. An unknown or ambiguous user, or a wrong password, returns false without
        /// writing.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            Entity entity = RetrieveMemberBy(UserNameField, username);
            if (entity != null)
            {
                if (entity.GetAttributeValue<string>(PasswordField).Equals(oldPassword))
                {
                    entity.SetAttributeValue<string>(PasswordField, newPassword);
                    entity.SetAttributeValue<DateTime>(LastActivityDateField, DateTime.Now);
                    entity.SetAttributeValue<DateTime>(LastPasswordChangeDateField, DateTime.Now);

                    CrmCommon.UpdateEntity(entity, Connection);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same password check as ChangePassword. On success it replaces the question and
        /// answer and stamps only the activity time.
        /// </summary>
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            Entity entity = RetrieveMemberBy(UserNameField, username);
            if (entity != null)
            {
                if (entity.GetAttributeValue<string>(PasswordField).Equals(password))
                {
                    entity.SetAttributeValue<string>(PasswordQuestionField, newPasswordQuestion);
                    entity.SetAttributeValue<string>(PasswordAnswerField, newPasswordAnswer);
                    entity.SetAttributeValue<DateTime>(LastActivityDateField, DateTime.Now);

                    CrmCommon.UpdateEntity(entity, Connection);
                    return true;
                }
            }
            return false;
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            try
            {
                FilterExpression filter = new FilterExpression(LogicalOperator.And);
                Entity entity = null;

                // Checking duplicate user.
                filter.AddCondition(new ConditionExpression(UserNameField, ConditionOperator.Equal, username));
                filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
                // The duplicate check is scoped to the application, so the same username under
                // another applicationName does not block creation. One or more existing matches
                // yield DuplicateUserName.
                EntityCollection entities = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true);

                Guid NewUserId = Guid.Empty;

                if (entities.Entities.Count > 0)
                {
                    status = MembershipCreateStatus.DuplicateUserName;
                    return null;
                }
                else
                {
                    entity = new Entity(EntityName);
                    entity.SetAttributeValue<string>(UserNameField, username);
                    entity.SetAttributeValue<string>(EmailField, email);
                    entity.SetAttributeValue<string>(PasswordField, password);
                    entity.SetAttributeValue<string>(PasswordQuestionField, passwordQuestion);
                    entity.SetAttributeValue<string>(PasswordAnswerField, passwordAnswer);
                    // New records get login and activity times of now, an unlocked state and the
                    // application name, so RetrieveMemberBy can find them right away.
                    entity.SetAttributeValue<DateTime>(LastLoginDateField, DateTime.Now);
                    entity.SetAttributeValue<DateTime>(LastActivityDateField, DateTime.Now);
                    entity.SetAttributeValue<bool>(IsApprovedField, isApproved);
                    entity.SetAttributeValue<bool>(IsLockedoutField, false);
                    entity.SetAttributeValue<string>(ApplicationNameField, ApplicationName);

                    // Contact linking runs only when relatedContactField is configured. The
                    // contact is matched on emailaddress1, not on the configurable email field.
                    // With several matches the first one returned is linked, and with none the
                    // link stays empty.
                    if (!string.IsNullOrEmpty(RelatedContactField))
                    {
                        // Checking existed contact.
                        filter = new FilterExpression(LogicalOperator.And);
                        filter.AddCondition(new ConditionExpression("emailaddress1", ConditionOperator.Equal, email));
                        entities = CrmCommon.RetrieveByFilter("contact", filter, Connection, true);

                        if (entities.Entities.Count > 0)
                        {
                            entity.SetAttributeValue<EntityReference>(RelatedContactField, entities.Entities.First().ToEntityReference());
                        }
                    }

                    // The Guid returned by the create becomes the provider key of the returned
                    // user.
                    NewUserId = CrmCommon.CreateEntity(entity, Connection);

                    // The returned user is built from local values rather than a re-read record.
                    // CreationDate is the local time now, LastPasswordChangeDate reads as
                    // DateTime.MinValue because that attribute was never set, and the password
                    // answer is left empty as in ConvertToMembershipUser.
                    MembershipUser user = new MembershipUser("CrmMembershipProvider",
                    username, //Name
                    NewUserId, //Provider Key
                    email,
                    passwordQuestion,
                    "",
                    isApproved,
                    entity.GetAttributeValue<bool>(IsLockedoutField),
                    DateTime.Now,//CreationDate
                    entity.GetAttributeValue<DateTime>(LastLoginDateField),
                    entity.GetAttributeValue<DateTime>(LastActivityDateField),
                    entity.GetAttributeValue<DateTime>(LastPasswordChangeDateField),
                    DateTime.MinValue);

                    status = MembershipCreateStatus.Success;

                    return user;
                }
            }
            catch (Exception)
            {
                // Any exception, from the duplicate query, the contact lookup or the create, is
                // reported as ProviderError with a null user instead of being propagated.
                status = MembershipCreateStatus.ProviderError;
                return null;
            }
        }

        /// <summary>
        /// Deletes the single record matched by username. A user that is not found or is ambiguous
        /// returns false, and so does any exception during lookup or delete.
        /// </summary>
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            try
            {
                Entity entity = RetrieveMemberBy(UserNameField, username);
                if (entity != null)
                {
                    CrmCommon.DeleteEntity(entity, Connection);
                    return true;
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Convert.ToBoolean of a missing parameter (null) returns false, so both features stay off
        /// unless they are configured as true.
        /// </summary>
        public override bool EnablePasswordReset { get { return Convert.ToBoolean(Settings.Parameters["enablePasswordReset"]); } }
        public override bool EnablePasswordRetrieval { get { return Convert.ToBoolean(Settings.Parameters["enablePasswordRetrieval"]); } }

        /// <summary>
        /// ConditionOperator.Like treats emailToMatch as a pattern, so callers supply wildcards
        /// such as "%smith%"; without them the match is exact. pageIndex and pageSize go straight
        /// to the helper, and totalRecords comes from the collection's TotalRecordCount.
        /// </summary>
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            FilterExpression filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression(EmailField, ConditionOperator.Like, emailToMatch));
            filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));

            EntityCollection col = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true, pageIndex, pageSize);
            totalRecords = col.TotalRecordCount;

            return ConvertToMembershipUserCollection(col);
        }

        /// <summary>
        /// Uses the same Like semantics as FindUsersByEmail, applied to the username field; for
        /// example, "jo%" matches names starting with jo.
        /// </summary>
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            FilterExpression filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression(UserNameField, ConditionOperator.Like, usernameToMatch));
            filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));

            EntityCollection col = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true, pageIndex, pageSize);
            totalRecords = col.TotalRecordCount;

            return ConvertToMembershipUserCollection(col);
        }

        /// <summary>
        /// Only the application filter applies, so this pages through every member of this
        /// application.
        /// </summary>
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            FilterExpression filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));

            EntityCollection col = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true, pageIndex, pageSize);
            totalRecords = col.TotalRecordCount;

            return ConvertToMembershipUserCollection(col);
        }

        public override int GetNumberOfUsersOnline()
        {
            // Online tracking is not implemented, so callers get NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the stored password only when retrieval is enabled and the answer matches
        /// case-insensitively, so "Blue" matches a stored "blue". The ?. and == true pair turns a
        /// missing stored answer into a mismatch. An unknown user, a missing answer or a mismatch
        /// returns an empty string rather than throwing.
        /// </summary>
        public override string GetPassword(string username, string answer)
        {
            if (!EnablePasswordRetrieval) throw new NotSupportedException("Password retrieval is not enabled.");
            Entity entity = RetrieveMemberBy(UserNameField, username);

            if (entity != null)
            {
                //Check to be sure the password answer is valid.
                if (entity.GetAttributeValue<string>(PasswordAnswerField)?.Equals(answer, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return entity.GetAttributeValue<string>(PasswordField);
                }
                else return string.Empty;
            }
            return string.Empty;
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            Entity entity = RetrieveMemberBy(UserNameField, username);
            if (entity != null)
            {
                return ConvertToMembershipUser(entity);
            }
            else return null;
        }

        /// <summary>
        /// The key is converted to a string and parsed as a Guid, so it accepts a Guid or its
        /// string form, as ConvertToMembershipUser produces. Anything else throws FormatException.
        /// The context is disposed once the retrieve finishes.
        /// </summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            using (CrmOrganizationServiceContext context = new CrmOrganizationServiceContext(Connection))
            {
                Entity entity = context.Retrieve(EntityName, Guid.Parse(Convert.ToString(providerUserKey)), new ColumnSet(true));
                if (entity != null)
                {
                    return ConvertToMembershipUser(entity);
                }
            }
            return null;
        }

        /// <summary>
        /// Goes through RetrieveMemberBy, so an email shared by two members of the application
        /// returns null, the same as an unknown email.
        /// </summary>
        public override string GetUserNameByEmail(string email)
        {
            Entity entity = RetrieveMemberBy(EmailField, email);
            if (entity != null)
            {
                return entity.GetAttributeValue<string>(UserNameField);
            }
            else return null;
        }

        /// <summary>
        /// Convert.ToInt32 of an absent parameter returns 0, and a non-numeric value throws
        /// FormatException when read.
        /// </summary>
        public override int MaxInvalidPasswordAttempts { get { return Convert.ToInt32(Settings.Parameters["maxInvalidPasswordAttempts"]); } }
        public override int MinRequiredNonAlphanumericCharacters { get { return Convert.ToInt32(Settings.Parameters["minRequiredNonAlphanumericCharacters"]); } }
        public override int MinRequiredPasswordLength { get { return Convert.ToInt32(Settings.Parameters["minRequiredPasswordLength"]); } }
        public override int PasswordAttemptWindow { get { return Convert.ToInt32(Settings.Parameters["passwordAttemptWindow"]); } }
        /// <summary>
        /// With the Clear format, passwords are stored in the password field and compared exactly
        /// as given, which is what lets GetPassword return them.
        /// </summary>
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Clear; } }
        public override string PasswordStrengthRegularExpression { get { return string.Empty; } }
        public override bool RequiresQuestionAndAnswer { get { return Convert.ToBoolean(Settings.Parameters["requiresQuestionAndAnswer"]); } }
        public override bool RequiresUniqueEmail { get { return Convert.ToBoolean(Settings.Parameters["requiresUniqueEmail"]); } }

        /// <summary>
        /// Uses the same case-insensitive answer check as GetPassword. On success it generates a
        /// password of length Math.Max(MinRequiredPasswordLength, 7), so a configured 5 gives 7 and
        /// 12 gives 12, stores it and returns it. GeneratePassword throws if the non-alphanumeric
        /// count exceeds that length. On failure it returns an empty string and writes nothing.
        /// </summary>
        public override string ResetPassword(string username, string answer)
        {
            if (!EnablePasswordReset) throw new NotSupportedException("Password reset is not enabled.");
            Entity entity = RetrieveMemberBy(UserNameField, username);
            if (entity != null)
            {
                //Check to be sure the password answer is valid.
                if (entity.GetAttributeValue<string>(PasswordAnswerField)?.Equals(answer, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    //Generates a random new password of at least seven characters.
                    string newpassword = Membership.GeneratePassword(Math.Max(MinRequiredPasswordLength, 7), MinRequiredNonAlphanumericCharacters);
                    entity.SetAttributeValue<string>(PasswordField, newpassword);
                    entity.SetAttributeValue<DateTime>(LastActivityDateField, DateTime.Now);
                    entity.SetAttributeValue<DateTime>(LastPasswordChangeDateField, DateTime.Now);

                    CrmCommon.UpdateEntity(entity, Connection);
                    return newpassword;
                }
                else return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Clears only the lock flag and stamps activity, leaving the last lockout date as stored.
        /// Unknown or ambiguous usernames return false.
        /// </summary>
        public override bool UnlockUser(string userName)
        {
            Entity entity = RetrieveMemberBy(UserNameField, userName);
            if (entity != null)
            {
                entity.SetAttributeValue<bool>(IsLockedoutField, false);
                entity.SetAttributeValue<DateTime>(LastActivityDateField, DateTime.Now);

                CrmCommon.UpdateEntity(entity, Connection);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies name, email, question and approval from user onto the record found by its
        /// provider key, with key parsing as in GetUser(object). Password, answer and lock state
        /// stay unchanged.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            using (CrmOrganizationServiceContext context = new CrmOrganizationServiceContext(Connection))
            {
                Entity entity = context.Retrieve(EntityName, Guid.Parse(Convert.ToString(user.ProviderUserKey)), new ColumnSet(true));
                if(entity != null)
                {
                    entity.SetAttributeValue<string>(UserNameField, user.UserName);
                    entity.SetAttributeValue<string>(EmailField, user.Email);
                    entity.SetAttributeValue<string>(PasswordQuestionField, user.PasswordQuestion);
                    entity.SetAttributeValue<bool>(IsApprovedField, user.IsApproved);
                    entity.SetAttributeValue<DateTime>(LastActivityDateField, DateTime.Now);

                    CrmCommon.UpdateEntity(entity, Connection);
                }
            }
        }

        /// <summary>
        /// All three conditions must hold: the member is approved, not locked, and the password is
        /// equal under an invariant-culture, case-sensitive comparison. Because of
        /// short-circuiting, the password is compared only for approved, unlocked members. Success
        /// records one timestamp as both last login and last activity in a single update, while any
        /// failure returns false and writes nothing.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            Entity entity = RetrieveMemberBy(UserNameField, username);
            if (entity != null)
            {
                if (entity.GetAttributeValue<bool>(IsApprovedField) && !entity.GetAttributeValue<bool>(IsLockedoutField)
                    && entity.GetAttributeValue<string>(PasswordField).Equals(password, StringComparison.InvariantCulture))
                {
                    DateTime now = DateTime.Now;
                    entity.SetAttributeValue<DateTime>(LastLoginDateField, now);
                    entity.SetAttributeValue<DateTime>(LastActivityDateField, now);

                    CrmCommon.UpdateEntity(entity, Connection);
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
