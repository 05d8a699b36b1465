/*
 * Copies Act! contacts into a Microsoft Graph mailbox and keeps link records between each Act!
 * contact id and the mailbox contact id it was created as. The constructor can sign in a shared
 * master account. Each public entry point (sync, initialise, reset) picks a connection: the user's
 * own token, or the master account aimed at the user's address. It stores the user in instance
 * fields that the upload and response handlers read later. Sync merges not-yet-synced and recently
 * changed Act! contacts and uploads them as batched create requests. Initialise empties the
 * mailbox through reset and then uploads every contact, while reset deletes mailbox contacts page
 * by page in batches of four. Because the connection, the current user and the master account's
 * target address are instance state, calls on one instance must run one after another.
 */
using Act.Framework.Contacts;
using IxviVex.WebApi;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxviVex
{
    internal class ContactSync_MSGRAPH
    {
        /// <summary>
        /// Settings cast from the Act! library's settings object; supplies the master account
        /// details and the field map used to build email contacts.
        /// </summary>
        private ContactSyncSettings s;

        /// <summary>
        /// True only when the constructor signed in the master account; it decides whether users
        /// without their own access token can still be synced.
        /// </summary>
        private bool usingMasterAccount;

        /// <summary>
        /// User of the current call; set at the start of each public method and read later for the
        /// email address when links are made or removed.
        /// </summary>
        private ContactSync_UserCredentials user;

        /// <summary>
        /// Connection used by the current call; it is either a new per-user instance or the same
        /// object as the master connection.
        /// </summary>
        private GraphAPI apiMSGraph;

        /// <summary>
        /// Master connection; stays null when no master account email is configured.
        /// </summary>
        private GraphAPI apiMSGraph_MasterAccount;

        private Microsoft365 msGraph; 

        public ContactSyncAct act { get; set; }

        /// <summary>
        /// Only signs in when the settings name a master account; a configured master account that
        /// fails to sign in makes construction throw, so no instance exists in that case.
        /// </summary>
        public ContactSync_MSGRAPH(ContactSyncAct actLibrary)
        {
            var masterAccountSignedIn = false;

            user = null;
            usingMasterAccount = false;

            apiMSGraph = null;

            apiMSGraph_MasterAccount = null;

            msGraph = null;

            act = actLibrary;

            s = (ContactSyncSettings)actLibrary.s;
            // A master account object with a blank email counts as no master account, leaving
            // usingMasterAccount false so every user needs their own token.
            if (s.masterAccount == null || string.IsNullOrWhiteSpace(s.masterAccount?.emailAccount))
            {
                // no master account to sign in to
                return;
            }
            else
            {
                // login to this account to verify it is valid
                apiMSGraph_MasterAccount = new GraphAPI();

                // The async sign-in is run on a worker thread and waited on with Result, so the
                // constructor blocks until the authentication call returns.
                masterAccountSignedIn = Task.Run(() => apiMSGraph_MasterAccount.Authenticate(s.masterAccount.emailAccount, s.masterAccount.accessToken, prompt: false, sendScope: true)).Result;
                if (masterAccountSignedIn)
                {
                    usingMasterAccount = true;
                }
                else
                {
                    // the master account could not be signed in
                    Logging.WriteLine("The Contact Sync settings do not include a master MSGraph account to use for saving synced data");
                    // Throwing here stops a sync from going ahead against a master account that is
                    // set but unusable.
                    throw new Exception("Master Account Is Not Configured");
                }
            }
        }

        private void MergeContactLists(List<WebApi.Contact> actContacts, List<Microsoft.Graph.Contact> emailContacts)
        {
        }

        private void MergeContactLists(ContactList actContacts, List<Microsoft.Graph.Contact> emailContacts)
        {
        }

        /// <summary>
        /// Returns true when nothing needed uploading or every batch succeeded, and false when
        /// sign-in fails, any contact fails or an exception is raised.
        /// </summary>
        public async Task<bool> SyncContactsAsync(ContactSync_UserCredentials syncUser)
        {
            var success = false;

            user = syncUser;
            // The Act! library's cached user is cleared so the next lookup is made for the new
            // sync user.
            act.myUser = null;

            // The user's own token is used when there is no master account, or when the user has a
            // non-blank token even though a master account exists.
            if (!usingMasterAccount || !string.IsNullOrWhiteSpace(user?.accessToken))
            {
                // using a per user auth token - not the master account
                apiMSGraph = new GraphAPI();

                var userAuthenticated = await apiMSGraph.Authenticate(user.emailUser, user.accessToken, prompt: false, sendScope: false);
                if (!userAuthenticated)
                {
                    // connection failed
                    Logging.WriteLine($"ERROR connecting to MS Graph API using [{user.emailUser}].  Please check the accessToken and ensure it is valid.");
                    return success;
                }
                else
                {
                    // A direct connection leaves the target account unset, unlike the master path,
                    // which points the shared connection at the user's address.
                    apiMSGraph.accountName = null;

                    Logging.WriteLine($"Success connecting to direct MSGraph API using [{user.emailUser}].");
                }
            }
            else
            {
                // This is the same object as the master connection, so setting accountName changes
                // it for later calls too; each call sets it again before use.
                apiMSGraph = apiMSGraph_MasterAccount;
                apiMSGraph.accountName = user.emailUser;

                Logging.WriteLine($"Using master Graph API account to connect to [{ user.emailUser }].");
            }

            // syncing email contacts
            try
            {
                object actContacts = null;
                int countActContacts = 0;

                Logging.WriteLine($"Sync last run date '{syncUser.lastRun}'");
                Logging.WriteLine($"Sync last Act! DB sync date '{syncUser.lastActDbSyncDate}'");

                // The Act! database sync date is looked up from the last run date. For example,
                // with lastRun 10:00 and a returned 08:00, both user dates become 08:00, which
                // widens the window of contacts fetched below.
                var lastSync = act.GetLastSyncDateTime(syncUser.lastRun);
                if (lastSync.HasValue && syncUser.lastRun.HasValue && lastSync.Value < syncUser.lastRun.Value)
                {
                    // the Act! DB was last synced before the previous run - start from there
                    Logging.WriteLine($"Using earlier Act! DB sync date '{lastSync.Value}'");
                    syncUser.lastActDbSyncDate = lastSync;
                    // This changes the caller's credentials object, so the earlier date stays on
                    // it after this method returns.
                    syncUser.lastRun = lastSync;
                }

                // The result may be a ContactList or a List<WebApi.Contact>; the log line tries
                // the first type and casts to the second when that fails.
                var nonSyncdContacts = act.GetNonSyncdActContacts(syncUser);
                if (nonSyncdContacts != null)
                {
                    Logging.WriteLine($"Found {(nonSyncdContacts as ContactList)?.Count ?? ((List<WebApi.Contact>)nonSyncdContacts).Count} Act! contacts not yet synced.");
                }
                else
                {
                    Logging.WriteLine("No Act! contacts waiting to be synced.");
                }

                // Changed contacts are fetched only for two-way or to-email directions; for other
                // directions actContacts stays null and only the not-yet-synced contacts go into
                // the merge.
                if (syncUser.direction == SyncDirection.twoWay || syncUser.direction == SyncDirection.toEmail)
                {
                    // get Act! contacts that have changed since the previous sync
                    actContacts = act.GetActContacts(syncUser.lastRun, user.SyncGroupName);
                    if (actContacts != null)
                    {
                        Logging.WriteLine($"Found {(actContacts as ContactList)?.Count ?? ((List<WebApi.Contact>)actContacts).Count} Act! contacts to sync since last run date.");
                    }

                    if (actContacts is ContactList)
                    {
                        countActContacts = ((ContactList)actContacts).Count;
                    }
                    else if (actContacts is List<WebApi.Contact>)
                    {
                        countActContacts = ((List<WebApi.Contact>)actContacts).Count;
                    }
                }

                // The merged result goes to UploadContacts, which sends a ContactList or a Web API
                // list. A null result uploads nothing.
                var contactsToSync = act.MergeContactLists(nonSyncdContacts, actContacts);
                if (contactsToSync != null)
                {
                    success = await UploadContacts(contactsToSync, syncUser.lastRun);
                }
                else
                {
                    // A null merge result means nothing to send, which counts as success.
                    success = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from fetching, merging or uploading is logged and reported as
                // false instead of reaching the caller.
                Logging.Failed();
                Logging.WriteLine(ex);
                Logging.WriteLine("ERROR While Syncing MSGraph Contacts!");

                success = false;
                return success;
            }

            return success;
        }

        /// <summary>
        /// Rebuilds a user's mailbox contacts from scratch: the user signs in, the mailbox is
        /// emptied and the full Act! contact list is uploaded. Returns false when sign-in or reset
        /// fails, email sync is off for the user, an upload fails or an exception is raised.
        /// </summary>
        public async Task<bool> InitialiseEmailContactsAsync(ContactSync_UserCredentials syncUser)
        {
            var success = false;

            user = syncUser;
            act.myUser = null;

            if (!usingMasterAccount || !string.IsNullOrWhiteSpace(user?.accessToken))
            {
                // using a per user auth token - not the master account
                apiMSGraph = new GraphAPI();

                var userAuthenticated = await apiMSGraph.Authenticate(user.emailUser, user.accessToken, prompt: false, sendScope: false);
                if (!userAuthenticated)
                {
                    // connection failed
                    Logging.WriteLine($"ERROR connecting to MS Graph API using [{user.emailUser}].  Please check the accessToken and ensure it is valid.");
                    return success;
                }
                else
                {
                    apiMSGraph.accountName = null;

                    Logging.WriteLine($"Success connecting to direct MSGraph API using [{user.emailUser}].");
                }
            }
            else
            {
                apiMSGraph = apiMSGraph_MasterAccount;
                apiMSGraph.accountName = user.emailUser;

                Logging.WriteLine($"Using master Graph API account to connect to [{ user.emailUser }].");
            }

            // The mailbox is emptied before uploading, so contacts copied earlier are not created
            // a second time. Reset authenticates again with the same credentials; when it fails,
            // nothing is uploaded.
            if (!await this.ResetEmailContacts(syncUser)) return success;

            // syncing email contacts
            try
            {
                // Any value other than true returns false before anything is uploaded, after the
                // mailbox has already been emptied by the reset above.
                if (syncUser.SyncEmailContacts == true)
                {
                    object actContacts = null;
                    int countActContacts = 0;

                    // The result may be a ContactList or a List<WebApi.Contact>. Both cases are
                    // counted below, and UploadContacts sends either.
                    actContacts = act.GetActContacts(null, syncUser.SyncGroupName);
                    if (actContacts is ContactList)
                    {
                        countActContacts = ((ContactList)actContacts).Count;
                    }
                    else if (actContacts is List<WebApi.Contact>)
                    {
                        countActContacts = ((List<WebApi.Contact>)actContacts).Count;
                    }

                    if (countActContacts > 0)
                    {
                        // The user's lastRun is still passed on, so a Web API list goes through
                        // the date check in UploadContacts_FromActWebApi even though the fetch was
                        // not limited by date.
                        success = await UploadContacts(actContacts, syncUser.lastRun);
                    }
                    else
                    {
                        // A zero count, a null result or an unrecognised list type uploads nothing
                        // and counts as success.
                        success = true;
                    }

                    actContacts = null;
                }
                else
                {
                    Logging.WriteLine("Email contact sync is not enabled for this user.");
                    success = false;
                    return success;
                }
            }
            catch (Exception ex)
            {
                Logging.Failed();
                Logging.WriteLine(ex);
                Logging.WriteLine("ERROR While Syncing MSGraph Contacts!");

                success = false;
                return success;
            }

            return success;
        }

        /// <summary>
        /// Sends Act! contacts to the mailbox as Graph batch requests of two create steps each.
        /// Returns true only when no contact id was recorded as failed. A Web API list goes to
        /// UploadContacts_FromActWebApi; a null or other input counts as nothing to do.
        /// </summary>
        private async Task<bool> UploadContacts(object actContacts, DateTimeOffset? lastSync)
        {
            var success = false;

            // Act! contact ids that failed in any way: conversion exceptions, ids dropped with a
            // discarded batch, and ids returned as errors in batch responses.
            var updatedContacts = new List<string>();

            // Largest Retry-After value, in seconds, reported by any failed batch.
            var retryWaitTime = 0;

            if (actContacts is List<WebApi.Contact> webApiContacts)
                return await UploadContacts_FromActWebApi(webApiContacts, lastSync);

            if (actContacts == null || actContacts is ContactList == false)
            {
                success = true;
                return success;
            }

            var actRecords = (ContactList)actContacts;

            if (actRecords.Count == 0)
            {
                Logging.WriteLine("No Act! contacts to send to the email server.");
                success = true;
                return success;
            }

            Logging.WriteLine($"Processing {actRecords.Count} Contacts to email server using batch queries.");

            // create batch requests to upload contacts in blocks of 2
            var batchRequest = new BatchRequest();

            var batchTest = false;
            var countBatched = 0;

            // The pacing pause below applies only to lists of more than 100 contacts.
            if (actRecords.Count > 100) batchTest = true;

            foreach (Act.Framework.Contacts.Contact item in actRecords)
            {
                var actContactID = item.ID.ToString();  // id of the contact from Act!

                try
                {
                    // A null conversion skips the contact without recording it as failed.
                    var contact = act.ToEmailContact(item, s.fieldMap);
                    if (contact != null)
                    {
                        // The step is keyed by the Act! id so its response can be matched back to
                        // the contact. The link id is the mailbox contact id found in this
                        // contact's existing link record for the user's address.
                        batchRequest.requests.Add(
                            apiMSGraph.NewBatchStep_CreateContact(id: actContactID, contact, 
                                                                       extraInfo: null,
                                                                  linkID: (string)act.GetEmailContactID(act.GetLinkRecord(item, (string)user.emailAddress))));
                    }

                    // A full batch of two is sent straight away; the leftovers are sent after the
                    // loop.
                    if (batchRequest.requests.Count == 2)
                    {
                        // add to batch and submit
                        var resp = await apiMSGraph.SendToBatchAPI(batchRequest);
                        var batchResp = resp;
                        resp = null;

                        var batchSuccess = ProcessBatchContactResponse(batchResp, out List<string> errorIds, out int batchRetryWaitTime);
                        if (!batchSuccess)
                        {
                            if (errorIds.Count > 0) updatedContacts.AddRange(errorIds);

                            // might be increasing the batch size too quickly and needing to wait for the next time slot
                            if (batchRetryWaitTime > retryWaitTime) retryWaitTime = batchRetryWaitTime;
                        }
                        else
                        {
                            // countBatched grows only when a whole batch succeeds, so a failed
                            // batch leaves it unchanged.
                            countBatched += 2;   // roughly the in-batch success record count
                        }

                        // start a new batch request
                        batchRequest = new BatchRequest();

                        // With steps of two, the pause falls after every 50 fully successful
                        // batches. Because a failed batch leaves the count unchanged, a failure
                        // while the count is 0 or a multiple of 100 also triggers the pause.
                        if (batchTest && countBatched % 100 == 0) Thread.Sleep(new TimeSpan(0, 0, 1));   // pause for a second at every 100 contacts
                        
                        batchResp = null;
                        errorIds = null;
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteLine($"WARNING Contact processing failed for [{item.FullName}] from [{item.Company}]: Exception [{ex.GetType()}]:[{ex.Message}]");

                    // The current contact is recorded as failed. Then every other id still queued
                    // in the batch is recorded and the batch is dropped, so none of those contacts
                    // are sent. For example, with A queued and B throwing, both B and A are listed
                    // once.
                    updatedContacts.Add(actContactID);

                    if (batchRequest.requests.Count > 0)
                    {
                        foreach (var req in batchRequest.requests)
                        {
                            var failed = false;
                            if (!failed)
                            {
                                if (req.id != actContactID)
                                {
                                    failed = true;
                                }
                            }

                            if (failed)
                            {
                                updatedContacts.Add(req.id);
                            }
                        }

                        // reset batch processing request - which is now empty
                        batchRequest = new BatchRequest();
                    }
                }

                actContactID = null;
            }

            // The leftover batch holds one contact when the list has an odd number of convertible
            // contacts.
            if (batchRequest.requests.Count > 0)
            {
                // add to the final contacts to batch and submit
                var resp = await apiMSGraph.SendToBatchAPI(batchRequest);
                var batchResp = resp;
                resp = null;

                var batchSuccess = ProcessBatchContactResponse(batchResp, out List<string> errorIds, out int batchRetryWaitTime);
                if (!batchSuccess)
                {
                    if (errorIds.Count > 0) updatedContacts.AddRange(errorIds);

                    // might be increasing the batch size too quickly and needing to wait for the next time slot
                    if (batchRetryWaitTime > retryWaitTime) retryWaitTime = batchRetryWaitTime;
                }

                batchResp = null;
                errorIds = null;
            }

            batchRequest = null;

            // A single failed id anywhere makes the whole upload report false, even when the other
            // contacts were created and linked.
            success = updatedContacts.Count == 0;
            return success;
        }

        /// <summary>
        /// Works like UploadContacts but for Act! Web API contacts, with batches of four and a stop
        /// based on each contact's edited date. Returns true only when no contact id was recorded
        /// as failed.
        /// </summary>
        private async Task<bool> UploadContacts_FromActWebApi(List<WebApi.Contact> actContacts, DateTimeOffset? lastSync)
        {
            var success = false;

            var updatedContacts = new List<string>();

            var retryWaitTime = 0;

            Logging.WriteLine($"Processing {actContacts.Count} Act! Web API Contacts to email server using batch queries.");

            // create batch requests to upload contacts in blocks of 4
            var batchRequest = new BatchRequest();

            var batchTest = false;

            if (actContacts.Count > 100) batchTest = true;

            var countBatched = 0;

            // FULL list of contacts has been downloaded
            foreach (var item in actContacts)
            {
                // The edited time is compared with the DateTime part of lastSync, which drops the
                // offset. The first contact edited before it ends the loop, so no contact after it
                // in the list is sent.
                if (lastSync.HasValue && item.edited < lastSync.Value.DateTime)
                {
                    Logging.WriteLine($"Contact edited before last run date.  Skipping to prevent duplicates");
                    break;
                }

                var actContactID = item.id;  // id of the contact from Act!

                try
                {
                    var contact = act.ToEmailContact(item, s.fieldMap);
                    if (contact != null)
                    {
                        batchRequest.requests.Add(
                            apiMSGraph.NewBatchStep_CreateContact(id: item.id, contact,
                                                                       extraInfo: null,
                                                                  linkID: (string)act.GetEmailContactID(act.GetLinkRecord(item, (string)user.emailAddress))));
                    }

                    // Four create steps are sent per batch here, against two in UploadContacts.
                    if (batchRequest.requests.Count == 4)
                    {
                        // add to batch and submit
                        var resp = await apiMSGraph.SendToBatchAPI(batchRequest);
                        var batchResp = resp;
                        resp = null;

                        var batchSuccess = ProcessBatchContactResponse(batchResp, out List<string> errorIds, out int batchRetryWaitTime);
                        if (!batchSuccess)
                        {
                            if (errorIds.Count > 0) updatedContacts.AddRange(errorIds);

                            // might be increasing the batch size too quickly and needing to wait for the next time slot
                            if (batchRetryWaitTime > retryWaitTime) retryWaitTime = batchRetryWaitTime;
                        }
                        else
                        {
                            // With steps of four, the 100-contact pause below falls after every 25
                            // fully successful batches.
                            countBatched += 4;   // roughly the in-batch success record count
                        }

                        // start a new batch request
                        batchRequest = new BatchRequest();

                        if (batchTest && countBatched % 100 == 0) Thread.Sleep(new TimeSpan(0, 0, 1));   // pause for a second at every 100 contacts

                        batchResp = null;
                        errorIds = null;
                    }

                }
                catch (Exception ex)
                {
                    Logging.WriteLine($"WARNING Contact processing failed for [{item.fullName}] from [{item.company}]: Exception [{ex.GetType()}]:[{ex.Message}]");

                    // As in UploadContacts, the failing id and every other queued id are recorded,
                    // and the batch is discarded unsent.
                    updatedContacts.Add(actContactID);

                    // reset processing request
                    if (batchRequest.requests.Count > 0)
                    {
                        foreach (var req in batchRequest.requests)
                        {
                            var failed = false;
                            if (!failed)
                            {
                                if (req.id != actContactID)
                                {
                                    failed = true;
                                }
                            }

                            if (failed)
                            {
                                updatedContacts.Add(req.id);
                            }
                        }

                        // start a new batch request
                        batchRequest = new BatchRequest();
                    }
                }

                actContactID = null;
            }

            // Up to three contacts can remain here after the loop.
            if (batchRequest.requests.Count > 0)
            {
                // add to the final contacts to batch and submit
                var resp = await apiMSGraph.SendToBatchAPI(batchRequest);
                var batchResp = resp;
                resp = null;

                var batchSuccess = ProcessBatchContactResponse(batchResp, out List<string> errorIds, out int batchRetryWaitTime);
                if (!batchSuccess)
                {
                    if (errorIds.Count > 0) updatedContacts.AddRange(errorIds);

                    // might be increasing the batch size too quickly and needing to wait for the next time slot
                    if (batchRetryWaitTime > retryWaitTime) retryWaitTime = batchRetryWaitTime;
                }

                batchResp = null;
                errorIds = null;
            }

            success = updatedContacts.Count == 0;
            return success;
        }

        /// <summary>
        /// Reads one create batch's results. 201 with both ids creates a link, and 200 with both
        /// ids is only logged. Every other status puts the request's id into errorIds and returns
        /// false. For example, responses 201, 429 with Retry-After 5, and 500 give two error ids
        /// and a wait of 5.
        /// </summary>
        private bool ProcessBatchContactResponse(BatchResponse batchResp, out List<string> errorIds, out int retryWaitTime)
        {
            errorIds = new List<string>();
            retryWaitTime = 0;

            foreach (var result in batchResp.responses)
            {
                // result.id is the Act! contact id the step was keyed with, and body.Id is the new
                // mailbox contact id, so the link joins the two for this user's address.
                if (result.status == "201" && !string.IsNullOrWhiteSpace(result.id) && !string.IsNullOrWhiteSpace(result.body.Id))
                {
                    // generate a cross link record
                    act.LinkContact(result.id, result.body.Id, user.emailAddress);

                    Logging.WriteLine($"{result.body.DisplayName} from [{result.body.CompanyName}] created and linked.");
                }
                else if (result.status == "200" && !string.IsNullOrWhiteSpace(result.id) && !string.IsNullOrWhiteSpace(result.body.Id))
                {
                    Logging.WriteLine($"{result.body.DisplayName} from [{result.body.CompanyName}] processed.");
                }
                else if (result.status == "429")
                {
                    // A throttled request is recorded as failed; the contact is not resent within
                    // this call.
                    errorIds.Add(result.id);

                    if (result.headers != null && result.headers.Count > 0)
                    {
                        var retryAfter = result.headers.FirstOrDefault(h => h.Key == "Retry-After");
                        var retryValue = retryAfter.Value;

                        // we need to slow down
                        if (!string.IsNullOrWhiteSpace(retryValue) && int.TryParse(retryValue, out int retryTime) && retryTime > retryWaitTime)
                        {
                            retryWaitTime = retryTime;  // set the wait time to the greatest required pause
                        }

                        // The throttling log line is written only when the response carries
                        // headers.
                        Logging.WriteLine($"Results: Got [{result.status}] processing Batch record [{result.body.DisplayName}]:[{result.body.CompanyName}]:[{result.body.error.message}] Retry-After {retryValue}");
                    }
                }
                else
                {
                    // This branch also takes a 201 or 200 whose id or body id is blank, so such
                    // contacts count as failed and get no link.
                    errorIds.Add(result.id);

                    if (result.body != null)
                    {
                        Logging.WriteLine($"Results: ERROR [{result.status}] processing Batch record [{result.body.DisplayName}]:[{result.body.CompanyName}]:{result.body.error.message}");
                    }
                    else
                    {
                        // Reached only when the body is null, so the name and company print as
                        // empty.
                        Logging.WriteLine($"Results: Could not process Batch record [{result.status}]:[{result.body?.DisplayName}]:[{result.body?.CompanyName}].");
                    }
                }
            }

            var success = errorIds.Count == 0;

            return success;
        }

        /// <summary>
        /// Reads one delete batch's results. A 200 or 204 removes the link record for that contact id and
        /// this user's address. All other statuses are returned as failed ids, with the largest
        /// Retry-After kept as for creates.
        /// </summary>
        private bool ProcessBatchDeleteResponse(BatchResponse batchResp, out List<string> errorIds, out int retryWaitTime)
        {
            errorIds = new List<string>();
            retryWaitTime = 0;

            foreach (var result in batchResp.responses)
            {
                // A blank id fails this test and falls through to the failure branch even when the
                // status is 200 or 204.
                if ((result.status == "200" || result.status == "204") && !string.IsNullOrWhiteSpace(result.id))
                {
                    // deletion complete - remove the cross link record
                    act.RemoveContactLink(result.id, user.emailAddress);
                }
                else if (result.status == "429")
                {
                    errorIds.Add(result.id);

                    if (result.headers != null && result.headers.Count > 0)
                    {
                        var retryAfter = result.headers.FirstOrDefault(h => h.Key == "Retry-After");
                        var retryValue = retryAfter.Value;

                        // Starts at 0 so a failed parse leaves a value that never beats the
                        // current maximum.
                        var retryTime = 0;

                        var foundTime = !string.IsNullOrWhiteSpace(retryValue) && int.TryParse(retryValue, out retryTime);
                        if (foundTime)
                        {
                            // we need to slow down
                            if (retryTime > retryWaitTime) retryWaitTime = retryTime;  // set the wait time to the greatest required pause
                        }

                        Logging.WriteLine($"Results - {result.status} - in batch response for contact [{result.body.DisplayName}]:[{result.body.CompanyName}]:[{result.body.error.message}] Retry-After {retryValue}");
                    }
                }
                else
                {
                    errorIds.Add(result.id);

                    // Only the status and id are logged here, since the body is not read for other
                    // failures.
                    Logging.WriteLine($"Results - {result.status} - in batch response for contact {result.id}");
                }
            }

            var success = errorIds.Count == 0;
            return success;
        }

        /// <summary>
        /// Deletes every contact in the user's mailbox after choosing a connection as the other
        /// entry points do. Returns true once no further page is reported, and false when sign-in
        /// fails or an exception is raised.
        /// </summary>
        public async Task<bool> ResetEmailContacts(ContactSync_UserCredentials syncUser)
        {
            var success = false;

            user = syncUser;
            act.myUser = null;
            
            if (!usingMasterAccount || !string.IsNullOrWhiteSpace(user?.accessToken))
            {
                // using a per user auth token - not the master account
                apiMSGraph = new GraphAPI();

                var userAuthenticated = await apiMSGraph.Authenticate(user.emailUser, user.accessToken, prompt: false, sendScope: false);
                if (!userAuthenticated)
                {
                    // connection failed
                    Logging.WriteLine($"ERROR connecting to MS Graph API Reset Email Contacts Phase using [{user.emailUser}].  Please check the accessToken and ensure it is valid.");
                    return success;
                }
                else
                {
                    apiMSGraph.accountName = null;

                    Logging.WriteLine($"Success connecting to direct MSGraph API Reset Email Contacts Phase using [{user.emailUser}].");
                }
            }
            else
            {
                apiMSGraph = apiMSGraph_MasterAccount;

                apiMSGraph.accountName = user.emailUser;

                Logging.WriteLine($"Using master Graph API account to connect to [{ user.emailUser }] in Reset Email Contacts Phase.");
            }

            try
            {
                // get all contacts - using @odata.nextLink for more, deleting each page as it is read
                var pass = 0;
                string nextLink = null;

                Logging.WriteLine("Removing existing email contacts ...");

                do
                {
                    pass++;
                    Logging.WriteLine($"Reading email contacts pass {pass}");

                    // The contacts are read again from the start on every pass and the next link
                    // is not passed, because the page read before has just been deleted.
                    var emailContacts = await apiMSGraph.Get_Contacts(folderName: null, select: "id,displayName,companyName");

                    if (emailContacts.Value != null && emailContacts.Value.Count > 0)
                    {
                        Logging.WriteLine($"Deleting {emailContacts.Value.Count} email contact{(emailContacts.Value.Count == 1 ? "" : "s")}", false);

                        // The returned result does not change success; only an exception makes the
                        // reset report false.
                        await DeleteContacts(emailContacts.Value);

                        // The next link may arrive in AdditionalData under "@odata.nextLink" or in
                        // the NextLink property; either one starts another pass.
                        if (emailContacts != null && emailContacts.AdditionalData != null && emailContacts.AdditionalData.ContainsKey("@odata.nextLink"))
                        {
                            Logging.WriteLine("More email contacts to remove.");
                            nextLink = emailContacts.AdditionalData["@odata.nextLink"].ToString();
                        }
                        else if (!string.IsNullOrWhiteSpace(emailContacts.NextLink))
                        {
                            Logging.WriteLine("More email contacts to remove from the next page.");
                            nextLink = emailContacts.NextLink;
                        }
                        else
                        {
                            nextLink = null;
                        }
                    }
                    else
                    {
                        // An empty or null page ends the loop even if earlier passes found more.
                        nextLink = null;
                    }

                    emailContacts = null;
                }
                while (!string.IsNullOrWhiteSpace(nextLink));

                success = true;
            }
            catch (Exception ex)
            {
                Logging.Failed();
                Logging.WriteLine(ex);
                Logging.WriteLine("ERROR While Syncing MSGraph Contacts!");

                success = false;
            }

            return success;
        }

        /// <summary>
        /// Sends one page of mailbox contacts as delete requests in batches of four, keyed by
        /// mailbox contact id. Returns true only when every delete succeeded.
        /// </summary>
        private async Task<bool> DeleteContacts(IUserContactsCollectionPage emailContacts)
        {
            // new service cannot delete an entire contacts folder
            // must delete the contents

            var success = false;
            // Despite its name, this list collects the mailbox ids whose delete failed or was
            // dropped with a discarded batch.
            var incSuccess = new List<string>();

            var retryWaitTime = 0;

            var batchRequest = new BatchRequest();

            foreach (var c in emailContacts)
            {
                try
                {
                    // Each step is keyed by the mailbox id, which the delete response handler uses
                    // to remove the matching link record.
                    batchRequest.requests.Add(apiMSGraph.NewBatchStep_DeleteContact(c.Id, c));
                    if (batchRequest.requests.Count == 4)
                    {
                        // add to batch and submit
                        var batchResp = await apiMSGraph.SendToBatchAPI(batchRequest);
                        var batchSuccess = ProcessBatchDeleteResponse(batchResp, out List<string> errorIds, out int batchRetryWaitTime);
                        if (!batchSuccess)
                        {
                            if (errorIds.Count > 0) incSuccess.AddRange(errorIds);

                            // might be increasing the batch size too quickly and needing to wait for the next time slot
                            if (batchRetryWaitTime > retryWaitTime) retryWaitTime = batchRetryWaitTime;
                        }

                        // start a new batch request
                        batchRequest = new BatchRequest();
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteLine($"ERROR [{c.DisplayName}] from [{c.CompanyName}]: Exception [{ex.GetType()}]:[{ex.Message}]");

                    // As in the upload methods, the failing id and every other queued id are
                    // recorded as failed, and the batch is discarded unsent.
                    incSuccess.Add(c.Id);

                    // reset processing request
                    if (batchRequest.requests.Count > 0)
                    {
                        foreach (var req in batchRequest.requests)
                        {
                            var failed = false;
                            if (!failed)
                            {
                                if (req.id != c.Id)
                                {
                                    failed = true;
                                }
                            }

                            if (failed)
                            {
                                incSuccess.Add(req.id);
                            }
                        }

                        // start a new batch request
                        batchRequest = new BatchRequest();
                    }
                }
            }

            // Up to three deletes can remain here after the loop.
            if (batchRequest.requests.Count > 0)
            {
                // add any remaining to the batch and submit
                var batchResp = await apiMSGraph.SendToBatchAPI(batchRequest);
                var batchSuccess = ProcessBatchDeleteResponse(batchResp, out List<string> errorIds, out int batchRetryWaitTime);
                if (!batchSuccess)
                {
                    if (errorIds.Count > 0) incSuccess.AddRange(errorIds);

                    // might be increasing the batch size too quickly and needing to wait for the next time slot
                    if (batchRetryWaitTime > retryWaitTime) retryWaitTime = batchRetryWaitTime;
                }
            }

            success = incSuccess.Count == 0;

            return success;
        }

        /// <summary>
        /// Moves a last-run time back by a positive number of minutes. For example, 10:00 with 15
        /// gives 09:45. A null, zero or negative count, or a null time, returns the time unchanged.
        /// </summary>
        private DateTimeOffset? GetLastRun(DateTimeOffset? lastRunDateTime, int? backDateMinutes)
        {
            return ((lastRunDateTime.HasValue && backDateMinutes.HasValue) && (backDateMinutes.Value > 0)) ? lastRunDateTime.Value.AddMinutes(-1 * backDateMinutes.Value) : lastRunDateTime;
        }
    }
}
