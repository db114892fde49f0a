using System.ComponentModel;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// One label/value row of an approval card. The card models keep fixed row instances and
    /// change them in place after the list is published, so each change raises PropertyChanged.
    /// The card template reads the same values as FieldName, FieldValue and HasSignatureImage.
    /// </summary>
    public sealed class ApprovalFieldRow : INotifyPropertyChanged
    {
        private string _label;
        private string _value;
        private string _iconStr;
        private bool _isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label
        {
            get => _label;
            set { if (_label != value) { _label = value; Raise(nameof(Label), nameof(FieldName)); } }
        }

        public string Value
        {
            get => _value;
            set { if (_value != value) { _value = value; Raise(nameof(Value), nameof(FieldValue)); } }
        }

        /// <summary>
        /// Base64 image shown before the value (the workspace icon of the site row); null for none.
        /// </summary>
        public string IconStr
        {
            get => _iconStr;
            set { if (_iconStr != value) { _iconStr = value; Raise(nameof(IconStr), nameof(HasSignatureImage)); } }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { if (_isVisible != value) { _isVisible = value; Raise(nameof(IsVisible)); } }
        }

        public string FieldName => Label;

        public string FieldValue => Value;

        public bool HasSignatureImage => !string.IsNullOrEmpty(IconStr);

        private void Raise(params string[] names)
        {
            foreach (var name in names)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
