/*
 * Provides team lookups on the framework taken from the ActLibrary. Teams can be found by exact
 * name, listed for a user, or checked for membership; the name-based membership check resolves the
 * team first and then delegates to the Team overload.
 */
using Act.Framework.Teams;
using Act.Framework.Users;
using System;

namespace IxviVex
{
    public class Teams
    {
        ActLibrary ac;
        Act.Framework.ActFramework actfwk;
        public Teams(ActLibrary actLibrary)
        {
            ac = actLibrary;
            actfwk = ac.actfwk;
        }

        /// <summary>
        /// Scans every team and returns the first whose Name equals teamName under ordinal,
        /// case-sensitive string equality, or null when none matches.
        /// </summary>
        public Team getTeam(string teamName)
        {
            foreach (Team t in actfwk.Teams.Teams)
            {
                if (t.Name == teamName)
                {
                    return t;
                }
            }
            return null;
        }

        public Team[] GetMyTeams(User user = null)
        {
            if (user is null)
            {
                user = actfwk.CurrentUser;
            }
            return actfwk.Teams.GetUsersTeams(user);
        }


        public bool isUserInTeam(User _User, String _TeamName)
        {
            Team  t = getTeam(_TeamName);
            return isUserInTeam(_User, t);
        }


        /// <summary>
        /// A null team, such as from an unknown name in the string overload, gives false instead of
        /// throwing.
        /// </summary>
        public bool isUserInTeam(User user, Team team)
        {
            if (team is null)
            {
                return false;
            }
            else
            {
                return team.ContainsUser(user);
            }
        }

    }
}
