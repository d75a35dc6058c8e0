/*
 * Implements the ASP.NET role provider contract on top of CRM records, where roles and users are
 * entities linked through a named relationship. The provider's settings are read from the
 * roleManager configuration section, and every entity name, field name, relationship name and the
 * application name comes from those parameters. Each query filters on the application name field,
 * so roles and users of other applications are never seen. Lookups go through CrmCommon helpers
 * using the one connection built in the constructor, and membership answers are derived by
 * following the relationship from role or user records.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.Configuration;

using Microsoft.Xrm.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;

namespace Applications.Framework.Web.Providers
{
    public partial class CrmRoleProvider : RoleProvider
    {
        #region Variables
        /// <summary>
        /// Holds the configured parameters for the provider entry; every property below reads from
        /// it, so it must be loaded before any of them is used.
        /// </summary>
        private ProviderSettings Settings;
        private CrmConnection Connection;
        #endregion
        #region Constructor and Initializations
        public CrmRoleProvider()
        {
            // Passing an empty string makes the connection string come from the configured
            // connectionStringName parameter.
            InitializeCrmConnection("");
        }
        private void InitializeProviderSettings()
        {
            RoleManagerSection section = (RoleManagerSection)WebConfigurationManager.GetSection("system.web/roleManager");
            // The provider entry is looked up under the fixed name CrmRoleProvider, whatever name
            // the host uses to register this class.
            Settings = section.Providers["CrmRoleProvider"];

        }

        private void InitializeCrmConnection(string CrmConnectionString)
        {
            try
            {
                InitializeProviderSettings();
                // A null or empty argument falls back to the connection string named in the
                // provider settings.
                if (string.IsNullOrEmpty(CrmConnectionString))
                {
                    string connectionStringName = Settings.Parameters["connectionStringName"];
                    CrmConnectionString = WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
                }
                Connection = CrmConnection.Parse(CrmConnectionString);
                // Per-instance mode gives this provider's connection its own service
                // configuration.
                Connection.ServiceConfigurationInstanceMode = ServiceConfigurationInstanceMode.PerInstance;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region Connection Props
        public string EntityName
        {
            get { return Settings.Parameters["entityName"]; }
        }
        
        public string UserEntityName
        {
            get { return Settings.Parameters["userEntity"]; }
        }

        public string RoleNameField
        {
            get { return Settings.Parameters["roleNameField"]; }
        }
        public string ApplicationNameField
        {
            get { return Settings.Parameters["applicationNameField"]; }
        }        
        public string UserNameField
        {
            get { return Settings.Parameters["userNameField"]; }
        }

        public string UserRelationshipName
        {
            get { return Settings.Parameters["userRelationshipName"]; }
        }
        #endregion
        #region Implemented Methods
        /// <summary>
        /// Users and roles are each fetched once with an In condition, then every found user is
        /// linked to the whole role set; names that match no record for this application are passed
        /// over without an error.
        /// </summary>
        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            var userFilter = new FilterExpression(LogicalOperator.And);
            userFilter.AddCondition(new ConditionExpression(UserNameField, ConditionOperator.In, usernames));
            userFilter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            var users = CrmCommon.RetrieveByFilter(UserEntityName, userFilter, Connection, true);

            var roleFilter = new FilterExpression(LogicalOperator.And);
            roleFilter.AddCondition(new ConditionExpression(RoleNameField, ConditionOperator.In, roleNames));
            roleFilter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            var roles = CrmCommon.RetrieveByFilter(EntityName, roleFilter, Connection, true);
            foreach (var user in users.Entities)
            {
                CrmCommon.AddRelated(user, roles, UserRelationshipName, Connection);
            }

        }
        public override string ApplicationName
        {
            // The name always comes from the applicationName parameter, and it scopes every filter
            // in this class.
            get { return Settings.Parameters["applicationName"]; }
            set { }
        }
        /// <summary>
        /// The new record gets only the application and role name fields; nothing here checks
        /// whether the role already exists.
        /// </summary>
        public override void CreateRole(string roleName)
        {
            var role = new Entity(EntityName);
            role.SetAttributeValue<string>(ApplicationNameField, ApplicationName);
            role.SetAttributeValue(RoleNameField, roleName);
            CrmCommon.CreateEntity(role, Connection);
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            // The role is checked for members first, so a populated role is never deleted.
            var users = GetUsersInRole(roleName);
            if (users.Length > 0)
            {
                if (throwOnPopulatedRole)
                {
                    throw new Exception(string.Format("Cannot delete the {0}. {1} Users belong to this role", roleName, users.Length));
                }
                else
                {
                    return false;
                }
            }
            else
            {
                var filter = new FilterExpression(LogicalOperator.And);
                filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
                filter.AddCondition(new ConditionExpression(RoleNameField, ConditionOperator.Equal, roleName));

                var results = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true);
                // Deletion happens only when exactly one record matches; none or several matching
                // records leave everything in place and return false.
                if (results.Entities.Count == 1)
                {
                    CrmCommon.DeleteEntity(results.Entities.First(), Connection);
                    return true;
                }
            }
            return false;
        }

        public override string[] GetAllRoles()
        {
            var filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            var roles = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true);
            // Names are returned as stored, so duplicate role records give duplicate names.
            return roles.Entities.Select(x => x.GetAttributeValue<string>(RoleNameField)).ToArray();
        }
        /// <summary>
        /// Mirrors AddUsersToRoles with the same lookups, but unlinks each found user from the
        /// fetched roles.
        /// </summary>
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            var userFilter = new FilterExpression(LogicalOperator.And);
            userFilter.AddCondition(new ConditionExpression(UserNameField, ConditionOperator.In, usernames));
            userFilter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            var users = CrmCommon.RetrieveByFilter(UserEntityName, userFilter, Connection, true);

            var roleFilter = new FilterExpression(LogicalOperator.And);
            roleFilter.AddCondition(new ConditionExpression(RoleNameField, ConditionOperator.In, roleNames));
            roleFilter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            var roles = CrmCommon.RetrieveByFilter(EntityName, roleFilter, Connection, true);
            foreach (var user in users.Entities)
            {
                CrmCommon.RemoveRelated(user, roles, UserRelationshipName, Connection);
            }
        }
        /// <summary>
        /// Used as a method group in GetRolesForUser to turn related role records into names.
        /// </summary>
        private string GetRoleName(Entity x)
        {
            return x.GetAttributeValue<string>(RoleNameField);
        }

        public override bool RoleExists(string roleName)
        {
            var filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression(RoleNameField, ConditionOperator.Equal, roleName));
            filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            var results = CrmCommon.RetrieveByFilter(EntityName, filter, Connection, true);
            // Duplicate role records with the same name make this false, just as no record does.
            return results.Entities.Count == 1;
        }
        private string GetUserName(Entity x)
        {
            return x.GetAttributeValue<string>(UserNameField);
        }
        /// <summary>
        /// Shared lookup for one record type by a name field, always narrowed to this application.
        /// </summary>
        private EntityCollection RetrieveByName(string entityName, string nameField, string name)
        {
            var filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(new ConditionExpression(nameField, ConditionOperator.Equal, name));
            filter.AddCondition(new ConditionExpression(ApplicationNameField, ConditionOperator.Equal, ApplicationName));
            return CrmCommon.RetrieveByFilter(entityName, filter, Connection, true);
        }
        public override string[] GetUsersInRole(string roleName)
        {
            // The users of every record that carries the role name for this application are
            // gathered, so an unknown role gives an empty list.
            var roles = RetrieveByName(EntityName, RoleNameField, roleName);
            return roles.Entities
                .SelectMany(x => CrmCommon.RetrieveRelated(x, UserRelationshipName, UserEntityName, Connection).Entities)
                .Select(GetUserName).Distinct().ToArray();
        }
        public override string[] GetRolesForUser(string username)
        {
            // For example, if two user records named ann link to Admin and Editor, and to Editor
            // alone, the result is Admin and Editor once each after Distinct.
            var users = RetrieveByName(UserEntityName, UserNameField, username);
            return users.Entities
                .SelectMany(x => CrmCommon.RetrieveRelated(x, UserRelationshipName, EntityName, Connection).Entities)
                .Select(GetRoleName).Distinct().ToArray();
        }
        public override bool IsUserInRole(string username, string roleName)
        {
            // Because matching is whole-name, this is true only when the exact user name belongs
            // to a user record of this application linked to the role.
            return FindUsersInRole(roleName, username).Length > 0;
        }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            // User names are matched whole, as GetUser matches them.
            var users = RetrieveByName(UserEntityName, UserNameField, usernameToMatch);
            var usersInRole = GetUsersInRole(roleName);
            // Only the names of matched user records that also appear among the role's users are
            // kept; an unknown user or role gives an empty array.
            return users.Entities.Select(GetUserName).Where(usersInRole.Contains).ToArray();
        }
        #endregion
    }

}
