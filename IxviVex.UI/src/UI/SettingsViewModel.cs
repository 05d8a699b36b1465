/*
 * Holds the settings edited in the settings window as bindable properties: Act connection details,
 * the Exchange or Gmail authentication choice, which mail folders and message parts to sync,
 * history and category text, back-dating windows and the scheduled task name. Each setter ignores
 * a value equal to the stored one; otherwise it stores the value and raises OnPropertyChanged from
 * BaseViewModel under the public property name. Several setters also raise notifications for the
 * computed properties that read them, so bound visibility, button labels and schedule status
 * refresh without being set themselves. ScheduleTaskText looks up a task by name through
 * ScheduledTask every time it is read and turns its state into status text.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace IxviVex.UI
{
    /// <summary>
    /// Two-way binding target for the settings screen; the computed members showBasicAuth,
    /// showOAuth, masterAccountButtonLabel and ScheduleTaskText have no setters and are refreshed
    /// only by notifications raised from the setters they depend on.
    /// </summary>
    public class SettingsViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Nothing here sets a starting value, so strings, arrays, collections and the int? fields
        /// start null and bools start false until a caller assigns them.
        /// </summary>
        private bool _useActSdk;
        private bool _useActApi;
        private string _actWebApiUrl;
        private string _actDatabaseName;
        private string _actDatabaseHost;
        private string _actUsername;
        private string _actPassword;
        private string _sqlConnection;
        private bool _useBasicAuth;
        private bool _useOAuth;
        private bool _useGmail;
        private string _ewsUrl;
        private string _exchangeVersion;
        private UserCredentials _masterAccount;
        private bool _processReceived;
        private bool _processSent;
        private bool _processSubfolders;
        private bool _attachToActUsers;
        private string[] _emailFolders;
        private bool _attachEmailMessages;
        private bool _includeAttachments;
        private bool _noAttachments;
        private bool _plainTextDetails;
        private bool _htmlDetails;
        private bool _subjectOnly;
        private bool _subjectAndBody;
        private string _emailSentHistory;
        private string _emailReceivedHistory;
        private bool _checkForCategories;
        private string _inActCategory;
        private string _notInActCategory;
        private string _emailFields;
        private string _ignoreDomains;
        /// <summary>
        /// Null means no value is held; the setters treat null and 0 as different values, so
        /// changing one to the other raises a notification.
        /// </summary>
        private int? _backDateMinutes;
        private int? _backDateFirstRunDays;
        private string _subjectIdentifierStart;
        private string _subjectIdentifierEnd;
        private bool _ignoreNotInActMessages;
        private bool _inboxAsSentItems;
        private string _supportEmail;
        private string _scheduledTaskName;
        /// <summary>
        /// Collections are replaced as whole instances through their setters; changes to their
        /// items are reported only by ObservableCollection's own CollectionChanged event.
        /// </summary>
        private ObservableCollection<UserCredentials> _users;
        private ObservableCollection<FieldMapViewModel> _fieldMap;
       
        public bool useActSdk
        {
            get => _useActSdk;
            set
            {
                // Returning early on an equal value stops a binding that writes back the same
                // value from raising a redundant PropertyChanged; every setter in this class
                // follows the same compare, store, notify order.
                if (_useActSdk == value)
                    return;

                _useActSdk = value;
                OnPropertyChanged(nameof(useActSdk));
            }
        }
        
        public bool useActApi
        {
            get => _useActApi;
            set
            {
                if (_useActApi == value)
                    return;

                _useActApi = value;
                OnPropertyChanged(nameof(useActApi));
            }
        }

        public string actWebApiUrl
        {
            get => _actWebApiUrl;
            set {
                // Static string.Equals with two arguments compares ordinally and case-sensitively
                // and accepts nulls: two nulls are equal, but null and "" are not, so clearing a
                // text box that held null still notifies.
                if (string.Equals(_actWebApiUrl, value))
                    return;

                _actWebApiUrl = value;
                OnPropertyChanged(nameof(actWebApiUrl));
            }
        }

        public string actDatabaseName
        {
            get => _actDatabaseName;
            set {
                if (string.Equals(_actDatabaseName, value))
                    return;

                _actDatabaseName = value;
                OnPropertyChanged(nameof(actDatabaseName));
                // ScheduleTaskText derives its default task name from the database name, so it is
                // re-read here. The default is only applied while ScheduledTaskName is blank:
                // setting "Sales" and then "North" leaves the task name as "IxviVex - Sales".
                OnPropertyChanged(nameof(ScheduleTaskText));
            }
        }

        public string actDatabaseHost
        {
            get => _actDatabaseHost;
            set
            {
                if (string.Equals(_actDatabaseHost, value))
                    return;

                _actDatabaseHost = value;
                OnPropertyChanged(nameof(actDatabaseHost));
            }
        }

        public string actUsername
        {
            get => _actUsername;
            set
            {
                if (string.Equals(_actUsername, value))
                    return;

                _actUsername = value;
                OnPropertyChanged(nameof(actUsername));
            }
        }

        public string actPassword
        {
            get => _actPassword;
            set {
                if (string.Equals(_actPassword, value))
                    return;

                _actPassword = value;
                OnPropertyChanged(nameof(actPassword));
            }
        }

        public string sqlConnection
        {
            get => _sqlConnection;
            set
            {
                if (string.Equals(_sqlConnection, value))
                    return;

                _sqlConnection = value;
                OnPropertyChanged(nameof(sqlConnection));
            }
        }

        public bool useBasicAuth
        {
            get => _useBasicAuth;
            set
            {
                if (_useBasicAuth == value)
                    return;

                _useBasicAuth = value;
                OnPropertyChanged(nameof(useBasicAuth));
                // showBasicAuth and masterAccountButtonLabel are both computed from this flag, so
                // each is notified here or the bound controls would keep the old value.
                OnPropertyChanged(nameof(showBasicAuth));
                OnPropertyChanged(nameof(masterAccountButtonLabel));
            }
        }
        
        public bool useOAuth
        {
            get => _useOAuth;
            set
            {
                if (_useOAuth == value)
                    return;

                _useOAuth = value;
                OnPropertyChanged(nameof(useOAuth));
                // showOAuth depends on this flag and on useGmail, so both setters notify it.
                OnPropertyChanged(nameof(showOAuth));
            }
        }

        public bool useGmail
        {
            get => _useGmail;
            set
            {
                if (_useGmail == value)
                    return;

                _useGmail = value;
                OnPropertyChanged(nameof(useGmail));
                OnPropertyChanged(nameof(showOAuth));
            }
        }
        /// <summary>
        /// Collapsed, unlike Hidden, also removes the element from WPF layout, so the basic-auth
        /// controls take up no space when the flag is off.
        /// </summary>
        public Visibility showBasicAuth => useBasicAuth ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Visible when either flag is set: useOAuth false with useGmail true still shows the OAuth
        /// section; only both false collapse it.
        /// </summary>
        public Visibility showOAuth => (useOAuth || useGmail) ? Visibility.Visible : Visibility.Collapsed;

        public string ewsUrl
        {
            get => _ewsUrl;
            set {
                // The explicit Ordinal argument gives the same comparison as the two-argument
                // string.Equals used by other setters.
                if (string.Equals(this._ewsUrl, value, StringComparison.Ordinal))
                    return;
                this._ewsUrl = value;
                OnPropertyChanged(nameof(ewsUrl));
            }
        }

        public string exchangeVersion
        {
            get => _exchangeVersion;
            set {
                if (string.Equals(_exchangeVersion, value))
                    return;

                _exchangeVersion = value;
                OnPropertyChanged(nameof(exchangeVersion));
            }
        }
            
        public UserCredentials masterAccount
        {
            get => _masterAccount;
            set {
                // Static object.Equals treats two nulls as equal and otherwise calls the stored
                // instance's Equals, so equality follows whatever UserCredentials defines.
                if (object.Equals(_masterAccount, value))
                    return;

                _masterAccount = value;
                OnPropertyChanged(nameof(masterAccount));
                // The button label reads masterAccount, so it is re-evaluated when the account is
                // replaced.
                OnPropertyChanged(nameof(masterAccountButtonLabel));
            }
        }

        public string masterAccountButtonLabel
        {
            // Three outcomes: basic auth off gives "Not Applicable" whatever the account; basic
            // auth on with no account gives "Setup Master Account"; basic auth on with an account
            // gives that account's authoriseLabel.
            get => useBasicAuth ? (masterAccount == null ? "Setup Master Account" : masterAccount.authoriseLabel) : "Not Applicable";
        }
        
        public bool processReceived                                             // Sync Received
        {
            get => _processReceived;
            set {
                if (_processReceived == value)
                    return;

                _processReceived = value;
                OnPropertyChanged( nameof(processReceived) );
            }
        }
      
        public bool processSent                                                 // Sync Sent
        {
            get => _processSent;
            set {
                if (_processSent == value)
                    return;

                _processSent = value;
                OnPropertyChanged( nameof(processSent) );
            }
        }

        public bool processSubfolders
        {
            get => _processSubfolders;
            set {
                if (_processSubfolders == value)
                    return;

                _processSubfolders = value;
                OnPropertyChanged(nameof(processSubfolders));
            }
        }
        public bool attachToActUsers                                                  // Act User Attachments
        {
            get => _attachToActUsers;
            set {
                if (_attachToActUsers == value)
                    return;

                _attachToActUsers = value;
                OnPropertyChanged( nameof(attachToActUsers) );
            }
        }

        public string[] emailFolders
        {
            get => _emailFolders;
            set {
                // Arrays do not override Equals, so this is a reference check: assigning a new
                // array with the same folder names still notifies, while editing the current array
                // in place raises nothing.
                if (object.Equals(emailFolders, value))
                    return;

                _emailFolders = value;
                OnPropertyChanged(nameof(emailFolders));
            }
        }

        /// <summary>
        /// The public name differs from its backing field, and the notification uses the public
        /// name, which is the one bindings listen for.
        /// </summary>
        public bool attachEmail
        {
            get => _attachEmailMessages;
            set
            {
                if (_attachEmailMessages == value)
                    return;

                _attachEmailMessages = value;
                OnPropertyChanged(nameof(attachEmail));
            }
        }

        /// <summary>
        /// This flag and noAttachments are stored separately; setting one does not change the other
        /// in this class.
        /// </summary>
        public bool includeAttachments
        {
            get => _includeAttachments;
            set {
                if (_includeAttachments == value)
                    return;

                _includeAttachments = value;
                OnPropertyChanged(nameof(includeAttachments));
            }
        }

        public bool noAttachments
        {
            get => _noAttachments;
            set
            {
                if (_noAttachments == value)
                    return;
                _noAttachments = value;

                OnPropertyChanged(nameof(noAttachments));
            }
        }

        /// <summary>
        /// Like subjectOnly and subjectAndBody below, this flag and htmlDetails are independent
        /// bools here; nothing in the setters keeps them mutually exclusive.
        /// </summary>
        public bool plainTextDetails
        {
            get => _plainTextDetails;
            set
            {
                if (_plainTextDetails == value)
                    return;

                _plainTextDetails = value;
                OnPropertyChanged(nameof(plainTextDetails));
            }
        }
        public bool htmlDetails
        {
            get => _htmlDetails;
            set {
                if (_htmlDetails == value)
                    return;

                _htmlDetails = value;
                OnPropertyChanged(nameof(htmlDetails));
            }
        }
        public bool subjectOnly
        {
            get => _subjectOnly;
            set {
                if (_subjectOnly == value)
                    return;

                _subjectOnly = value;
                OnPropertyChanged(nameof(subjectOnly));
            }
        }

        public bool subjectAndBody
        {
            get => _subjectAndBody;
            set {
                if (_subjectAndBody == value)
                    return;

                _subjectAndBody = value;
                OnPropertyChanged(nameof(subjectAndBody));
            }
        }

        public string emailSentHistory
        {
            get => _emailSentHistory;
            set {
                if (string.Equals(_emailSentHistory, value, StringComparison.Ordinal))
                    return;

                _emailSentHistory = value;
                OnPropertyChanged(nameof(emailSentHistory));
            }
        }

        public string emailReceivedHistory
        {
            get => _emailReceivedHistory;
            set {
                // The == operator on strings compares values, matching the ordinal comparisons
                // used by the neighbouring setters.
                if (_emailReceivedHistory == value)
                    return;
                _emailReceivedHistory = value;
                OnPropertyChanged(nameof(emailReceivedHistory));
            }
        }

        /// <summary>
        /// Exposed as checkCategories over the _checkForCategories field; notifications use the
        /// public name.
        /// </summary>
        public bool checkCategories
        {
            get => _checkForCategories;
            set
            {
                if (_checkForCategories == value)
                    return;
                _checkForCategories = value;
                OnPropertyChanged(nameof(checkCategories));
            }
        }

        public string inActCategory
        {
            get => _inActCategory;
            set
            {
                if (_inActCategory == value)
                    return;
                _inActCategory = value;
                OnPropertyChanged(nameof(inActCategory));
            }
        }

        public string notInActCategory
        {
            get => _notInActCategory;
            set {
                if (string.Equals(_notInActCategory, value, StringComparison.Ordinal))
                    return;

                _notInActCategory = value;
                OnPropertyChanged(nameof(notInActCategory));
            }
        }

        public string emailFields
        {
            get => _emailFields;
            set {
                if (string.Equals(_emailFields, value, StringComparison.Ordinal))
                    return;

                _emailFields = value;
                OnPropertyChanged(nameof(emailFields));
            }
        }

        public string ignoreDomains
        {
            get => _ignoreDomains;
            set {
                if (string.Equals(_ignoreDomains, value, StringComparison.Ordinal))
                    return;

                _ignoreDomains = value;
                OnPropertyChanged(nameof(ignoreDomains));
            }
        }

        public int? backDateMinutes
        {
            get => _backDateMinutes;
            set {
                // int.Equals with two arguments resolves to the static object.Equals, so both
                // nullables are boxed: null and null are equal, 15 and 15 are equal, and null
                // against 0 is not.
                if (int.Equals(_backDateMinutes, value))
                    return;

                _backDateMinutes = value;
                OnPropertyChanged(nameof(backDateMinutes));
            }
        }

        public int? backDateFirstRunDays
        {
            get => _backDateFirstRunDays;
            set {
                if (int.Equals(_backDateFirstRunDays, value))
                    return;

                _backDateFirstRunDays = value;
                OnPropertyChanged(nameof(backDateFirstRunDays));
            }
        }

        public string subjectIdentifierStart
        {
            get => _subjectIdentifierStart;
            set {
                if (string.Equals(_subjectIdentifierStart, value, StringComparison.Ordinal))
                    return;
                _subjectIdentifierStart = value;

                OnPropertyChanged(nameof(subjectIdentifierStart));
            }
        }

        public string subjectIdentifierEnd
        {
            get => _subjectIdentifierEnd;
            set {
                if (string.Equals(_subjectIdentifierEnd, value, StringComparison.Ordinal))
                    return;

                _subjectIdentifierEnd = value;
                OnPropertyChanged(nameof(subjectIdentifierEnd));
            }
        }

        public bool ignoreNotInActMessages
        {
            get => _ignoreNotInActMessages;
            set {
                if (_ignoreNotInActMessages == value)
                    return;

                _ignoreNotInActMessages = value;
                OnPropertyChanged(nameof(ignoreNotInActMessages));
            }
        }

        public bool inboxAsSentItems
        {
            get => _inboxAsSentItems;
            set
            {
                if (_inboxAsSentItems == value)
                    return;
                _inboxAsSentItems = value;
                OnPropertyChanged(nameof(inboxAsSentItems));
            }
        }

        public string supportEmail
        {
            get => _supportEmail;
            set {
                if (string.Equals(_supportEmail, value, StringComparison.Ordinal))
                    return;

                _supportEmail = value;
                OnPropertyChanged(nameof(supportEmail));
            }
        }

        public string ScheduledTaskName
        {
            get => _scheduledTaskName;
            set
            {
                // Any change here also notifies ScheduleTaskText, because the status lookup is
                // keyed by this name.
                if (string.Equals(_scheduledTaskName, value))
                    return;
                _scheduledTaskName = value;
                OnPropertyChanged(nameof(ScheduledTaskName));
                OnPropertyChanged(nameof(ScheduleTaskText));
            }
        }

        /// <summary>
        /// Status text for the scheduled sync task. Reading it can assign ScheduledTaskName, so
        /// this getter has a side effect. When a database name is known and no task name has been
        /// set, the name defaults to "IxviVex - " plus the database name; for example, database
        /// "Sales" gives "IxviVex - Sales".
        /// </summary>
        public string ScheduleTaskText
        {
            // Nothing is cached; the task lookup is repeated on every read, so each notification
            // for ScheduleTaskText queries the scheduler again.
            get
            {
                string ScheduleText;

                if (!string.IsNullOrWhiteSpace(actDatabaseName) && string.IsNullOrWhiteSpace(ScheduledTaskName))
                {
                    // Assigning through the property setter raises ScheduledTaskName and
                    // ScheduleTaskText notifications while this getter is still running. A re-read
                    // triggered by them finds the name no longer blank, so the default is applied
                    // only once and the notifications do not repeat.
                    ScheduledTaskName = $"IxviVex - {actDatabaseName}";
                }

                // A blank name is reported as not scheduled without any lookup; this happens only
                // when both the task name and the database name are blank or whitespace.
                if (string.IsNullOrWhiteSpace(ScheduledTaskName))
                {
                    ScheduleText = "Not Scheduled";
                } else
                {
                    // The result is tested with HasValue and Value, so the lookup returns a
                    // nullable TaskState; no value is reported as not scheduled.
                    var myTask = ScheduledTask.GetScheduledTask(ScheduledTaskName);

                    //Check if scheduled or not
                    if (myTask.HasValue)
                    {
                        var state = myTask.Value;

                        //Check status too
                        switch (state)
                        {
                            // Ready and Running both show as plainly scheduled; Queued and Unknown
                            // say the task exists but its status is uncertain.
                            case Microsoft.Win32.TaskScheduler.TaskState.Ready:
                            case Microsoft.Win32.TaskScheduler.TaskState.Running:
                                ScheduleText = "Scheduled";
                                break;
                            case Microsoft.Win32.TaskScheduler.TaskState.Queued:
                            case Microsoft.Win32.TaskScheduler.TaskState.Unknown:
                                ScheduleText = "Scheduled: Status Unknown";
                                break;
                            // Any other TaskState, for example a disabled task, is shown as
                            // present but not active.
                            default:
                                ScheduleText = "Scheduled: Not Active";
                                break;
                        }
                    }
                    else
                    {
                        ScheduleText = "Not Scheduled";
                    }
                }
                return ScheduleText;
            }
        }

        public ObservableCollection<UserCredentials> users
        {
            get => _users;
            set {
                // Reference check: assigning the same collection instance again raises nothing,
                // while a different instance notifies even if it has the same items.
                if (object.Equals(users, value))
                    return;

                _users = value;
                OnPropertyChanged(nameof(users));
            }
        }

        public ObservableCollection<FieldMapViewModel> fieldMap
        {
            get => _fieldMap;
            set {
                if (object.Equals(fieldMap, value))
                    return;

                _fieldMap = value;
                OnPropertyChanged(nameof(fieldMap));
            }
        }
        

        #region IDisposable Support    
        /// <summary>
        /// Satisfies IDisposable; the class holds nothing it releases here, so calling Dispose has
        /// no effect and can be repeated.
        /// </summary>
        public void Dispose() { }
        #endregion
    }
} // Namespace IxviVex.UI
