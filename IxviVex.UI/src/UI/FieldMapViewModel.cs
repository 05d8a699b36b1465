/*
 * Holds three string values for a view and raises a change notification for a property only when
 * its new value differs by ordinal comparison, so assigning the same value again stays silent.
 */
using System;
using IxviVex.UI;

namespace IxviVex.UI
{
    public class FieldMapViewModel : BaseViewModel
    {
        private string _emailField;
        private string _actField;
        private string _fixedValue;

        /// <summary>
        /// Ordinal comparison counts case differences as changes, and null differs from an empty
        /// string.
        /// </summary>
        public string emailField         { get => _emailField; set { if (!string.Equals(_emailField, value, StringComparison.Ordinal)) { _emailField = value; OnPropertyChanged(nameof(emailField)); } } }
        public string actField           { get => _actField;   set { if (!string.Equals(_actField,   value, StringComparison.Ordinal)) { _actField   = value; OnPropertyChanged(nameof(actField)); } } }
        public string fixedValue         { get => _fixedValue; set { if (!string.Equals(_fixedValue, value, StringComparison.Ordinal)) { _fixedValue = value; OnPropertyChanged(nameof(fixedValue)); } } }
    }
}
