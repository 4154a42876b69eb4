/*
 * Runs an activation dialog. InitializeCommand fills HardwareId from HardwareInfo.GetDriveUId for
 * the drive root of Path, or of the application folder when Path is not an existing directory. The
 * user then types a LicenseId or picks a license file with BrowseCommand. ActivateCommand passes
 * the file to GalsaTixManager.Activate when it exists, and the id pair otherwise; a non-null
 * result closes the dialog with true. Exceptions go to Status, and every command is disabled while
 * IsBusy.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace GalsaTix.ViewModels
{
    public class ActivationViewModel : BaseViewModel
    {
        private string _licenseId;
        private string _hardwareId;
        private string _licenseFile;

        /// <summary>
        /// Set when resources are released. ActivateCommandExecute checks it once, after creating
        /// the manager, and then returns without activating.
        /// </summary>
        private bool _isCancelled;

        private string _status;

        public string Path { get; set; }

        public ActivationViewModel()
        {
            InitializeCommand = new AsyncCommand(InitializeCommandExecute, InitializeCommandCanExecute);
            CloseCommand = new DelegateCommand(CloseCommandExecute, CloseCommandCanExecute);
            ActivateCommand = new AsyncCommand(ActivateCommandExecute, ActivateCommandCanExecute);
            BrowseCommand = new DelegateCommand(BrowseCommandExecute, BrowseCommandCanExecute);
            CopyCommand = new DelegateCommand(CopyCommandExecute, CopyCommandCanExecute);
        }

        protected override void OnReleaseResources()
        {
            _isCancelled = true;
            base.OnReleaseResources();
        }

        private bool CanActivate()
        {
            // Activation needs either a nine-character license id with a non-empty hardware id, or
            // any license file path. Example: an eight-character id with no file is refused.
            if (!string.IsNullOrEmpty(LicenseId) && !string.IsNullOrEmpty(HardwareId) && (LicenseId.Length == 9))
            {
                return true;
            }
            // The file is not checked for existence here; ActivateCommandExecute falls back to the
            // id pair when it is missing.
            if (!string.IsNullOrEmpty(LicenseFile))
            {
                return true;
            }
            return false;
        }

        public string Status
        {
            get { return _status; }
            private set
            {
                _status = value;
                OnPropertyChanged(() => Status);
            }
        }

        public string LicenseId
        {
            get { return _licenseId; }
            set
            {
                _licenseId = value;
                OnPropertyChanged(() => LicenseId);
            }
        }

        public string HardwareId
        {
            get { return _hardwareId; }
            set
            {
                _hardwareId = value;
                OnPropertyChanged(() => HardwareId);
            }
        }

        public string LicenseFile
        {
            get { return _licenseFile; }
            set
            {
                _licenseFile = value;
                OnPropertyChanged(() => LicenseFile);
            }
        }

        public ICommand CloseCommand { get; private set; }

        public ICommand InitializeCommand { get; private set; }

        public ICommand BrowseCommand { get; private set; }

        public ICommand ActivateCommand { get; private set; }

        public ICommand CopyCommand { get; private set; }

        #region CopyCommand

        private bool CopyCommandCanExecute(object obj)
        {
            return !IsBusy;
        }

        private void CopyCommandExecute(object obj)
        {
            try
            {
                // Clipboard errors are ignored, as is the exception from a null HardwareId.
                Clipboard.SetText(HardwareId);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region CloseCommand

        private bool CloseCommandCanExecute(object obj)
        {
            return !IsBusy;
        }

        private void CloseCommandExecute(object obj)
        {
            OnClose(false);
        }

        #endregion

        #region BrowseCommand

        private bool BrowseCommandCanExecute(object obj)
        {
            return !IsBusy;
        }

        private void BrowseCommandExecute(object obj)
        {
            try
            {
                var dialog = new OpenFileDialog();
                // Only *.license files are listed.
                dialog.Filter = ".aformat File(*.license)|*.license";
                dialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Only a confirmed choice replaces LicenseFile; cancelling leaves it as it was.
                if (dialog.ShowDialog().Value)
                {
                    LicenseFile = dialog.FileName;
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region ActivateCommand

        private bool ActivateCommandCanExecute(object arg)
        {
            return !IsBusy && CanActivate();
        }

        private void ActivateCommandExecute(object obj)
        {
            try
            {
                // Clears the previous error before a new attempt.
                Status = null;
                IsBusy = true;

                GalsaTix license = null;

                var manager = new GalsaTixManager(ApplicationType, Path);
                if (_isCancelled) return;

                // A file path that no longer exists falls back to LicenseId and HardwareId, which
                // may be empty when only a file was given.
                if (!string.IsNullOrEmpty(LicenseFile) && File.Exists(LicenseFile))
                {
                    license = manager.Activate(LicenseFile);
                }
                else
                {
                    license = manager.Activate(LicenseId, HardwareId);
                }
                // A null license keeps the dialog open with Status still empty.
                if (license != null)
                {
                    OnClose(true);
                }
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                // Reset in finally, so the commands become available again even after an
                // exception.
                IsBusy = false;
            }
        }

        #endregion

        public string ApplicationType { get; set; }

        #region InitializeCommand

        private bool InitializeCommandCanExecute(object arg)
        {
            return !IsBusy;
        }

        private void InitializeCommandExecute(object obj)
        {
            try
            {
                IsBusy = true;

                var directory = AppDomain.CurrentDomain.BaseDirectory;
                // Path is used only when it names an existing directory.
                if (!string.IsNullOrEmpty(this.Path) && System.IO.Directory.Exists(this.Path))
                {
                    directory = this.Path;
                }

                // Example: "C:\Apps\Tool" gives "C:\".
                var drive = System.IO.Path.GetPathRoot(directory);
                HardwareId = HardwareInfo.GetDriveUId(drive);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion
    }
}
