/*
 * Shows a modal activation window bound to an ActivationViewModel. The static ShowDialog builds
 * the window on the application dispatcher's thread, passes the view model the application type
 * and path, and blocks until the window closes. When the window loads, the view model's
 * InitializeCommand runs once. The view model ends the dialog through its CloseRequest event, and
 * closing detaches that handler and releases the view model's resources.
 */
using System;
using System.Windows;
using GalsaTix;

namespace Views
{
    public partial class ActivationDialog : Window
    {
        private GalsaTix.ViewModels.ActivationViewModel _viewModel;

        private ActivationDialog()
        {
            InitializeComponent();
            this.Loaded += ActivationDialog_Loaded;
            DataContext = _viewModel = new GalsaTix.ViewModels.ActivationViewModel();
            _viewModel.CloseRequest += _viewModel_CloseRequest;
        }

        private void _viewModel_CloseRequest(bool dialogResult)
        {
            // CloseRequest may be raised from another thread, while DialogResult and Close must
            // run on the window's thread, so the call is marshalled there when needed.
            if (this.Dispatcher.CheckAccess())
            {
                DialogResult = dialogResult;
                Close();
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    DialogResult = dialogResult;
                    Close();
                }));
            }
        }

        private void ActivationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so that initialization runs only on the first Loaded event.
            this.Loaded -= ActivationDialog_Loaded;

            if (_viewModel.InitializeCommand.CanExecute(null))
                _viewModel.InitializeCommand.Execute(null);
        }

        internal static bool ShowDialog(string applicationType, string path = null)
        {
            if (applicationType == null)
                throw new ArgumentNullException(Serifis.SI_0030);

            bool result = false;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                var view = new ActivationDialog();
                view._viewModel.ApplicationType = applicationType;
                view._viewModel.Path = path;

                // The dialog returns true only when CloseRequest passes true; closing the window
                // any other way gives false.
                result = view.ShowDialog().Value;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    var view = new ActivationDialog();
                    view._viewModel.Path = path;
                    view._viewModel.ApplicationType = applicationType;

                    result = view.ShowDialog().Value;
                }));
            }

            return result;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _viewModel.CloseRequest -= _viewModel_CloseRequest;
            _viewModel.ReleaseResources();
        }
    }
}
