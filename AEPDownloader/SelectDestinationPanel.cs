/*
 * A user control that asks where a package should go: clicking either button raises
 * DestinationSelected carrying PSim or Printer, and setting PrinterName copies that name into the
 * printer button's subtext.
 */
using System;
using System.Windows.Forms;
using Ralnevan.Localization;

namespace AEPDownloader
{
    public partial class SelectDestinationPanel : UserControl
    {
        public enum TargetEnum
        {
            PSim,
            Printer
        }

        public class SelectDestinationPanelEventArgs : EventArgs
        {
            public TargetEnum SelectedTarget { get; private set; }

            public SelectDestinationPanelEventArgs(TargetEnum target)
            {
                SelectedTarget = target;
            }
        }

        public event EventHandler<SelectDestinationPanelEventArgs> DestinationSelected;

        public SelectDestinationPanel()
        {
            InitializeComponent();
            // Overwrites the designer's label and printer button text with StringResources values;
            // the PSim button keeps its designer text.
            this.textLabel.Text = StringResources.SelectTargetPrinter;
            this.printerButton.Text = StringResources.Printer_Title;
        }

        private void psimButton_Click(object sender, EventArgs e)
        {
            OnDestinationSelected(TargetEnum.PSim);
        }

        private void printerButton_Click(object sender, EventArgs e)
        {
            OnDestinationSelected(TargetEnum.Printer);
        }

        private void OnDestinationSelected(TargetEnum target)
        {
            // With no subscribers, a click does nothing.
            if (DestinationSelected != null)
                DestinationSelected(this, new SelectDestinationPanelEventArgs(target));
        }

        private string _printerName = string.Empty;
        public string PrinterName
        {
            get { return _printerName; }
            // The name is wrapped in parentheses, so a null or empty name puts "()" in the
            // subtext.
            set { 
                _printerName = value;
                this.printerButton.Subtext = "(" + _printerName + ")";
            }
        }
    }
}
