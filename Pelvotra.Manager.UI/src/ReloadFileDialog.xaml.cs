/*
 * Lets the user pick firmware, landmark, configuration and language files for one device and queue
 * them for upload. Picks and clears are written straight into the shared FileReloads history, with
 * the key and the history set chosen by the device's DeviceType, and the text boxes mirror that
 * history after Window_Loaded fills them from it. On OK the typed paths are checked on disk and
 * stored back into the history. A copy of the history is then queued under the device's IMEI
 * before OKButtonClicked fires. One OpenFileDialog serves every browse button, so each handler
 * resets its options first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using Pelvotra.Auxiliary;
using System.IO;

namespace Pelvotra.Manager.UI
{
    /// <summary>
    /// Interaction logic for ReloadFileDialog.xaml
    /// </summary>
    public partial class ReloadFileDialog : Window
    {
        /// <summary>
        /// Raised with the device as sender after a valid set of files has been queued; the dialog
        /// closes right after.
        /// </summary>
        public event EventHandler OKButtonClicked;
        /// <summary>
        /// Raised with the device as sender by the Cancel button, and by Window_Closed whenever no
        /// OK has been recorded.
        /// </summary>
        public event EventHandler CancelButtonClicked;

        /// <summary>
        /// The gateway whose DeviceType selects the history set and keys, and whose IMEI keys the
        /// pending upload.
        /// </summary>
        private ClientGateway _device;

        public ClientGateway Device
        {
            get { return _device; }
        }

        /// <summary>
        /// Read by Window_Closed to decide whether closing counts as a cancel.
        /// </summary>
        private bool _okClicked;

        /// <summary>
        /// Shared by all browse handlers; each one overwrites FileName, Multiselect, DefaultExt and
        /// Filter so no setting carries over from a previous pick.
        /// </summary>
        private OpenFileDialog _ofdOpenFile;

        public ReloadFileDialog(ClientGateway device)
        {
            InitializeComponent();
            _device = device;

            _ofdOpenFile = new OpenFileDialog();
            _okClicked = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The history of the device's kind is queued; with no history at all, nothing is
            // queued or checked and the dialog simply closes.
            Dictionary<String, String> history = _device.DeviceType == Global.DeviceType.Pocket ? FileReloads.Instance.FileHistoryPocket : FileReloads.Instance.FileHistory;
            if (history.Count > 0)
            {
                // True means every non-empty path exists; any missing file or
                // exception sets it false and keeps the dialog open.
                bool allFilesExist = true;

                // Set before validation, so closing the window after a failed OK no longer raises
                // CancelButtonClicked.
                _okClicked = true;

                try
                {
                    // Each field follows the same rule: a non-empty path that exists is stored
                    // under its key, and an empty box removes the key. A missing file only clears
                    // the flag and leaves its key as it was.
                    if (!String.IsNullOrEmpty(txtFirmware.Text))
                    {
                        if (!File.Exists(txtFirmware.Text))
                        {
                            allFilesExist = false;
                        }
                        else
                        {
                            // Firmware is kept per device kind: .ENC in the pocket set, .BIN in
                            // the other.
                            if (_device.DeviceType == Global.DeviceType.Pocket)
                            {
                                FileReloads.Instance.AddFileHistoryPocket(".ENC", txtFirmware.Text);
                            }
                            else
                            {
                                FileReloads.Instance.AddFileHistory(".BIN", txtFirmware.Text);
                            }
                        }
                    }
                    else
                    {
                        if (_device.DeviceType == Global.DeviceType.Pocket)
                        {
                            FileReloads.Instance.RemoveFileHistoryPocket(".ENC");
                        }
                        else
                        {
                            FileReloads.Instance.RemoveFileHistory(".BIN");
                        }
                    }
                    if (!String.IsNullOrEmpty(txtLandmarks.Text))
                    {
                        if (!File.Exists(txtLandmarks.Text))
                        {
                            allFilesExist = false;
                        }
                        else
                        {
                            // Landmark and configuration paths go to both history sets, whatever
                            // the device kind.
                            FileReloads.Instance.AddFileHistory(".LDB", txtLandmarks.Text);
                            FileReloads.Instance.AddFileHistoryPocket(".LDB", txtLandmarks.Text);
                        }
                    }
                    else
                    {
                        FileReloads.Instance.RemoveFileHistory(".LDB");
                        FileReloads.Instance.RemoveFileHistoryPocket(".LDB");
                    }
                    if (!String.IsNullOrEmpty(txtConfiguration.Text))
                    {
                        if (!File.Exists(txtConfiguration.Text))
                        {
                            allFilesExist = false;
                        }
                        else
                        {
                            FileReloads.Instance.AddFileHistory(".CF", txtConfiguration.Text);
                            FileReloads.Instance.AddFileHistoryPocket(".CF", txtConfiguration.Text);
                        }
                    }
                    else
                    {
                        FileReloads.Instance.RemoveFileHistory(".CF");
                        FileReloads.Instance.RemoveFileHistoryPocket(".CF");
                    }
                    if (!String.IsNullOrEmpty(txtLanguage.Text))
                    {
                        // Paths are '|'-separated, the format Window_Loaded and btnLanguage_Click
                        // build. Each takes the next numbered key, written only to the non-pocket
                        // history; paths past MAX_LANGUAGE_FILE are ignored without a check.
                        string[] languageFiles = txtLanguage.Text.Split('|');
                        // Example: with two paths and a cap of four, .LF1 and .LF2 are written,
                        // counter ends at 3, and the loop below removes .LF3 and .LF4.
                        int counter = 1;

                        foreach (string languageFile in languageFiles)
                        {
                            if (counter > Global.MAX_LANGUAGE_FILE) break;
                            // A missing file still uses up its number, so its slot is neither
                            // written nor cleared.
                            if (!File.Exists(languageFile))
                            {
                                allFilesExist = false;
                            }
                            else
                            {
                                FileReloads.Instance.AddFileHistory(".LF" + counter, languageFile);
                            }
                            counter++;
                        }
                        // Slots past the files typed are cleared.
                        for (; counter <= Global.MAX_LANGUAGE_FILE; counter++)
                        {
                            FileReloads.Instance.RemoveFileHistory(".LF" + counter);
                        }
                    }
                    else
                    {
                        // The bare ".LF" key and the numbered .LF1 to .LF3 entries are removed.
                        FileReloads.Instance.RemoveFileHistory(".LF");
                        for (int counter = 1; counter <= Global.MAX_LANGUAGE_FILE; counter++)
                        {
                            FileReloads.Instance.RemoveFileHistory(".LF" + counter);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception from the file checks or history calls is handled like a
                    // missing file and leads to the same message.
                    allFilesExist = false;
                }

                if (allFilesExist)
                {
                    // The snapshot is copied once every path is valid and stored, so the queued
                    // upload holds the files as confirmed.
                    Dictionary<String, String> files = new Dictionary<string, string>(history);

                    // Queued under the device's IMEI, so the upload is tied to this gateway.
                    FileReloads.Instance.AddPendingUpload(_device.IMEI, files);

                    if (OKButtonClicked != null)
                    {
                        // The device, not the button, is the sender, so handlers know which
                        // gateway was confirmed.
                        OKButtonClicked(_device, e);
                    }
                }
                else
                {
                    MessageBox.Show("Some file paths are not valid.", "Invalid File Path",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    // Returning skips Close, leaving the dialog open so the paths can be
                    // corrected; entries already stored by this click stay in the history.
                    return;
                }
            }

            // Reached after a successful queue or when the history is empty. In the empty case
            // _okClicked is still false, so Window_Closed raises CancelButtonClicked.
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (CancelButtonClicked != null)
            {
                CancelButtonClicked(_device, e);
            }

            // Close runs Window_Closed, where _okClicked is false, so CancelButtonClicked is
            // raised there as well as above.
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Boxes are cleared first so a key absent from the history leaves its field empty.
            txtFirmware.Text = "";
            txtLandmarks.Text = "";
            txtLanguage.Text = "";
            txtConfiguration.Text = "";
            Dictionary<String, String> fileHistory;
            if (_device.DeviceType == Global.DeviceType.Pocket)
            {
                fileHistory = FileReloads.Instance.FileHistoryPocket;
            }
            else
            {
                fileHistory = FileReloads.Instance.FileHistory;
            }
            // Keys not listed, including the numbered language keys, are skipped here; the loop
            // further down collects those.
            foreach (KeyValuePair<string, string> history in fileHistory)
            {
                switch (history.Key)
                {
                    // .BIN and .ENC both fill the firmware box; this dialog writes .ENC only to
                    // the pocket set and .BIN only to the other.
                    case ".BIN":
                        txtFirmware.Text = history.Value;
                        break;
                    case ".ENC":
                        txtFirmware.Text = history.Value;
                        break;
                    case ".LDB":
                        txtLandmarks.Text = history.Value;
                        break;
                    case ".LF":
                        txtLanguage.Text = history.Value;
                        break;
                    case ".CF":
                        txtConfiguration.Text = history.Value;
                        break;
                }
            }

            // The language controls are disabled for pocket devices, though the box still shows a
            // bare .LF entry if the pocket history has one.
            if (_device.DeviceType == Global.DeviceType.Pocket)
            {
                txtLanguage.IsEnabled = false;
                btnLanguage.IsEnabled = false;
                btnClearLanguage.IsEnabled = false;
            }
            else
            {
                txtLanguage.IsEnabled = true;
                btnLanguage.IsEnabled = true;
                btnClearLanguage.IsEnabled = true;
                // Numbered keys are read from the non-pocket history and appended with '|' after
                // any bare .LF value. Example: .LF1 = a.lf and .LF2 = b.lf with no .LF give
                // "a.lf|b.lf", which the OK handler splits back into the same slots.
                for (int counter = 1; counter <= Global.MAX_LANGUAGE_FILE; counter++)
                {
                    string res = "";
                    string key = ".LF" + counter;

                    if (FileReloads.Instance.FileHistory.TryGetValue(key, out res))
                    {
                        if (txtLanguage.Text.Length > 0)
                        {
                            txtLanguage.Text += "|";
                        }
                        txtLanguage.Text += res;
                    }
                }

            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing by any route without a recorded OK, the title-bar close included, is
            // reported as a cancel.
            if (!_okClicked)
            {
                if (CancelButtonClicked != null)
                {
                    CancelButtonClicked(_device, e);
                }
            }
        }

        private void btnFirmware_Click(object sender, RoutedEventArgs e)
        {
            _ofdOpenFile.FileName = "";
            _ofdOpenFile.Multiselect = false;
            // DefaultExt is .bin for both device kinds; only the filter differs.
            _ofdOpenFile.DefaultExt = ".BIN".ToLowerInvariant();

            if (_device.DeviceType == Global.DeviceType.Pocket)
            {
                _ofdOpenFile.Filter = "Firmware Files (ENC) | *" + ".ENC".ToLower();
            }
            else
            {
                 // Three filter entries: BIN and FW together, then each alone.
                 _ofdOpenFile.Filter = "Firmware Files (BIN, FW) | *" + ".BIN".ToLower() + ";*" + ".FW".ToLower() +
                                       "| Firmware Files (BIN) |*" + ".BIN".ToLower() + "| Firmware Files (FW) |*" +
                                       ".FW".ToLower();
            }

            // True only when the user confirms a file. The history is updated at once, before OK,
            // so a later cancel of the window does not undo it.
            if ((bool) _ofdOpenFile.ShowDialog(this))
            {
                if (_device.DeviceType == Global.DeviceType.Pocket)
                {
                    FileReloads.Instance.AddFileHistoryPocket(".ENC", _ofdOpenFile.FileName);
                }
                else
                {
                    FileReloads.Instance.AddFileHistory(".BIN", _ofdOpenFile.FileName);
                }

                txtFirmware.Text = _ofdOpenFile.FileName;
            }
        }
        private void btnLandmarks_Click(object sender, RoutedEventArgs e)
        {
            _ofdOpenFile.FileName = "";
            _ofdOpenFile.Multiselect = false;
            _ofdOpenFile.DefaultExt = ".LDB".ToLowerInvariant();
            _ofdOpenFile.Filter = "Location Directory (LDB) | *" + ".LDB".ToLowerInvariant() ;

            // Landmarks are stored in both history sets, as the OK handler does.
            if ((bool)_ofdOpenFile.ShowDialog(this))
            {
                FileReloads.Instance.AddFileHistory(".LDB", _ofdOpenFile.FileName);
                FileReloads.Instance.AddFileHistoryPocket(".LDB", _ofdOpenFile.FileName);
                txtLandmarks.Text = _ofdOpenFile.FileName;
            }
        }

        private void btnLanguage_Click(object sender, RoutedEventArgs e)
        {
            _ofdOpenFile.FileName = "";
            // Multiselect is on only here, so several language files can be picked in one go.
            _ofdOpenFile.Multiselect = true;
            _ofdOpenFile.DefaultExt = ".LF".ToLowerInvariant();
            _ofdOpenFile.Filter = "Language Files (LF) | *" + ".LF".ToLowerInvariant(); 

            string allFiles = "";
            int counter = 1;

            if ((bool)_ofdOpenFile.ShowDialog(this))
            {
                // Old numbered slots are cleared only after a confirmed pick, so dismissing the
                // picker keeps them; the bare .LF key is left in place.
                for (int i = 1; i <= Global.MAX_LANGUAGE_FILE; i++)
                    FileReloads.Instance.RemoveFileHistory(".LF" + i);
                
                foreach (string item in _ofdOpenFile.FileNames)
                {
                    // Selections past MAX_LANGUAGE_FILE are dropped from both the text box and the
                    // history.
                    if (counter > Global.MAX_LANGUAGE_FILE)
                        break;
                    
                    if (allFiles.Length > 0)
                        allFiles += "|";

                    allFiles += item;

                    FileReloads.Instance.AddFileHistory(".LF"+counter, item);

                    counter++;
                }
                txtLanguage.Text = allFiles;
            }

        }

        private void btnConfiguration_Click(object sender, RoutedEventArgs e)
        {
            _ofdOpenFile.FileName = "";
            _ofdOpenFile.Multiselect = false;
            _ofdOpenFile.DefaultExt = ".CF".ToLowerInvariant();
            _ofdOpenFile.Filter = "Configuration File (CF) | *" + ".CF".ToLowerInvariant(); 

            if ((bool)_ofdOpenFile.ShowDialog(this))
            {
                FileReloads.Instance.AddFileHistory(".CF", _ofdOpenFile.FileName);
                FileReloads.Instance.AddFileHistoryPocket(".CF", _ofdOpenFile.FileName);
                txtConfiguration.Text = _ofdOpenFile.FileName;
            }
        }

        private void btnClearFirmware_Click(object sender, RoutedEventArgs e)
        {
            txtFirmware.Text = "";
            // Only the firmware key of the current device kind is removed, mirroring how
            // btnFirmware_Click stores it.
            if (_device.DeviceType == Global.DeviceType.Pocket)
            {
                FileReloads.Instance.RemoveFileHistoryPocket(".ENC");
            }
            else
            {
                FileReloads.Instance.RemoveFileHistory(".BIN");
            }
        }

        private void btnClearLandmarks_Click(object sender, RoutedEventArgs e)
        {
            txtLandmarks.Text = "";
            FileReloads.Instance.RemoveFileHistory(".LDB");
            FileReloads.Instance.RemoveFileHistoryPocket(".LDB");
        }

        private void btnClearLanguage_Click(object sender, RoutedEventArgs e)
        {
            txtLanguage.Text = "";
            // With the bare key and every numbered slot gone, neither Window_Loaded nor the OK
            // handler finds a language file.
            FileReloads.Instance.RemoveFileHistory(".LF");
            for (int i = 1; i <= Global.MAX_LANGUAGE_FILE; i++)
                FileReloads.Instance.RemoveFileHistory(".LF" + i);
        }

        private void btnClearConfiguration_Click(object sender, RoutedEventArgs e)
        {
            txtConfiguration.Text = "";
            // Configuration is stored in both sets, so it is cleared from both.
            FileReloads.Instance.RemoveFileHistory(".CF");
            FileReloads.Instance.RemoveFileHistoryPocket(".CF");
        }

    }
}
