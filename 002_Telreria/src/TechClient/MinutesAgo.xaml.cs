/*
 * Displays how many whole minutes have passed since StartDateTime. A start time set through the
 * CLR setter or the property system goes to the view model, which computes the count at once and
 * starts a one-minute dispatcher timer. Visibility changes start or stop that timer.
 * DateTime.MinValue means no start time and sets the count to null.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Telreria.TechClient
{
    /// <summary>
    /// Interaction logic for MinutesAgo.xaml
    /// </summary>
    public partial class MinutesAgo : System.Windows.Controls.UserControl
    {
        public DateTime StartDateTime
        {
            get { return (DateTime)GetValue(StartDateTimeProperty); }
            // Code calls use this setter, while bindings go through SetValue and reach the view
            // model through OnSetStartDateTime.
            set { VM.StartDateTime = value; SetValue(StartDateTimeProperty, value); }
        }
        public static readonly DependencyProperty StartDateTimeProperty =
            DependencyProperty.Register("StartDateTime", typeof(DateTime), typeof(MinutesAgo), new PropertyMetadata(DateTime.MinValue, OnSetStartDateTime));
        private static void OnSetStartDateTime(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is MinutesAgo me)
            {
                if (args.NewValue is DateTime sdt)
                {
                    me.VM.StartDateTime = sdt;
                }
            }
        }
        public MinutesAgoViewModel VM { get; private set; }


        public MinutesAgo()
        {
            // The view model must exist before InitializeComponent, since the property callback
            // can reach VM during it.
            VM = new MinutesAgoViewModel();
            InitializeComponent();
        }

        private void MinutesAgoRoot_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            VM?.RunTimer((bool)e.NewValue);
        }

        public class MinutesAgoViewModel : ViewModelBase
        {
            private DateTime startDateTime = DateTime.MinValue;
            private int? minutesAgoCount = null;
            /// <summary>
            /// Counts how many times the value was recomputed, not minutes.
            /// </summary>
            private int minutesAgoCounted = 0;
            private DispatcherTimer? CountMinutesTimer;

            public int? MinutesAgoCount { get { return minutesAgoCount; } set { SetProperty(ref minutesAgoCount, value); } }
            public int MinutesAgoCounted { get { return minutesAgoCounted; } set { SetProperty(ref minutesAgoCounted, value); } }
            public DateTime StartDateTime
            {
                get { return startDateTime; }
                set
                {
                    try
                    {
                        SetProperty(ref startDateTime, value);

                        // Any real start time starts the timer immediately, whether or not the
                        // control is visible yet.
                        if (startDateTime > DateTime.MinValue)
                        {
                            RunTimer(true);
                        }
                        else
                        {
                            MinutesAgoCount = null;
                        }
                    }
                    catch (Exception)
                    {
                        SetProperty(ref startDateTime, DateTime.MinValue);
                        MinutesAgoCount = null;
                    }
                }
            }

            public void RunTimer(bool isVisible)
            {
                if (StartDateTime > DateTime.MinValue)
                {
                    // Computed before the timer is started, so the display does not wait up to a
                    // minute for the first tick.
                    UpdateMinutesAgo();
                    if (CountMinutesTimer == null)
                    {
                        // Created once and reused, so UpdateMinutesAgo is attached to Tick only
                        // once.
                        CountMinutesTimer = new DispatcherTimer { Interval = new TimeSpan(0, 1, 0) };
                        CountMinutesTimer.Tick += UpdateMinutesAgo;
                    }
                    if (isVisible)
                    {
                        CountMinutesTimer.Start();
                    }
                    else
                    {
                        CountMinutesTimer.Stop();
                    }
                }
                else
                {
                    MinutesAgoCount = null;
                }
            }

            private void UpdateMinutesAgo()
            {
                // Compared with UtcNow, so StartDateTime is read as UTC. Example: start 10:00:00,
                // now 10:02:59, difference 2.98 minutes, floored to 2; a start 30 seconds in the
                // future gives -0.5, floored to -1.
                var d = DateTime.UtcNow;
                MinutesAgoCounted++;
                MinutesAgoCount = (int)Math.Floor((d - StartDateTime).TotalMinutes);
            }
            /// <summary>
            /// Adapter that lets the timer's Tick event call the parameterless update.
            /// </summary>
            private void UpdateMinutesAgo(object? sender, EventArgs e)
            {
                UpdateMinutesAgo();
            }
        }
    }
}
