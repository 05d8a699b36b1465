/*
 * Resolves Act users and their contact records through the framework taken from the ActLibrary, by
 * id, login name or display name, and checks user roles. Methods with an optional user use the
 * framework's current user when given null.
 */
using System;
using System.Linq;
using Act.Framework.Contacts;
using Act.Framework.Users;
using Act.Framework.Roles;

namespace IxviVex
{
    public class Users
    {
        ActLibrary ac;
        Act.Framework.ActFramework actfwk;
        public Users(ActLibrary actLibrary)
        {
            ac = actLibrary;
            actfwk = ac.actfwk;
        }

        public Contact GetMyRecord(User user = null)
        {
            if (user is null)
            {
                return actfwk.CurrentUser?.Contact;
            }
            else
            {
                return user.Contact;
            }
        }

        public User getUser(Guid userId)
        {
            return actfwk.Users.GetUser(userId);
        }

        /// <summary>
        /// A non-blank loginName takes priority. A user found by login is returned; a missing one
        /// falls back to displayName only when checkBothNames is true, and otherwise gives null. A
        /// blank loginName always tries displayName; for example, getUser("", "Ann") searches
        /// display names.
        /// </summary>
        public User getUser(string loginName, string displayName = null, bool checkBothNames = false)
        {
            User u = null;
            if (!string.IsNullOrWhiteSpace(loginName))
            {
                 u = actfwk.Users.GetUser(loginName);

                if (u is null & checkBothNames)
                {
                    return getUserFromDisplayName(displayName);
                }
                else
                {
                    return u;
                }
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }
            return getUserFromDisplayName(displayName);
        }


        private User getUserFromDisplayName(string displayName)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                // Returns the first user whose non-null DisplayName matches ignoring case, so a
                // later user with the same name is never returned.
                User u = actfwk.Users.Users.FirstOrDefault(x => x.DisplayName != null && x.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));
                return u;
            }
            return null;
        }

        public bool isAdimistrator(User user = null)
        {
            user = user ?? actfwk.CurrentUser;
            return user.Role == actfwk.Roles.Role_Administrator;
        }

        public bool isAdimistratorOrManager(User user = null)
        {
            user = user ?? actfwk.CurrentUser;
            // True for either the administrator role or the manager role; any other role gives
            // false.
            return user.Role == actfwk.Roles.Role_Administrator || user.Role == actfwk.Roles.Role_Manager;
        }
    }
}
