/*
 * Builds a registration status text and a trial flag from the current Token and the entered email
 * address, and notifies the view when either input changes. registrationStatus and isInTrial have
 * no backing fields and are recomputed on each read, so the setters of their inputs must raise
 * notifications for them. The remaining properties only store values and notify on an ordinal
 * change.
 */
using System;
using IxviVex.UI;

namespace IxviVex.UI
{
    public class RegisterViewModel : BaseViewModel
    {
        private Token  _currentRegistration;
        private string mProductId;
        private string mEmailAddress;
        private string mNewSerialNumber;
        private string mNewRegistrationToken;

        #region Properties
        /// <summary>
        /// Also raises notifications for both computed properties, because they read this token and
        /// have no setter of their own to announce a change.
        /// </summary>
        public Token  currentRegistration  { get => _currentRegistration; set { if (!Equals(_currentRegistration, value)) { _currentRegistration = value; OnPropertyChanged("registrationStatus"); OnPropertyChanged("isInTrial"); OnPropertyChanged(nameof(currentRegistration)); }}}
        public string registrationStatus   {get
            {
                if (currentRegistration == null) return "Ready to activate";
                if (!string.IsNullOrWhiteSpace(currentRegistration.emailAddress) && !currentRegistration.emailAddress.Equals(emailAddress)) return $"BEWARE: Registered to: {currentRegistration.emailAddress}";
                // A token expiring today is not yet expired, because only dates strictly before
                // DateTime.Today match.
                if (currentRegistration.expiryDate != null && currentRegistration.expiryDate < DateTime.Today) return $"Expired {currentRegistration.expiryDate}  ({currentRegistration.serialNumber})";
                if (currentRegistration.expiryDate == null)                                                     return "Ready to activate";
                // expiryDate.Value is only read after the null case has returned. A token with no
                // serial number and a current expiry counts as a trial.
                if (string.IsNullOrWhiteSpace(currentRegistration.serialNumber))                                return $"TRIAL until {currentRegistration.expiryDate.Value.ToString("MMM d, yyyy")}";
                return $"Activated: {currentRegistration.serialNumber} until {currentRegistration.expiryDate.Value.ToString("MMM d, yyyy")}";
            }}
        /// <summary>
        /// Ignores both the email and expiry checks, so an expired token with no serial number
        /// still reports true here.
        /// </summary>
        public bool   isInTrial            {get
            {
                if (currentRegistration == null) return false;
                if (currentRegistration.expiryDate == null) return false;
                if (string.IsNullOrWhiteSpace(currentRegistration.serialNumber)) return true;
                return false;
            }}
        public string productId            { get => mProductId;            set { if (!string.Equals(mProductId, value, StringComparison.Ordinal)) { mProductId = value; OnPropertyChanged(nameof(productId)); } } }
        /// <summary>
        /// registrationStatus depends on this value through the email mismatch check, so it is
        /// notified as well.
        /// </summary>
        public string emailAddress         { get => mEmailAddress;         set { if (!string.Equals(mEmailAddress, value, StringComparison.Ordinal)) { mEmailAddress = value; OnPropertyChanged("registrationStatus"); OnPropertyChanged(nameof(emailAddress)); } } }
        public string newSerialNumber      { get => mNewSerialNumber;      set { if (!string.Equals(mNewSerialNumber, value, StringComparison.Ordinal)) { mNewSerialNumber = value; OnPropertyChanged("newSerialNumber"); } } }
        public string newRegistrationToken { get => mNewRegistrationToken; set { if (!string.Equals(mNewRegistrationToken, value, StringComparison.Ordinal)) { mNewRegistrationToken = value; OnPropertyChanged("newRegistrationToken"); } }}
        #endregion
    }
}
