/*
 * Base for view models. It raises PropertyChanged by name from property expressions and keeps a
 * busy flag whose updates always run on the WPF dispatcher thread. It sends close requests to the
 * UI thread and rethrows their exceptions to the caller. ReleaseResources runs a hook and then
 * raises ResourcesReleased even if the hook fails. IDataErrorInfo reports no errors unless Error
 * is overridden.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace GalsaTix.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        private bool _isBusy;

        #region Properties
        public virtual bool IsBusy
        {
            get { return _isBusy; }
            protected set
            {
                // Off the UI thread, the update is sent with the synchronous Invoke, so the caller
                // continues only after listeners and the requery have run.
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                           {
                               _isBusy = value;
                               OnPropertyChanged(() => IsBusy);
                               OnBusyChanged(_isBusy);
                               // Makes WPF re-query CanExecute, so commands that test !IsBusy
                               // enable or disable at once.
                               CommandManager.InvalidateRequerySuggested();
                           }));
                }
                else
                {
                    _isBusy = value;
                    OnPropertyChanged(() => IsBusy);
                    OnBusyChanged(_isBusy);
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public virtual bool IsSavable { get; protected set; }

        public bool IsValid
        {
            get
            {
                // True while Error is null or empty, which is the case unless a subclass overrides
                // Error.
                return string.IsNullOrEmpty(Error);
            }
        }
        #endregion

        #region Events

        public event DialogResultHandler CloseRequest;
        public event PropertyChangedEventHandler PropertyChanged;
        public event IsBusyChangedHandler IsBusyChanged;

        #endregion

        ~BaseViewModel()
        {

        }

        protected BaseViewModel()
        {
        }

        #region IDataErrorInfo

        string IDataErrorInfo.this[string propertyName]
        {
            get
            {
                return null;
            }
        }

        public virtual string Error
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region Event Handlers

        protected void OnBusyChanged(bool state)
        {
            if (IsBusyChanged != null)
            {
                IsBusyChanged(state);
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        protected void OnPropertyChanged()
        {

            if (PropertyChanged != null)
            {
                // An empty property name tells WPF bindings that every property may have changed.
                PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        protected virtual void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            // Expects a lambda such as () => Status whose body is a member access. Any other body
            // makes body null, and the next line throws NullReferenceException.
            var body = property.Body as MemberExpression;
            var member = body.Member;

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(member.Name));
            }
        }


        protected void OnClose(bool dialogresult)
        {
            // Holds an exception thrown by a close handler on the dispatcher thread, so it can be
            // rethrown on the calling thread.
            Exception ex = null;
            if (CloseRequest != null)
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    CloseRequest(dialogresult);
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            CloseRequest(dialogresult);
                        }
                        catch (Exception tex)
                        {
                            ex = tex;
                        }
                    }));
                }
                if (ex != null)
                {
                    throw ex;
                }
            }
        }


        #endregion

        #region Methods
        public event EventHandler ResourcesReleased;

        /// <summary>
        /// Exceptions from OnReleaseResources are swallowed, and ResourcesReleased is raised in
        /// either case.
        /// </summary>
        public void ReleaseResources()
        {
            try
            {
                OnReleaseResources();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (ResourcesReleased != null)
                {
                    ResourcesReleased(this, EventArgs.Empty);
                }
            }
        }

        protected virtual void OnReleaseResources()
        {
        }


        #endregion
    }
}
