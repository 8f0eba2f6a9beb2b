/*
 * Base for view models that raise property change notices and follow the dispose pattern. A notice
 * raised on a background thread is posted to the application dispatcher and raised again there,
 * while other threads raise it directly. Disposing clears all listeners, so later notices are
 * dropped.
 */
namespace NORSAVEX.Presentation
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Threading;

    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region Private Members

        private bool _disposed;
        private static readonly DispatcherSynchronizationContext Synchronization;

        #endregion

        /// <summary>
        /// Runs once before the first use of the type, so Application.Current must already exist by
        /// then.
        /// </summary>
        static ViewModelBase()
        {
            Synchronization = new DispatcherSynchronizationContext(Application.Current.Dispatcher);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;

            if (handler == null)
            {
                return;
            }

            try
            {
                // The posted callback re-enters this method on the dispatcher thread, which is not
                // a background thread, so it takes the direct branch; the notice arrives
                // asynchronously.
                if (System.Threading.Thread.CurrentThread.IsBackground)
                {
                    Synchronization.Post(
                        s => NotifyPropertyChanged((string)s),
                        propertyName);
                }
                else
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by handlers are written out and swallowed, so the caller never
                // sees them.
                Console.WriteLine(e);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Overrides / Handlers

        #region Object Life Handling

        protected virtual void DisposeManagedResources()
        {
            // Allways Clear this to avoid calling properties after dispose
            ReleasePropertyChanged();
        }

        private void ReleasePropertyChanged()
        {
            // With no listeners left, later calls return at the null check.
            PropertyChanged = null;
        }

        protected virtual void CleanupUnmanagedResources()
        {
            // Clean unmanaged resources here
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }

                // Runs whether or not disposing is true.
                CleanupUnmanagedResources();

                _disposed = true;
            }
        }

        #endregion
        #region Constructors / Destructors

        protected ViewModelBase()
        {
        }

        #endregion
    }
}
