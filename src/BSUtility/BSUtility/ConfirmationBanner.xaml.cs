/*
 * Window whose message names only the file part of the given snapshot path.
 */
using System.IO;
using System.Windows;

namespace BSUtility
{
    public partial class ConfirmationBanner : Window
    {
        public ConfirmationBanner(string fileName)
        {
            InitializeComponent();
            Message.Text = "Sending snapshot " + Path.GetFileName(fileName) + " to the session...";
        }
    }
}
