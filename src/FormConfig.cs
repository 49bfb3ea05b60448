/*
 * Builds a fixed-size dialog with a port box and a baud-rate list, both filled from the shared
 * Sio.Instance.mSioConfig. On OK, the click handler writes the choices back into that same object
 * and saves it to disk, and the button's DialogResult closes the dialog. Cancel closes it without
 * touching either.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using Peldevia.Helper;

namespace Peldevia.Driver
{
    /// <summary>
    /// The serial settings dialog: the port and the baud rate. OK saves them for the next Open.
    /// </summary>
    public class FormConfig : Form
    {
        private ComboBox cbPort = new ComboBox();
        private ComboBox cbBaud = new ComboBox();
        private Button btnOK = new Button();
        private Button btnCancel = new Button();

        public FormConfig()
        {
            Text = "Serial settings";
            ClientSize = new System.Drawing.Size(260, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;

            Controls.Add(new Label { Text = "Port", Left = 10, Top = 13, Width = 60 });
            cbPort.SetBounds(80, 10, 170, 21);
            // The port box keeps its default editable style, so a name that is not among the
            // detected ports can be typed.
            cbPort.Items.AddRange(SerialPort.GetPortNames());
            cbPort.Text = Sio.Instance.mSioConfig.Port;

            Controls.Add(new Label { Text = "Baud rate", Left = 10, Top = 43, Width = 60 });
            cbBaud.SetBounds(80, 40, 170, 21);
            cbBaud.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (int rate in new int[] { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 })
                cbBaud.Items.Add(rate.ToString());
            // A saved rate that is missing from this list leaves nothing selected, and OK then
            // keeps the old Baud.
            cbBaud.SelectedItem = Sio.Instance.mSioConfig.Baud.ToString();

            btnOK.Text = "OK";
            btnOK.SetBounds(94, 75, 75, 25);
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Click += new EventHandler(btnOK_Click);
            btnCancel.Text = "Cancel";
            btnCancel.SetBounds(175, 75, 75, 25);
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { cbPort, cbBaud, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            Sio.Instance.mSioConfig.Port = cbPort.Text;
            if (cbBaud.SelectedItem != null)
                Sio.Instance.mSioConfig.Baud = int.Parse((string)cbBaud.SelectedItem);
            SioSerializeHelper.SaveConfig(Sio.Instance.mSioConfig);
        }
    }
}
