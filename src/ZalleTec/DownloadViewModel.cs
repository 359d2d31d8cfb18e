/*
 * Runs a download on a BackgroundWorker and exposes its progress and a running log for binding.
 * StartDownload passes the set id, destination and stream flag to the worker, whose DoWork hands
 * them and the worker itself to InstallClientCore.Download; progress reports update
 * DownloadProgress and append timestamped text to DownloadDetails. For non-stream downloads a
 * one-second DispatcherTimer also nudges progress forward between real reports. On completion the
 * timer stops, an error or cancellation is written to the details, and DownloadComplete reports
 * whether the run ended without either.
 */
using System;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel;

using Worms.UI.WPF.ViewModels;
using Worms.UI.WPF.Commands;

namespace ZalleTec
{
    public class DownloadViewModel : ViewModelBase 
    {
        /// <summary>
        /// Bundles StartDownload's arguments because RunWorkerAsync carries a single object.
        /// </summary>
        private class WorkerParams
        {
            public Guid InstallationSetId;
            public string DownloadDestination;
            public bool UseStream;
        }

        public delegate void DownloadCompleteHandler(bool success);
        public event DownloadCompleteHandler DownloadComplete;

        public DownloadViewModel(InstallClientCore installClientCore)
        {
            installClientCore_ = installClientCore;
            installWorker_ = new BackgroundWorker();
            installWorker_.WorkerReportsProgress = true;
            installWorker_.WorkerSupportsCancellation = true;
            installWorker_.DoWork += DoDownloadWork_;
            installWorker_.ProgressChanged += OnDownloadProgressChanged_;
            installWorker_.RunWorkerCompleted += OnDownloadCompleted_;
        }

        public ICommand CancelCommand
        {
            get { return cancelCommand_ ?? (cancelCommand_ = new DelegateCommand(OnCancel_, CanCancel_)); }
        }

        public int DownloadProgress
        {
            get { return downloadProgress_; }
            set
            {
                downloadProgress_ = value;
                RaisePropertyChanged(nameof(DownloadProgress));
            }
        }

        public string DownloadDetails
        {
           get { return downloadDetails_; }
            set
            {
                downloadDetails_ = value;
                RaisePropertyChanged(nameof(DownloadDetails));
            }
        }

        /// <summary>
        /// The timer stops when the download completes and only moves progress between 10 and 95,
        /// so real progress reports still set the start and the end.
        /// </summary>
        public void StartDownload(Guid installationSetId, string filename, bool useStream)
        {
            // RunWorkerAsync throws if the worker is still busy, so StartDownload must not be
            // called again until the previous run has completed.
            installWorker_.RunWorkerAsync(new WorkerParams() { InstallationSetId = installationSetId, DownloadDestination = filename, UseStream= useStream });
            if (!useStream)
            {
                timer_ = new DispatcherTimer();
                timer_.Tick += TimerTick_;
                timer_.Interval = new TimeSpan(0, 0, 1);
                timer_.Start();
            }
        }

        private void DoDownloadWork_(object sender, DoWorkEventArgs e)
        {
            // These run on the worker thread, so their PropertyChanged notifications are raised
            // from there.
            DownloadProgress = 0;
            DownloadDetails = "Client will close on completion.\n";

            var backgroundWorker = sender as BackgroundWorker;

            if(!(e.Argument is WorkerParams workerParams))
            {
                return;
            }

            // Download receives the worker and the event args, which give it progress reporting
            // and the cancellation state; an exception thrown here arrives as e.Error in
            // OnDownloadCompleted_.
            installClientCore_.Download(workerParams.InstallationSetId, workerParams.DownloadDestination, workerParams.UseStream, backgroundWorker, e);
        }

        private void OnDownloadProgressChanged_(object sender, ProgressChangedEventArgs e)
        {
            DownloadProgress = e.ProgressPercentage;
            if (e.UserState != null)
            {
                // Each message gets a local-time prefix and is appended as given, so messages must
                // carry their own line breaks.
                DownloadDetails += $"{DateTime.Now:T}: " + (string)e.UserState;
            }
        }
        private void OnDownloadCompleted_(object sender, RunWorkerCompletedEventArgs e)
        {
            // timer_ is only created for non-stream downloads, hence the null check.
            timer_?.Stop();
            if (e.Error != null)
            {
                DownloadProgress = 0;
                DownloadDetails += "Exception: " + e.Error + "\nOperation aborted.\n";
                ExceptionWindow.Show(e.Error);
            }

            if (e.Cancelled)
            {
                DownloadProgress = 0;
                DownloadDetails += "User cancelled operation.\n";
            }
            // There is no null check, so a handler must be attached before the download starts;
            // the result is true only when there was neither an error nor a cancellation.
            DownloadComplete.Invoke(e.Error == null && !e.Cancelled);
        }

        private void OnCancel_()
        {
            // Once cancellation is requested, further clicks do nothing; CancelAsync only sets the
            // request, which the download code has to observe.
            if (installWorker_.CancellationPending)
            {
                return;
            }

            if (installWorker_.IsBusy )
            {
                DownloadDetails += "Cancelling...\n";
                installWorker_.CancelAsync();
            }
        }
        private bool CanCancel_()
        {
            return installWorker_.IsBusy;
        }

        /// <summary>
        /// Closes 1/30 of the remaining gap each second, and at least 1, so the estimate creeps up
        /// to 95 and stops there.
        /// </summary>
        private void TimerTick_(object sender, EventArgs e)
        {
            if (DownloadProgress >= 10 && DownloadProgress < 95)
            { 
                // At 40 the step is (100-40)/30 = 2, giving 42; from 71 up the integer division
                // yields 0 and Max lifts it to 1. Below 10 the timer does nothing, so a real
                // report has to reach 10 first.
                DownloadProgress += Math.Max(1, (100 -DownloadProgress) / 30);
            }
        }

        DelegateCommand cancelCommand_;
        DispatcherTimer timer_;
        int downloadProgress_;
        string downloadDetails_;
        readonly BackgroundWorker installWorker_;
        readonly InstallClientCore installClientCore_;
    }
}
