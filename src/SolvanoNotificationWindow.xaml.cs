/*
 * Notification banner that slides down from above the top centre of the work area and hides itself
 * after a countdown. PrintNotification sets the text and then queues ShowNotificationCenter on the
 * dispatcher. Text of 110 or more characters is rotated by a background thread. The show path
 * starts a 10-second timer thread that calls HideNotificationCenter. The hide path slides the
 * banner up, stops the scrolling and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace BralaRo
{
    /// <summary>
    /// Interaction logic for SolvanoNotificationWindow.xaml
    /// </summary>
    public partial class SolvanoNotificationWindow : Window
    {
        Thread scrollTextThread;
        /// <summary>
        /// Seconds left before the auto-hide; 0 means no timer thread is running. Each show call
        /// and each scroll step sets it back to 10.
        /// </summary>
        int countDown;
        /// <summary>
        /// Keep the show and hide slides from starting again while already shown, showing or
        /// hiding.
        /// </summary>
        bool isNCshown, isNCShowing, isNCHidding;

        public bool IsWindowClosed { get; private set; }

        public SolvanoNotificationWindow()
        {
            InitializeComponent();
            Rect workingArea = SystemParameters.WorkArea;

            // Starts 10 pixels above the top edge, out of sight until the slide-down.
            Top = 0 - this.Height - 10;
            Left = (workingArea.Size.Width / 2) - (this.Width / 2);

            IsWindowClosed = false;
        }

        public void PrintNotification(string Message)
        {
            ScrollText(Message);
            this.Dispatcher.BeginInvoke(new Action(() => ShowNotificationCenter()));
        }

        private void Btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            if (scrollTextThread != null && scrollTextThread.IsAlive) scrollTextThread.Abort();
            HideNotificationCenter();
        }

        private void ScrollText(string Text)
        {
            if (scrollTextThread != null && scrollTextThread.IsAlive) scrollTextThread.Abort();

            if (Text.Length < 110)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Tb_Notifications.Text = Text;
                    }));
            }
            else
            {
                scrollTextThread = new Thread(() =>
                {
                    // Ten spaces keep the end of the message apart from its start when it wraps
                    // around.
                    Text += "          ";

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Tb_Notifications.Text = Text;
                    }));
                    Thread.Sleep(1000);

                    // Moves the first character to the end every 140 ms. Text.Length steps make
                    // one full cycle, for example 130 steps, about 18 seconds, for 120 characters
                    // plus the padding.
                    for (int i = 0; i < Text.Length; i++)
                    {
                        char temp = Text[0];

                        Text = Text.Remove(0, 1);
                        Text += temp.ToString();

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Tb_Notifications.Text = Text;
                        }));

                        Thread.Sleep(140);
                        // Holding the countdown at 10 stops the auto-hide while text is still
                        // scrolling.
                        countDown = 10;
                    }

                });
                scrollTextThread.IsBackground = true;
                scrollTextThread.Start();
            }
        }

        private void ShowNotificationCenter()
        {
            if (!isNCshown && !isNCShowing)
            {
                this.Show();
                isNCShowing = true;

                // Moves one pixel every 5 ms for Height + 10 steps, ending at Top 0. This runs on
                // the UI thread, so the window is frozen while it slides.
                for (double i = 0; i < this.Height + 10; i += 1)
                {
                    this.Top += 1;
                    Thread.Sleep(5);
                }

                isNCShowing = false;
                isNCshown = true;
            }

            // At 0 no timer is running, so a new one starts. Otherwise resetting to 10 extends the
            // timer already running.
            if (countDown == 0)
            {
                countDown = 10;
                Thread closeThread = new Thread(() =>
                {
                    while (countDown > 0)
                    {
                        countDown--;
                        Thread.Sleep(1000);
                    }

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        HideNotificationCenter();
                    }));
                });
                closeThread.IsBackground = true;
                closeThread.Start();
            }
            else
            {
                countDown = 10;
            }
        }

        private void HideNotificationCenter()
        {
            if (isNCshown && !isNCHidding)
            {
                // Snaps to the top centre first, so the slide-up always starts from the same
                // place.
                this.Top = 0;
                this.Left = (SystemParameters.WorkArea.Size.Width / 2) - (this.Width / 2);
                isNCHidding = true;

                for (int i = 0; i < this.Height + 10; i++)
                {
                    this.Top -= 1;
                    Thread.Sleep(5);
                }

                this.Tb_Notifications.Text = "";
                isNCHidding = false;
                isNCshown = false;

                // The scroll thread may be null or already finished, so any exception from the
                // abort is ignored.
                try
                {
                    this.scrollTextThread.Abort();
                }
                catch { }

                this.IsWindowClosed = true;
                this.Close();
            }
        }
    }
}
