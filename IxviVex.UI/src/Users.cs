using System;
using System.Linq;

namespace IxviVex {
	public class Users {

		private ActLibrary ac = null;
		private Act.Framework.ActFramework actfwk = null;

		public Act.Framework.Contacts.Contact GetMyRecord(
			Act.Framework.Users.User user = null
		) {
			if(user != null) {
				return user.Contact;
			}
			// Retries with the current user, so a null argument returns the current user's own
			// contact record.
			return actfwk.CurrentUser != null ? GetMyRecord(actfwk.CurrentUser) : null;
		}

		/// <summary>
		/// Gets a user from the user list based upon their user id.
		/// </summary>
		/// <param name="userId"></param>
		/// <returns></returns>
		public Act.Framework.Users.User getUser(Guid userId) {
			return actfwk.Users.GetUser(userId);
		}


		/// <summary>
		/// Gets a user from the user list first trying to match the login name and then matching the display name.
		/// </summary>
		/// <param name="loginName"></param>
		/// <returns></returns>
		public Act.Framework.Users.User getUser(string loginName, string displayName = null, bool checkBothNames = false) {
			// The login name always wins. The display name is tried only when the login name is
			// blank, or when the login lookup finds nothing and checkBothNames is true. Both blank
			// gives null.
			Act.Framework.Users.User user;
			if(!String.IsNullOrWhiteSpace(loginName)) {
				user = actfwk.Users.GetUser(loginName);
				if(user == null && checkBothNames == true) {
					user = getUserFromDisplayName(displayName);
				}
			} else if(!String.IsNullOrWhiteSpace(displayName)) {
				user = getUserFromDisplayName(displayName);
			} else {
				user = null;
			}

			return user;
		}


		/// <summary>
		/// Matches ignoring case, and the first user found wins if display names repeat. A blank
		/// name returns null without scanning the user list.
		/// </summary>
		private Act.Framework.Users.User getUserFromDisplayName(string displayName) {
			Act.Framework.Users.User user;
			if(!String.IsNullOrWhiteSpace(displayName)) {
				user = actfwk.Users.Users.
					FirstOrDefault(
						x => x.DisplayName != null && x.DisplayName.ToString().Equals(displayName, StringComparison.OrdinalIgnoreCase)
					);
			} else {
				user = null;
			}
			return user;
		}


		public bool isAdimistrator(
			Act.Framework.Users.User user = null
		) {
			// A null user falls back to the current user before the role is compared with the
			// framework's administrator role.
			user = user ?? actfwk.CurrentUser;

			return (user.Role == actfwk.Roles.Role_Administrator);
		}

		public bool isAdimistratorOrManager(
			Act.Framework.Users.User user = null
		) {
			user = user ?? actfwk.CurrentUser;
			return (
				user.Role == actfwk.Roles.Role_Administrator ||
				user.Role == actfwk.Roles.Role_Manager
			);
		}
	}
}
