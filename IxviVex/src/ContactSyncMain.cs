/*
 * Runs one contact synchronisation pass, choosing the Graph or EWS routine by settings.useOAuth
 * and waiting on its task. The Graph routine walks each stored user credential. For each user it
 * skips and flags anyone who fails the registration check, optionally runs a one-off initial
 * contact load, then a regular sync. After these steps it records lastRun and saves settings to
 * settingsFilename.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace IxviVex
{
    class ContactSyncMain
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] 
        public static bool Run(ContactSyncAct act, string settingsFilename, ContactSyncSettings settings)
        {
            bool result = false;

            if (settings.useOAuth)
            {
                result = RunMSGraph(act, settings, settingsFilename).Result;
            }
            else
            {
                result = RunEWS(act, settings, settingsFilename).Result;
            }

            return (result);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> RunEWS(ContactSyncAct act, ContactSyncSettings settings, string settingsFilename)
        {
            return false;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static async Task<bool> RunMSGraph(ContactSyncAct act, ContactSyncSettings settings, string settingsFilename)
        {
            bool anyChanged = false;
            ContactSync_MSGRAPH graph = null;

            // One Graph client is built from act and shared by all users in the loop.
            graph = new ContactSync_MSGRAPH(act);

            foreach (var user in act.s.userCredentials)
            {
                bool isValidUser = isValidRegistration(user, out string error, out bool isTrial);
                if (!isValidUser)
                {
                    // An unregistered user is logged, marks the whole run as failed, and gets no
                    // initialisation or sync.
                    Logging.WriteLine(user.emailAddress + " IS NOT REGISTERED: " + error, null, true, true, false, null);

                    anyChanged = true;

                    continue;
                }

                // Captured before any work, so lastRun records when this user's pass started
                // rather than when it finished.
                DateTime currentTime = DateTime.Now;

                bool? initialiseEmailContacts = user.InitialiseEmailContacts;
                // A null flag counts as false.
                if ((initialiseEmailContacts ?? false) == true)
                {
                    bool result = await graph.InitialiseEmailContactsAsync(user);

                    // The flag is cleared whatever the result, so initialisation is tried only
                    // once; the save below persists that even if the later sync fails.
                    user.InitialiseEmailContacts = false;

                    if (result)
                    {
                        // lastRun only advances when initialisation succeeded.
                        user.lastRun = currentTime;
                    }

                    settings.Save(settingsFilename);
                }

                bool? syncUser = user.SyncEmailContacts;
                if ((syncUser ?? false) == true)
                {
                    bool resultContacts = await graph.SyncContactsAsync(user);

                    if (resultContacts)
                    {
                        user.lastRun = currentTime;

                        // Saving right after each successful user keeps its lastRun even if a
                        // later user fails.
                        act.s.Save(settingsFilename);

                        Logging.WriteLine("Contact synchronisation complete.", null, true, false, false, null);
                        Logging.WriteLine();
                    }
                    else
                    {
                        anyChanged = true;
                        Logging.WriteLine("Contact synchronisation failed.", null, true, false, false, null);
                        Logging.WriteLine();
                    }
                }
                else
                {
                    // A switched-off user is logged but does not mark the run as failed.
                    Logging.WriteLine("Contact synchronisation is switched off.", null, true, false, false, null);
                }
            }

            // True only when no user failed: an unregistered user or a failed sync sets the flag,
            // and nothing clears it.
            return Convert.ToBoolean(anyChanged == false);
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool isValidRegistration(ContactSync_UserCredentials user, out string error, out bool isTrial)
        {
            bool result = true;

            error = "";
            isTrial = false;

            return result;
        }
    }
}
