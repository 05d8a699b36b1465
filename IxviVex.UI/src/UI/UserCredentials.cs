/*
 * Holds a user's account names, email login, tokens and sync choices as bindable properties. Each
 * setter returns early when the value is unchanged, otherwise stores it and calls
 * OnPropertyChanged with the property's name. registrationStatus, isAuthorised and authoriseLabel
 * have no fields and are computed on every read: the label from whether accessToken is empty, the
 * status by decrypting registrationToken with Token.DecryptToken and checking its email, expiry
 * and serial. Because computed properties have no setters, the setters of their inputs call
 * OnPropertyChanged with the computed names too, so bound views re-read them.
 */
using System;

namespace IxviVex.UI
{
    public class UserCredentials : BaseViewModel
    {
        private string _actUsername;
        private string _serverUsername;
        private string _emailAddress;
        private string _emailPassword;
        private string _date;
        private DateTimeOffset? _lastActDbSyncDate;
        private string _accessToken;
        private string _registrationToken;
        private bool _useDefaultCredentials;
        private string _syncDirection;
        private string _syncGroup;
        private bool? _clearEmailContact;
        private bool? _syncEmailContact;
        
        public string actUsername
        {
            get { return _actUsername; }
            set
            {
                // The equality guard keeps repeated assignments of the same value from producing
                // change notifications.
                if (_actUsername == value)
                    return;

                _actUsername = value;
                OnPropertyChanged("actUsername");
            }
        }

        public string serverUsername
        {
            get { return _serverUsername; }
            set
            {
                if (_serverUsername == value)
                    return;

                _serverUsername = value;
                OnPropertyChanged("serverUsername");
            }
        }

        public string emailAddress
        {
            get { return _emailAddress; }
            set
            {
                if (_emailAddress == value)
                    return;

                _emailAddress = value;
                OnPropertyChanged("emailAddress");
                // The registration status compares the token's email with this address, so
                // changing the address can change the status text.
                OnPropertyChanged("registrationStatus");
            }
        }

        public string emailPassword
        {
            get { return _emailPassword; }
            set
            {
                // string.Equals here compares ordinally and treats two nulls as equal, the same
                // result as the == used in other setters.
                if (string.Equals(_emailPassword, value))
                    return;

                _emailPassword = value;
                OnPropertyChanged("emailPassword");
            }
        }

        public string date
        {
            get { return _date; }
            set
            {
                if (_date == value)
                    return;

                _date = value;
                OnPropertyChanged("date");
            }
        }

        public DateTimeOffset? lastActDbSyncDate
        {
            get { return _lastActDbSyncDate; }
            set
            {
                // Nullable.Equals is true when both are null or both hold equal values, so
                // assigning null over null raises nothing.
                if (Nullable.Equals(_lastActDbSyncDate, value))
                    return;

                _lastActDbSyncDate = value;
                OnPropertyChanged("lastActDbSyncDate");
            }
        }

        public string accessToken
        {
            get { return _accessToken; }
            set
            {
                if (string.Equals(_accessToken, value))
                    return;

                _accessToken = value;
                OnPropertyChanged("accessToken");
                OnPropertyChanged("registrationStatus");
                // The authorise label is derived from this token, so it is re-announced alongside
                // it.
                OnPropertyChanged("authoriseLabel");
            }
        }

        public bool isAuthorised
        {
            // Any non-empty value counts, including a whitespace-only token.
            get { return !string.IsNullOrEmpty(accessToken); }
        }

        public string authoriseLabel
        {
            get
            {
                return isAuthorised ? "Unauthorise" : "Authorise";
            }
        }

        public string registrationToken
        {
            get { return _registrationToken; }
            set
            {
                if (string.Equals(_registrationToken, value))
                    return;

                _registrationToken = value;
                OnPropertyChanged("registrationToken");
                OnPropertyChanged("registrationStatus");
            }
        }

        public bool useDefaultCredentials
        {
            get { return _useDefaultCredentials; }
            set
            {
                if (_useDefaultCredentials == value)
                    return;

                _useDefaultCredentials = value;
                OnPropertyChanged("useDefaultCredentials");
            }
        }

        public string syncDirection
        {
            get { return _syncDirection; }
            set
            {
                if (string.Equals(_syncDirection, value))
                    return;

                _syncDirection = value;
                OnPropertyChanged("syncDirection");
            }
        }

        public string syncGroup
        {
            get { return _syncGroup; }
            set
            {
                if (_syncGroup == value)
                    return;

                _syncGroup = value;
                OnPropertyChanged("syncGroup");
            }
        }

        /// <summary>
        /// Nullable, so a bound checkbox can hold a third, unset state besides true and false.
        /// </summary>
        public bool? clearEmailContact
        {
            get { return _clearEmailContact; }
            set
            {
                if (Nullable.Equals(_clearEmailContact, value))
                    return;

                _clearEmailContact = value;
                OnPropertyChanged("clearEmailContact");
            }
        }

        public bool? syncEmailContact
        {
            get { return _syncEmailContact; }
            set
            {
                if (Nullable.Equals(_syncEmailContact, value))
                    return;

                _syncEmailContact = value;
                OnPropertyChanged("syncEmailContact");
            }
        }

        public string registrationStatus
        {
            // Recomputed on each read, so every refresh decrypts the registration token again.
            get { return GetRegistrationStatus(); }
        }

        private string GetRegistrationStatus()
        {
            // A null, empty or whitespace-only token skips decryption and yields an empty status
            // string, not "Currently Unregistered."
            bool blank = string.IsNullOrWhiteSpace(registrationToken);
            string status = string.Empty;
            if (!blank)
            {
                var token = Token.DecryptToken(registrationToken);
                // A null result from DecryptToken is reported as unregistered.
                if (token != null)
                {
                    DateTime? expiryDate;
                    // The email check runs only when the token carries a non-blank address; the
                    // comparison is exact and case-sensitive. It comes before the expiry check, so
                    // a mismatched and expired token reports only the email problem.
                    if (!string.IsNullOrWhiteSpace(token.emailAddress) && !token.emailAddress.Equals(emailAddress))
                    {
                        status = "Token is registered for a different Email Address.";
                    }
                    else
                    {
                        expiryDate = token.expiryDate;
                        // DateTime.Today is midnight today, so a token expiring today still counts
                        // as current; for example, an expiry of yesterday is earlier than today
                        // and reads as expired, while one dated today is not.
                        if (expiryDate.HasValue && expiryDate.Value < DateTime.Today)
                        {
                            status = String.Format("Token expired on {0}.", expiryDate.Value);
                        }
                        else if (expiryDate.HasValue)
                        {
                            // The serial is checked only for unexpired tokens that have an expiry
                            // date; a token without one leaves the status empty.
                            if (string.IsNullOrWhiteSpace(token.serialNumber))
                                status = String.Format("Token does not have a Serial.", expiryDate.Value);
                            else
                                status = String.Format("Registered Token expiry date {0}.", expiryDate.Value);
                        }
                    }
                }
                else
                {
                    status = "Currently Unregistered.";
                }
            }
            // Returns the empty string when the token is blank, or when it decrypts and matches
            // the email but has no expiry date.
            return status;
        }
    }
}
