/*
 * Plain field bag describing a dialog's kind, texts and icon path; MessageDialogModel reads it and
 * writes its fields by reference.
 */
using System;

namespace MELRAVAN.ViewModel
{
    public class DialogParameter
    {
        public enum DialogType
        {
            Common,
            NoAction,
            Alert,
            Custom
        }
        public DialogType Type;
        public string Title;
        public string Message;
        public string PositiveBtnText;
        public string NegativeBtnText;
        public string CustomIconPath;
    }
}
