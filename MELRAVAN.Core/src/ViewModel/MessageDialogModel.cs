/*
 * Presents a DialogParameter to a dialog view. The text properties read and write the parameter's
 * own fields by reference, so edits made through the model change the caller's object. The two
 * commands run the matching callback before closing the dialog.
 */
using System;
using Identity.Net.Mvvm;

namespace MELRAVAN.ViewModel
{
    public class MessageDialogModel : BaseCommand
    {

        public MessageDialogModel(DialogParameter parameter)
        {
            PropParameter = parameter;
        }

        /// <summary>
        /// Must be non-null: PropIsAlert and every text property dereference it.
        /// </summary>
        public DialogParameter PropParameter { get; set; }

        /// <summary>
        /// True only for Alert; Common, NoAction and Custom all give false.
        /// </summary>
        public bool PropIsAlert { get => PropParameter.Type == DialogParameter.DialogType.Alert; }

        public string PropTitle
        {
            get => PropParameter.Title;
            set
            {
                // SetProperty takes a ref to the field itself, which works only because
                // DialogParameter exposes fields rather than properties.
                SetProperty(ref PropParameter.Title, value);
            }
        }

        public string PropMessage
        {
            get => PropParameter.Message;
            set
            {
                SetProperty(ref PropParameter.Message, value);
            }
        }

        public string PropPositiveBtnText
        {
            get => PropParameter.PositiveBtnText;
            set
            {
                SetProperty(ref PropParameter.PositiveBtnText, value);
            }
        }

        public string PropNegativeBtnText
        {
            get => PropParameter.NegativeBtnText;
            set
            {
                SetProperty(ref PropParameter.NegativeBtnText, value);
            }
        }

        public Action OnNegativeButtonClicked { get; set; }
        public Action OnPositiveButtonClicked { get; set; }
        public Action CloseDialog { get; set; }

        private void CloseExecute(Object a)
        {
            // Runs the negative callback first, then closes; either action may be unset and is
            // then skipped.
            OnNegativeButtonClicked?.Invoke();
            CloseDialog?.Invoke();
        }

        public System.Windows.Input.ICommand CmmdClose
        {
            get
            {
                return new RelayCommand<object>(CloseExecute, CanExecute);
            }
        }

        private void ClickPositiveBtnExecute(object a)
        {
            OnPositiveButtonClicked?.Invoke();
            CloseDialog?.Invoke();
        }

        public System.Windows.Input.ICommand CmmdClickPositiveBtn
        {
            get
            {
                return new RelayCommand<object>(ClickPositiveBtnExecute, CanExecute);
            }
        }
    }
}
