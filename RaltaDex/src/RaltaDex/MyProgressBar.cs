/*
 * Shows the progress of a byte-counted job in a WPF ProgressBar whose range is fixed at 0 to 1.
 * Start sets the total and shows the bar, Increment adds processed bytes, and Finish fills the
 * bar. Every update goes through Dispatcher.Invoke, so a caller on a worker thread blocks until
 * the UI thread has applied the value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Windows.Threading;


namespace RaltaDex
{
    public class MyProgressBar
    {
        
        private System.Windows.Controls.ProgressBar progressBar;
        private ulong idx;
        private ulong sz;
        
        
        public double ProgressValue
        {
            set
            {
                UpdateProgressValue(value);
            }
        }

        public void UpdateProgressValue(double value)
        {
            progressBar.Dispatcher.Invoke(DispatcherPriority.DataBind, new SendOrPostCallback(delegate
            {
                progressBar.SetValue(RangeBase.ValueProperty, value);
            }), null);
        }


        public MyProgressBar(System.Windows.Controls.ProgressBar progressBar)
        {
            this.progressBar = progressBar;
            progressBar.Minimum = 0;
            progressBar.Maximum = 1;
        }

        public void Start(ulong sz)
        {
            this.sz = sz;
            // A zero total becomes 1 so that Increment never divides by zero.
            if (sz == 0)
            {
                this.sz = 1;
            }
            this.idx = 0;

            progressBar.Dispatcher.Invoke(DispatcherPriority.DataBind, new SendOrPostCallback(delegate
            {
                progressBar.SetValue(UIElement.VisibilityProperty, Visibility.Visible);
            }), null);

            // Сбрасываем ProggressBar на 0
            UpdateProgressValue(0);
        }

        public void Increment(ulong bytes)
        {
            idx += bytes;

            // For a total of 4096, four increments of 1024 give 0.25, 0.5, 0.75 and 1. Values
            // above 1 are coerced to Maximum by the control.
            UpdateProgressValue((double)(idx) / sz);

        }



        public void Finish()
        {
            idx = sz;
            // Устанавливаем в конец, независимо от idx
            UpdateProgressValue(1);
        }
        
        
    }
}
