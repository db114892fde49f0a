/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace MELRAVAN.Avalonia.View.UserControls
{
    public partial class EthernetBox : UserControl
    {
        public EthernetBox()
        {
            InitializeComponent();
        }
    }
}
