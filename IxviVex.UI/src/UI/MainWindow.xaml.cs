/*
 * Edits a settings file for contact sync through a WPF window. The constructor loads the file, or
 * builds defaults with the default field map, and copies it into a SettingsViewModel that becomes
 * the DataContext; the two passwords are put into PasswordBoxes by hand. SaveSettings copies the
 * view model, the mailbox grid rows and the password boxes back onto the same settings object and
 * writes it to the same file, either from the Save button or from a prompt on close when changes
 * are pending. Other handlers test the Act connection or web API, create the custom entity the
 * sync reads, get or clear Office 365 tokens through the shared MSAL client, and create, start or
 * stop a scheduled task.
 */
using Act.Shared.Collections;
using IxviVex;
using EmailSync_UI;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static IxviVex.ContactSyncSettings;

namespace IxviVex.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// View model bound as the DataContext. Several handlers reassign it from DataContext
        /// before use, so it and DataContext refer to the same object after construction.
        /// </summary>
        SettingsViewModel s;

        /// <summary>
        /// Settings object read from the file at startup and written back by SaveSettings. Save
        /// assigns its fields in place, so any field the form does not set keeps the value it was
        /// loaded with.
        /// </summary>
        ContactSyncSettings loadedSettings;

        /// <summary>
        /// Shared MSAL public client. Its token cache is what GetAccountsAsync reads when a mailbox
        /// is authorised or cleared.
        /// </summary>
        IPublicClientApplication app = EmailSync_UI.App.PublicClientApp;

        /// <summary>
        /// The same path is used for the load at startup and for every save.
        /// </summary>
        string settingsFilename = IxviVex.Resources.ServerSettingsFilename;

        public MainWindow()
        {
            try
            {
                InitializeComponent();

                // Plain strings. SaveSettings stores cmbExVerson.Text, so the saved version is
                // whatever text the box holds, usually one of these.
                cmbExVerson.Items.Add("V2013_SP1");
                cmbExVerson.Items.Add("V2015_SP1");
                cmbExVerson.Items.Add("V2016");
                cmbExVerson.Items.Add("V2019");

                s = new SettingsViewModel();
                // With no file yet, defaults are built and the default field map is filled in. The
                // field map grid then starts populated rather than empty.
                if (File.Exists(settingsFilename))
                    loadedSettings = ContactSyncSettings.Load(settingsFilename);
                else
                {
                    loadedSettings = new ContactSyncSettings();
                    loadedSettings.fieldMap = ContactSyncSettings.DefaultFieldMap();
                }

                // The view model copy below reads fields of masterAccount directly, so a file
                // saved without a master account would otherwise throw here.
                if (loadedSettings.masterAccount == null)
                    loadedSettings.masterAccount = new ContactSync_UserCredentials();

                // Each pair of opposite options is set from one stored flag. For example, useOAuth
                // false gives useBasicAuth true and useOAuth false, so exactly one of the two
                // starts selected. The same holds for the Act SDK and web API pair.
                s = new SettingsViewModel()
                {
                    ewsUrl = loadedSettings.ewsUrl,
                    exchangeVersion = loadedSettings.exchangeVersion,
                    useBasicAuth = !loadedSettings.useOAuth,
                    useOAuth = loadedSettings.useOAuth,
                    useGmail = loadedSettings.useGmail,
                    useActApi = loadedSettings.useActWebApi,
                    useActSdk = !loadedSettings.useActWebApi,
                    actWebApiUrl = loadedSettings.actWebApiUrl,
                    masterAccount = new UserCredentials()
                    {
                        accessToken = loadedSettings.masterAccount.accessToken,
                        date = loadedSettings.masterAccount.date,
                        emailAddress = loadedSettings.masterAccount.emailAccount,
                        emailPassword = loadedSettings.masterAccount.emailPassword,
                    },
                    actDatabaseHost = loadedSettings.actHost,
                    actDatabaseName = loadedSettings.actDatabase,
                    actPassword = loadedSettings.actPassword,
                    actUsername = loadedSettings.actUsername,
                    sqlConnection = loadedSettings.sqlConnection,
                    backDateMinutes = loadedSettings.backDateMinutes,
                    backDateFirstRunDays = loadedSettings.backDateFirstRunDays,
                    ScheduledTaskName = loadedSettings.ScheduledTaskName,
                    supportEmail = loadedSettings.supportEmail,
                    users = new ObservableCollection<UserCredentials>(),
                    fieldMap = new ObservableCollection<FieldMapViewModel>()
                };

                // A null or empty credential list leaves s.users as the empty collection created
                // above.
                if (loadedSettings.userCredentials != null && loadedSettings.userCredentials.Count > 0)
                {
                    foreach (ContactSync_UserCredentials c in loadedSettings.userCredentials)
                    {
                        // lastRun is shown as local time text, or null when absent. SaveSettings
                        // parses this text back with DateTimeOffset.TryParse. The direction enum
                        // is shown as its name and parsed back with Enum.TryParse.
                        s.users.Add(new UserCredentials()
                        {
                            actUsername = c.actUsername,
                            serverUsername = c.emailAccount,
                            emailAddress = c.emailAddress,
                            accessToken = c.accessToken,
                            registrationToken = c.registrationToken,
                            useDefaultCredentials = c.useDefaultCredentials,
                            date = c.lastRun.HasValue ? c.lastRun.Value.LocalDateTime.ToString() : null,
                            emailPassword = c.emailPassword,
                            syncGroup = c.SyncGroupName,
                            clearEmailContact = c.InitialiseEmailContacts,
                            syncEmailContact = c.SyncEmailContacts,
                            lastActDbSyncDate = c.lastActDbSyncDate,
                            syncDirection = c.direction.ToString()

                        });
                    }


                }

                // Settings loaded from a file with no field map leave the grid empty. Only a
                // missing file gets the default map.
                if (loadedSettings.fieldMap != null && loadedSettings.fieldMap.Count > 0)
                {
                    foreach (ContactSync_FieldMap c in loadedSettings.fieldMap)
                    {
                        s.fieldMap.Add(new FieldMapViewModel()
                        {
                            actField = c.actFieldname,
                            emailField = c.emailFieldname,
                            fixedValue = c.setValue,
                        });
                    }
                }

                // PasswordBox.Password is not a dependency property and cannot be bound, so both
                // password boxes are filled here and read back directly in SaveSettings.
                this.DataContext = s;
                pwdActPassword.Password = s.actPassword;
                pwdMasterPassword.Password = s.masterAccount != null ? s.masterAccount.emailPassword : "";

                dgUsers.IsVisibleChanged += DgUsers_IsVisibleChanged;

                ((SettingsViewModel)this.DataContext).hasChanges = false;

                // Handlers are attached last, so a failure earlier in the constructor leaves the
                // window without the save-on-close prompt.
                this.Closed += MainWindow_Closed;
                this.Loaded += MainWindow_Loaded;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DgUsers_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Closed fires after the window has gone, so closing cannot be cancelled. The user can
        /// only choose Yes to save quietly or No to discard the edits.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            //save changes if there are any to save.

            if (((SettingsViewModel)this.DataContext).hasChanges)
            {
                var result = MessageBox.Show("There are unsaved changes.\r\n\r\nWould you like to save the changes before closing?", "ContactSync", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) SaveSettings(displayPrompt: false);
            }

        }

        /// <summary>
        /// Copies each mailbox grid row's password from the PasswordBox named "pwd" inside the
        /// password column's cell template. GetCellContent returns null for rows whose cells are
        /// not generated, and those rows keep their stored password.
        /// </summary>
        private void SaveMailBoxPasswords()
        {
            if (dgUsers.Items.Count > 0)
            {
                foreach (var userCredentialItem in dgUsers.Items)
                {
                    if (userCredentialItem is UserCredentials)
                    {
                        UserCredentials userCredential = userCredentialItem as UserCredentials;

                        ContentPresenter cp = colPassword.GetCellContent(userCredentialItem) as ContentPresenter;

                        if (cp != null)
                        {
                            PasswordBox pwd = cp.ContentTemplate.FindName("pwd", cp) as PasswordBox;

                            if (pwd != null)
                            {
                                userCredential.emailPassword = pwd.Password;
                            }

                        }
                    }
                }

            }

        }

        /// <summary>
        /// A mailbox's PasswordBox is filled from its row when shown, and each edit goes back to
        /// the row, so the password is saved with the row.
        /// </summary>
        private void MailboxPassword_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded runs each time the cell's template is created, so a row scrolled back into
            // view shows its stored password again.
            PasswordBox pwd = (PasswordBox)sender;
            pwd.Password = (pwd.DataContext as UserCredentials)?.emailPassword ?? "";
        }

        private void MailboxPassword_Changed(object sender, RoutedEventArgs e)
        {
            PasswordBox pwd = (PasswordBox)sender;
            if (pwd.DataContext is UserCredentials row)
                row.emailPassword = pwd.Password;
        }

        /// <summary>
        /// Each item is followed by the delimiter and a space, including the last one. For example,
        /// ["a","b"] with ',' gives "a, b, ", and a null or empty array gives "".
        /// </summary>
        string ArrayToString(string[] list, char delimiter)
        {
            StringBuilder sb = new StringBuilder();

            if (list != null && list.Length > 0)
            {
                foreach (string s in list)
                {
                    sb.Append(s).Append(delimiter).Append(" ");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits on the delimiter, drops blank pieces and trims the rest. For example, "a, b, "
        /// with ',' gives ["a","b"], which reverses ArrayToString. A null or empty string gives an
        /// empty array.
        /// </summary>
        string[] StringToArray(string s, char delimiter)
        {
            List<string> ss = new List<string>();

            if (!string.IsNullOrEmpty(s))
            {
                string[] interest = s.Split(new char[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string sss in interest)
                {
                    if (!string.IsNullOrWhiteSpace(sss))
                        ss.Add(sss.Trim());
                }
            }


            return ss.ToArray();
        }

        /// <summary>
        /// Opens an Act session from the typed values, reports the logged-on user and logs off
        /// again. Any failure's message is shown in the results box instead.
        /// </summary>
        private void ConnectToAct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ActLibrary act = new ActLibrary(txtDBName.Text, txtDBHost.Text, txtActUsername.Text, pwdActPassword.Password, false);

                txtResults.Text = $"Connected to {txtDBName.Text} as {act.actfwk.CurrentUser.UserLogOn}.";

                act.actfwk.LogOff();
            }
            catch (Exception ex)
            {
                txtResults.Text = ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds a folder list: "Inbox" and "SENT" are added first when selected. Any current
        /// entry matching Inbox, SENT or ARCHIVE in any case is dropped, and other entries follow
        /// in their original order. For example, received true, sent false and
        /// ["Inbox","Drafts","archive"] give ["Inbox","Drafts"].
        /// </summary>
        private string[] GetRootFolders(bool received, bool sent, string[] currentFolders)
        {
            List<string> selection = new List<string>();

            if (received)
            {
                selection.Add("Inbox");
            }

            if (sent)
            {
                selection.Add("SENT");
            }

            if (currentFolders != null)
            {
                foreach (string c in currentFolders)
                {
                    if (!(c.Equals("Inbox", StringComparison.CurrentCultureIgnoreCase)
                        || c.Equals("SENT", StringComparison.CurrentCultureIgnoreCase)
                        || c.Equals("ARCHIVE", StringComparison.CurrentCultureIgnoreCase))
                        )
                        selection.Add(c);

                }

            }



            return selection.ToArray();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings(true);
        }

        /// <summary>
        /// Copies the form onto loadedSettings and writes it to settingsFilename. Master account
        /// and Act passwords are read from their PasswordBoxes, since those values are not bound.
        /// displayPrompt false is used on close, so no extra message box appears after the save
        /// question.
        /// </summary>
        private void SaveSettings(bool displayPrompt = true)
        {
            if (loadedSettings == null)
                loadedSettings = new ContactSyncSettings();

            s = this.DataContext as SettingsViewModel;

            loadedSettings.ewsUrl = s.ewsUrl;
            // Taken from the combo's text, not from the view model's exchangeVersion.
            loadedSettings.exchangeVersion = cmbExVerson.Text;
            loadedSettings.useOAuth = s.useOAuth;
            loadedSettings.useGmail = s.useGmail;
            loadedSettings.useActWebApi = s.useActApi;
            loadedSettings.actWebApiUrl = s.actWebApiUrl;

            // The master account is rebuilt on each save, so only these five values carry over
            // from the form.
            loadedSettings.masterAccount = new ContactSync_UserCredentials()
            {
                accessToken = ((UserCredentials)s.masterAccount).accessToken,
                date = s.masterAccount.date,
                emailAccount = s.masterAccount.emailAddress,
                emailPassword = pwdMasterPassword.Password,
                actUsername = ((UserCredentials)s.masterAccount).actUsername,

            };

            loadedSettings.actDatabase = s.actDatabaseName;
            loadedSettings.actHost = s.actDatabaseHost;
            loadedSettings.actUsername = s.actUsername;
            loadedSettings.actPassword = pwdActPassword.Password;
            loadedSettings.sqlConnection = s.sqlConnection;
            loadedSettings.supportEmail = s.supportEmail;

            loadedSettings.backDateMinutes = s.backDateMinutes;
            loadedSettings.backDateFirstRunDays = s.backDateFirstRunDays;
            // The mailbox list is replaced entirely from the grid rows below, so a deleted row is
            // not saved.
            loadedSettings.userCredentials = new List<ContactSync_UserCredentials>();
            loadedSettings.ScheduledTaskName = s.ScheduledTaskName;

            // Rows are read from the grid's Items rather than s.users. The type test skips entries
            // that are not mailboxes, such as the DataGrid's new-row placeholder.
            if (dgUsers.Items.Count > 0)
            {
                foreach (var u in dgUsers.Items)
                {
                    if (u is UserCredentials)
                    {
                        UserCredentials uc = u as UserCredentials;

                        DateTimeOffset? lastRun;

                        // A blank or unparsable Last Run becomes null. A mailbox loaded without a
                        // last run is shown blank, so it is saved without one.
                        if (string.IsNullOrWhiteSpace(uc.date))
                            lastRun = null;
                        else
                        {
                            // Parses the text produced by the constructor's
                            // LocalDateTime.ToString(), which carries no offset, so TryParse
                            // applies the machine's local offset.
                            bool parse = DateTimeOffset.TryParse(uc.date, out var lr);

                            if (parse)
                            {
                                lastRun = lr;
                            }
                            else
                            {
                                lastRun = null;
                            }
                        }

                        // A syncDirection text that does not parse as a SyncDirection is saved as
                        // twoWay.
                        loadedSettings.userCredentials.Add(new ContactSync_UserCredentials()
                        {
                            actUsername = uc.actUsername,
                            emailAccount = uc.serverUsername,
                            emailAddress = uc.emailAddress,
                            emailPassword = uc.emailPassword,
                            date = uc.date,
                            accessToken = uc.accessToken,
                            lastRun = lastRun,
                            registrationToken = uc.registrationToken,
                            useDefaultCredentials = uc.useDefaultCredentials,
                            SyncGroupName = uc.syncGroup,
                            InitialiseEmailContacts = uc.clearEmailContact,
                            SyncEmailContacts = uc.syncEmailContact,
                            lastActDbSyncDate = uc.lastActDbSyncDate,
                            direction = Enum.TryParse(uc.syncDirection, out SyncDirection d) ? d : SyncDirection.twoWay
                        });
                    }
                }

            }

            // The field map is rebuilt from the view model in its current order, replacing the
            // loaded list.
            loadedSettings.fieldMap = new List<ContactSync_FieldMap>();

            foreach (var f in s.fieldMap)
            {
                loadedSettings.fieldMap.Add(new ContactSync_FieldMap()
                {
                    actFieldname = f.actField,
                    emailFieldname = f.emailField,
                    setValue = f.fixedValue
                });

            }

            // hasChanges is cleared only after the file is written. If Save throws, changes stay
            // pending and the close prompt still appears.
            loadedSettings.Save(settingsFilename);

            if (displayPrompt)
            {
                System.Windows.MessageBox.Show("Settings saved.");
            }

            ((SettingsViewModel)this.DataContext).hasChanges = false;

        }

        private void AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the EWS URL with a fixed marker text instead of an address. The text is
            // stored as written when settings are saved.
            SettingsViewModel dc = (SettingsViewModel)this.DataContext;

            dc.ewsUrl = "<AUTODIECT>";
        }

        /// <summary>
        /// Builds the connection from the host and database text boxes with Windows authentication.
        /// For example, host "srv" and database "Db" give "Data Source=srv;Initial
        /// Catalog=Db;Integrated Security=True".
        /// </summary>
        private void DefaultSQL_Click(object sender, RoutedEventArgs e)
        {
            s = this.DataContext as SettingsViewModel;
            s.sqlConnection = string.Concat(@"Data Source=", txtDBHost.Text, @";Initial Catalog=", txtDBName.Text, @";Integrated Security=True");
        }

        private async void btnTestMasterAccount_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when OAuth or Gmail is selected. With basic authentication chosen, the
            // click does nothing.
            if (!((SettingsViewModel)this.DataContext).useBasicAuth)
            {
                try
                {
                    string emailAddress = ((UserCredentials)((SettingsViewModel)this.DataContext).masterAccount).emailAddress;
                    // The master account's current label is passed as the action, so a label of
                    // "Unauthorise" clears the cached sign-in instead of getting a token. A
                    // declined clear or any failure arrives as OperationCanceledException, caught
                    // below, which leaves the token and label unchanged.
                    string accessToken = await AuthoriseEmailAccount(emailAddress, ((UserCredentials)((SettingsViewModel)this.DataContext).masterAccount).authoriseLabel);
                    ((UserCredentials)((SettingsViewModel)this.DataContext).masterAccount).accessToken = accessToken;
                    // The label is read back after the new token, or null, has been stored on the
                    // master account.
                    btnTestMasterAccount.Content = ((UserCredentials)((SettingsViewModel)this.DataContext).masterAccount).authoriseLabel;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Works on the row of the clicked button.
        /// </summary>
        private async void RegisterAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A button outside a mailbox row gives null here. The next statement then throws,
                // and the error is shown by the catch below.
                UserCredentials selected = ((FrameworkElement)sender).DataContext as UserCredentials;

                // The stored registration token is decrypted only to show the current
                // registration. The product id is passed through unchanged.
                RegisterViewModel vm = new RegisterViewModel()
                {
                    emailAddress = selected.emailAddress,
                    currentRegistration = Token.DecryptToken(selected.registrationToken),
                    productId = "00000081-0000-0000-0000-0000000FF1CE"
                };

                RegisterForm rf = new RegisterForm(vm);

                bool? result = rf.ShowDialog();

                // ShowDialog returns true only when the form accepts. Cancel or close leaves the
                // row's token as it was.
                if (result == true)
                {
                    selected.registrationToken = rf.newRegistrationToken;
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Authorise365 handles its own errors, so this catch only sees failures that escape it.
        /// </summary>
        private async void AuthoriseEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Authorise365(sender);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The cached MSAL account is looked up by the row's Email Address. An "Unauthorise" button
        /// with a matching cached account removes it. Otherwise a silent token is tried first and
        /// an interactive sign-in follows.
        /// </summary>
        private async Task<bool> Authorise365(object sender)
        {
            bool result = false;

            try
            {
                // The row's mailbox comes from the clicked button's DataContext. A button with no
                // mailbox row leaves result false and returns false.
                UserCredentials mailbox = ((FrameworkElement)sender).DataContext as UserCredentials;

                if (mailbox != null)
                {
                    string emailAddress = mailbox.actUsername;
                    string emailAccount = mailbox.emailAddress;

                    AuthenticationResult authResult = null;
                    //Get existing accounts that have already signed into the app
                    IEnumerable<IAccount> accounts = (await app.GetAccountsAsync());

                    //Filter to see if any signed in for our email address
                    IAccount account = null;
                    // With a blank email address, account stays null. AcquireTokenSilent then
                    // raises MsalUiRequiredException and the flow goes straight to interactive
                    // sign-in.
                    if (!string.IsNullOrWhiteSpace(emailAccount))
                        account = accounts.FirstOrDefault(x => x.Username.Equals(emailAccount, StringComparison.CurrentCultureIgnoreCase));

                    // If no cached account matches, "Unauthorise" falls through to the sign-in
                    // path below.
                    if (((Button)sender).Content.ToString() == "Unauthorise" && account != null)
                    {
                        if (MessageBox.Show(string.Concat("This action will remove access in the device to \r\nthe mailbox account of ", emailAccount, ".\r\n\r\nDo you want to continue?"), "Mailbox Clear Login", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                        {
                            // Removing the account from the MSAL cache means the next authorise
                            // for this mailbox cannot get a token silently and needs a sign-in.
                            app.RemoveAsync(account).Wait();

                            mailbox.accessToken = null;
                            btnTestMasterAccount.Content = mailbox.authoriseLabel;

                            result = true;

                            return result;
                        }
                        else
                        {
                            result = false;
                            return result;
                        }


                    }

                    // Delegated scope for Exchange Web Services on Office 365. The same scope is
                    // requested silently and interactively, so a cached token for it can be
                    // reused.
                    string[] s_graphScopes = new string[] { "https://outlook.office365.com/EWS.AccessAsUser.All" };

                    try
                    {
                        // Silent success stores the token on the row and leaves the button label
                        // and result as they were.
                        authResult = await app.AcquireTokenSilent(s_graphScopes, account)
                                                        .ExecuteAsync();

                        mailbox.accessToken = authResult.AccessToken;
                    }
                    catch (MsalUiRequiredException ex)
                    {
                        System.Diagnostics.Debug.WriteLine(string.Concat("MsalUiRequiredException: ", ex.Message));

                        //Get the token for the account (might prompt with an dialog)
                        try
                        {
                            // ForceLogin always asks for credentials, even when account holds a
                            // cached match. The window handle makes the sign-in dialog owned by
                            // this window.
                            authResult = await app.AcquireTokenInteractive(s_graphScopes)
                                                                     .WithAccount(account)
                                                                     .WithParentActivityOrWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle)
                                                                     .WithPrompt(Prompt.ForceLogin)
                                                                     .ExecuteAsync();

                            if (authResult != null)
                            {
                                // The row's Email Address is replaced by the signed-in account's
                                // username, so the next lookup against the cache finds this
                                // account.
                                mailbox.emailAddress = authResult.Account.Username;
                                mailbox.accessToken = authResult.AccessToken;

                                btnTestMasterAccount.Content = mailbox.authoriseLabel;

                                result = true;

                                return result;
                            }
                        }
                        catch (MsalException msalEx)
                        {
                            // Only MSAL failures of the interactive sign-in are handled here.
                            // Other exceptions from it propagate to the outermost catch and its
                            // "silently" message.
                            MessageBox.Show(String.Format("Error Acquiring Token:{0}{1}", Environment.NewLine, msalEx));
                            result = false;
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any non-MSAL-UI failure of the silent call is shown with its full
                        // exception text and returns false without trying interactive sign-in.
                        System.Windows.MessageBox.Show(string.Format("Error Acquiring Token:{0}{1}", Environment.NewLine, ex));
                        result = false;
                        return result;
                    }

                }


            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Concat("Error Acquiring Token Silently:", Environment.NewLine, Environment.NewLine, ex.Message), "Error Acquiring Token silently", MessageBoxButton.OK, MessageBoxImage.Hand);
                return result;
            }

            return result;
        }

        /// <summary>
        /// Returns an access token, or null after a confirmed Unauthorise. It throws
        /// OperationCanceledException if the clear is declined, if the address is blank, and after
        /// any failure whose message has already been shown.
        /// </summary>
        private async Task<string> AuthoriseEmailAccount(string emailAccount, string action)
        {
            // Every path that does not return a token or null reaches the final throw, so the
            // caller gets OperationCanceledException after blank input, a declined clear or any
            // shown failure.
            string accessToken = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(emailAccount))
                {
                    AuthenticationResult authResult = null;
                    //Get existing accounts that have already signed into the app
                    IEnumerable<IAccount> accounts = (await app.GetAccountsAsync());
                    //Filter to see if any signed in for our email address
                    IAccount account = accounts.FirstOrDefault(x => x.Username.Equals(emailAccount, StringComparison.CurrentCultureIgnoreCase));

                    // The action text is compared ignoring case, so "unauthorise" also clears.
                    if (action.Equals("Unauthorise", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // OK removes the cached account and returns null as the new token. Cancel
                        // throws inside the outer try, so the outer catch shows its message box
                        // before the final throw.
                        if (MessageBox.Show(string.Concat("This action will remove access in the device to \r\nthe mailbox account of ", emailAccount, ".\r\n\r\nDo you want to continue?"), "Mailbox Clear Login", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                        {

                            app.RemoveAsync(account).Wait();
                            accessToken = null;
                            return accessToken;
                        }
                        else
                            throw new OperationCanceledException();


                    }

                    string[] s_graphScopes = new string[] { "https://outlook.office365.com/EWS.AccessAsUser.All" };

                    try
                    {
                        // A null account, when no cached sign-in matches, makes this raise
                        // MsalUiRequiredException and leads to the interactive path.
                        authResult = await app.AcquireTokenSilent(s_graphScopes, account)
                                                        .ExecuteAsync();
                        accessToken = authResult.AccessToken;
                        return accessToken;
                    }
                    catch (MsalUiRequiredException ex)
                    {
                        System.Diagnostics.Debug.WriteLine(string.Concat("MsalUiRequiredException: ", ex.Message));

                        //Get the token for the account (might prompt with an dialog)
                        try
                        {
                            // Same interactive request as in Authorise365, forcing credential
                            // entry and owned by this window.
                            authResult = await app.AcquireTokenInteractive(s_graphScopes)
                                                                     .WithAccount(account)
                                                                     .WithParentActivityOrWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle)
                                                                     .WithPrompt(Prompt.ForceLogin)
                                                                     .ExecuteAsync();

                            // A null result falls through the catches to the final throw.
                            if (authResult != null)
                            {
                                accessToken = authResult.AccessToken;
                                return accessToken;
                            }
                        }
                        catch (MsalException msalEx)
                        {
                            MessageBox.Show(String.Format("Error Acquiring Token:{0}{1}", Environment.NewLine, msalEx));
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(string.Format("Error Acquiring Token:{0}{1}", Environment.NewLine, ex));
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Concat("Error Acquiring Token Silently:", Environment.NewLine, Environment.NewLine, ex.Message), "Error Acquiring Token silently", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            // Reached after every shown failure, after a blank address and after a declined clear.
            // The caller treats it as cancelled.
            throw new OperationCanceledException();
        }

        /// <summary>
        /// The Checked handlers below act only on the option that became checked and do not undo
        /// each other. Each one sets every control it cares about itself.
        /// </summary>
        private void chkBasicAuth_Checked(object sender, RoutedEventArgs e)
        {
            if (chkBasicAuth.IsChecked == true)
            {
                lblMasterAccount.Visibility = grdMasterAccount.Visibility = Visibility.Visible;

                colPassword.Visibility = lblPassword.Visibility = pwdMasterPassword.Visibility = Visibility.Visible;

                colAuthorise.Visibility = Visibility.Collapsed;

                // Hidden keeps the test button's space in the layout, unlike Collapsed.
                btnTestMasterAccount.Visibility = Visibility.Hidden;

                // The Exchange version can be chosen only with basic authentication. The OAuth and
                // Gmail handlers disable it.
                cmbExVerson.IsEnabled = true;

                colServerUser.Visibility = Visibility.Visible;
            }
        }

        private void chkOAuth_Checked(object sender, RoutedEventArgs e)
        {
            if (chkOAuth.IsChecked == true)
            {
                // OAuth keeps the master account block visible but hides its password, and shows
                // the authorise button and column instead.
                lblMasterAccount.Visibility = grdMasterAccount.Visibility = Visibility.Visible;

                colPassword.Visibility = lblPassword.Visibility = pwdMasterPassword.Visibility = Visibility.Collapsed;

                colAuthorise.Visibility = btnTestMasterAccount.Visibility = Visibility.Visible;

                cmbExVerson.IsEnabled = false;

                colServerUser.Visibility = Visibility.Collapsed;

            }
        }

        /// <summary>
        /// Gmail hides the master account block entirely, with its password and server user column,
        /// and leaves only the per-mailbox authorise column.
        /// </summary>
        private void chkGmail_Checked(object sender, RoutedEventArgs e)
        {
            if (chkGmail.IsChecked == true)
            {
                colServerUser.Visibility = Visibility.Collapsed;
                colAuthorise.Visibility = Visibility.Visible;
                colPassword.Visibility = lblPassword.Visibility = pwdMasterPassword.Visibility = Visibility.Collapsed;
                lblMasterAccount.Visibility = grdMasterAccount.Visibility = Visibility.Collapsed;
                cmbExVerson.IsEnabled = false;
            }
        }

        /// <summary>
        /// The SDK connects through a database host, so the host is shown and the web API URL
        /// controls are hidden. chkActApi_Checked does the reverse.
        /// </summary>
        private void chkActSdk_Checked(object sender, RoutedEventArgs e)
        {
            if (chkActSDK.IsChecked == true)
            {
                lblDBHost.Visibility = txtDBHost.Visibility = Visibility.Visible;

                gridUrl.Visibility = txtActWebApiUrl.Visibility = lblActWebApiUrl.Visibility = Visibility.Collapsed;
            }
        }

        private void chkActApi_Checked(object sender, RoutedEventArgs e)
        {
            if (chkActAPI.IsChecked == true)
            {
                lblDBHost.Visibility = txtDBHost.Visibility = Visibility.Collapsed;

                gridUrl.Visibility = txtActWebApiUrl.Visibility = lblActWebApiUrl.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Authenticates against the web API with the typed URL, database and credentials, and
        /// shows the returned text or the exception message in the results box.
        /// </summary>
        private async void btnTesAPI_Click(object sender, RoutedEventArgs e)
        {
            s = this.DataContext as SettingsViewModel;

            try
            {
                ActWebApi api = new ActWebApi(txtActWebApiUrl.Text, txtDBName.Text, txtActUsername.Text, pwdActPassword.Password);

                txtResults.Text = await api.AuthoriseAsync();
            }
            catch (Exception ex)
            {
                txtResults.Text = ex.Message;
            }
        }

        /// <summary>
        /// Creates the custom entity the sync uses, but only when it is absent and no one else
        /// holds the database. An existing entity or logged-in users end with a message and no
        /// change.
        /// </summary>
        private void InitButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ActLibrary act = new ActLibrary(txtDBName.Text, txtDBHost.Text, txtActUsername.Text, pwdActPassword.Password, false);

                CreateCustomTables cc = new CreateCustomTables(act);

                var c = cc.getCustomEntity("ACT-CONTACT");

                if (c == null)
                {
                    // The schema change needs an exclusive lock. When users are logged in, their
                    // names are listed and nothing is changed.
                    if (act.actDB.CanLockImmediately)
                    {
                        bool confirmed = MessageBox.Show("If the database is in use then any information not saved may become corrupted and lost.  Are you sure you want to continue?", "Confirmation Required", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

                        if (confirmed)
                        {
                            // The lock is taken only after the user confirms, and is held across
                            // entity and field creation until the unlock below.
                            act.actfwk.Database.LockDatabase(global::Act.Framework.DatabaseLockReason.SchemaChange);

                            c = cc.createCustomEntity("ACT-CONTACT", global::Act.Framework.CustomEntities.ParentEntity.Contact, "Stores information used by MelroTor Today that is required for syncronisation.");

                            // The mailbox and the mailbox contact's id of each linked contact, as
                            // the sync reads them: character fields of at most 250 characters.
                            cc.addFieldToCustomEntity_Character(c, "EmailCongregateLS_StringMemo", 250);
                            cc.addFieldToCustomEntity_Character(c, "MicrosoftID_Key", 250);

                            // The unlock follows both field additions, so other users stay locked
                            // out until the whole schema change is done.
                            act.actfwk.Database.UnlockDatabase();

                            MessageBox.Show("The database has been initialised.", "Database Initialised", MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                    }
                    else
                    {
                        System.Windows.MessageBox.Show(string.Concat("The database cannot be initialised because users are currently logged into ACT!  Please ask users to logout from ACT before continuing.\r\nLogged in users:", act.actDB.LoggedInUserNames));
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("The database has already been initialised.", "Database Initialised", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the system Task Scheduler so the user can inspect the task.
        /// </summary>
        private void btnOpenScheduler_Click(object sender, RoutedEventArgs e)
        {
            ScheduledTask.OpenTaskScheduler();
        }

        private void btnTask_Click(object sender, RoutedEventArgs e)
        {
            s = this.DataContext as SettingsViewModel;

            // The task name is built from the database name, so an empty name stops here before
            // anything is scheduled.
            if (string.IsNullOrWhiteSpace(s.actDatabaseName))
            {
                MessageBox.Show("You must enable logging before you can start the service.", "Service not enabled", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The action is chosen from the button's text: "Not Scheduled" creates the task, "Not
            // Active" starts it and the other "Scheduled" texts stop it. Content is bound OneTime,
            // so the text is refreshed by hand at the end.
            if (((string)btnTask.Content).Contains("Not Scheduled"))
            {
                // For example, database "Sales" gives the task name "ContactSyncSales".
                s.ScheduledTaskName = string.Concat(@"ContactSync", s.actDatabaseName);

                // Runs every day. From 07:00 the task repeats every 10 minutes across a 12-hour
                // window, and stops at the end of that window.
                var r = new Microsoft.Win32.TaskScheduler.DailyTrigger(1);
                r.SetRepetition(new TimeSpan(0, 10, 0), new TimeSpan(12, 0, 0), true);
                r.StartBoundary = System.DateTime.Today + new TimeSpan(7, 0, 0); //7am.

                // The task runs ContactSync.exe from the folder holding this assembly, with that
                // folder as its working directory.
                string folder = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).FullName;

                var a = new Microsoft.Win32.TaskScheduler.ExecAction(string.Concat(folder, @"\ContactSync.exe"), null, folder);

                ScheduledTask.CreateScheduledTask("ContactSync", s.ScheduledTaskName, "ContactSync scheduled synchronisation", r, a, false);
                ((SettingsViewModel)this.DataContext).ScheduledTaskName = s.ScheduledTaskName;
            }
            else if (((string)btnTask.Content).Contains("Not Active"))
            {
                ScheduledTask.StartScheduledTask(s.ScheduledTaskName);
            }
            else if (((string)btnTask.Content).Contains("Scheduled"))
            {
                ScheduledTask.StopScheduledTask(s.ScheduledTaskName);
            }

            // ScheduleTaskText is read from the view model after the action, so the button shows
            // the task's new state.
            btnTask.Content = s.ScheduleTaskText;
        }
    }
}
