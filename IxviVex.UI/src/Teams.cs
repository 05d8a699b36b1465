using Act.Framework.Contacts;

namespace IxviVex {
	public class Teams {

		private ActLibrary ac = null;
		private Act.Framework.ActFramework actfwk = null;

		public Teams(
			ActLibrary actLibrary
		) {
			ac = actLibrary;
			actfwk = ac.actfwk;
		}

		/// <summary>
		/// Returns the first team whose Name equals teamName exactly, which is case-sensitive, or
		/// null when no team matches.
		/// </summary>
		public Act.Framework.Teams.Team getTeam(string teamName) {
			Act.Framework.Teams.Team[] Teams = actfwk.Teams.Teams;

			foreach(Act.Framework.Teams.Team team in Teams) {
				if(team.Name == teamName) {
					return team;
				}
			}

			return null;
		}


		/// <summary>
		/// Get a list of teams that the current user is a member of. You can optionally pass in a diffferent user to check.
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public Act.Framework.Teams.Team[] GetMyTeams(Act.Framework.Users.User user = null) {
			// A null user means the current user, so callers can leave the argument out.
			if(user == null) {
				user = ac.actfwk.CurrentUser;
			}
			return actfwk.Teams.GetUsersTeams(user);
		}


		/// <summary>
		/// Check to see if a user is in a team, looked up by its name.
		/// </summary>
		/// <param name="_TeamName"></param>
		/// <param name="_User"></param>
		/// <returns></returns>
		public bool isUserInTeam(Act.Framework.Users.User _User, string _TeamName) {
			// An unknown team name gives null here, and the overload below turns that into false
			// rather than throwing.
			Act.Framework.Teams.Team team = getTeam(_TeamName);
			return isUserInTeam(_User, team);
		}

		/// <summary>
		/// Check to see if a user is in a team.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="team"></param>
		/// <returns></returns>
		public bool isUserInTeam(Act.Framework.Users.User user, Act.Framework.Teams.Team team) {
			bool isUserInTeam = false;
			// A team that was not found counts as not containing the user.
			if(team != null) {
				isUserInTeam = team.ContainsUser(user);
			} else {
				isUserInTeam = false;
			}

			return isUserInTeam;
		}
	}
}
