/*
 * A fixed-size dialog that collects a voice name and two numbers, level and dictionary. The UI
 * language it is given goes into the caption. addRow places each label and its input on one row at
 * a given top offset. Each number can go from the NumericUpDown default minimum of 0 up to
 * short.MaxValue. GetDlgResult reads the form's DialogResult, so it only gives the values once the
 * dialog has been closed with OK.
 */
using System.Windows.Forms;

namespace TorviRa
{
    /// <summary>
    /// Asks a new user for a starting voice, level and dictionary; the UI language it is given
    /// shows in its caption.
    /// </summary>
    public class SelectLevelDlg : Form
    {
        private TextBox txtVoice = new TextBox();
        private NumericUpDown numLevel = new NumericUpDown();
        private NumericUpDown numDict = new NumericUpDown();
        private Button btnOK = new Button();
        private Button btnCancel = new Button();

        public SelectLevelDlg(string sLanguage)
        {
            Text = "Select level (" + sLanguage + ")";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new System.Drawing.Size(260, 150);

            // The rows start at tops 10, 40 and 70, so they are 30 px apart, and the buttons sit
            // below them at 110.
            addRow("Voice", txtVoice, 10);
            // Without this, the NumericUpDown default maximum of 100 would cut back any larger
            // level typed in. With it, entries up to 32767 are kept.
            numLevel.Maximum = short.MaxValue;
            addRow("Level", numLevel, 40);
            numDict.Maximum = short.MaxValue;
            addRow("Dictionary", numDict, 70);

            btnOK.Name = "btnOK";
            btnOK.Text = "OK";
            // A button's DialogResult closes a modal dialog with that result, and GetDlgResult
            // then reads it.
            btnOK.DialogResult = DialogResult.OK;
            btnOK.SetBounds(90, 110, 75, 25);
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(175, 110, 75, 25);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            // Enter acts as OK and Esc acts as Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void addRow(string sLabel, Control control, int iTop)
        {
            Label label = new Label();
            label.Text = sLabel;
            label.SetBounds(10, iTop + 3, 70, 20);
            // The inputs take their captions as Names: "Voice", "Level" and "Dictionary".
            control.Name = sLabel;
            control.SetBounds(90, iTop, 160, 20);
            Controls.Add(label);
            Controls.Add(control);
        }

        /// <summary>
        /// "voice;level;dictionary" once OK was pressed, "" when the dialog was cancelled or closed.
        /// </summary>
        public string GetDlgResult()
        {
            // Before the dialog closes, DialogResult is None. Closing by Esc or the title bar
            // gives Cancel. Both of these return "".
            if (DialogResult != DialogResult.OK)
                return "";
            // For example, "Ava" with level 4 and dictionary 7 gives "Ava;4;7".
            return txtVoice.Text + ";" + numLevel.Value.ToString() + ";" + numDict.Value.ToString();
        }
    }
}
