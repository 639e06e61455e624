/*
 * Wraps a firmware download in a user control. DoFirmDown opens the download through FirmDown,
 * starts it, and then blocks its caller in a polling loop while a System.Timers.Timer reads
 * progress and detects the end. The loop and the timer handler communicate only through the static
 * status and progress fields, so the loop ends once the handler stores a status other than
 * fdRunning. ErrorHandler records each returned code as the status and turns a nonzero code into
 * an exception. DoFirmDown and the timer handler catch that exception by closing the download. In
 * demo mode no device call is made and progress reads 100.
 */
namespace EcOnPc {
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Timers;
    using System.Windows.Forms;

    public class FirmDownCtrl : System.Windows.Forms.UserControl {
        private System.Timers.Timer Timer1;

        /// <summary>
        /// Static, so all instances share it. The timer handler writes it from
        /// FirmDown.FirmDownProgress, and the wait loop in DoFirmDown reads it.
        /// </summary>
        private static int mProgress;
        public static int Progress {
            get { return mProgress; }
        }

        private bool mDemo;
        /// <summary>
        /// Static and shared with the timer thread. The wait loop in DoFirmDown keeps running while
        /// this holds fdRunning.
        /// </summary>
        private static TFirmDownStatus mFirmDownStatus;
        public static TFirmDownStatus FirmDownStatus {
            get { return mFirmDownStatus; }
        }

        private System.ComponentModel.Container components = null;

        private Logger m_Logger;

        public FirmDownCtrl(bool demo) {
            mDemo = demo;
            InitializeComponent();
            m_Logger = new Logger("LogFiDo.Net");
            m_Logger.WriteLogLine("FirmDownCtrl");

            // Because these fields are static, constructing any instance also resets the status
            // and progress seen through every other instance.
            mFirmDownStatus = TFirmDownStatus.fdNoError;
            if (mDemo) {
                mProgress = 100;
            }
            else {
                mProgress = 0; 
            }
        }

        // firmware download 
        public void DoFirmDown() {
            if (mDemo) {
                mFirmDownStatus = TFirmDownStatus.fdNoError;
                return;
            }

            // A failure in open or start reaches this catch as an exception from ErrorHandler. It
            // skips the wait loop and closes the download, and the exception is not passed on to
            // the caller.
            try {
                // firmdown open
                m_Logger.WriteLogLine("FirmDownOpen");
                TFirmDownStatus status = FirmDown.FirmDownOpen();
                FirmDownCtrl.ErrorHandler((int)status, status.ToString());

                // do firmdown
                m_Logger.WriteLogLine("FirmDownDoDownload");
                status = FirmDown.FirmDownDoDownload(false);
                FirmDownCtrl.ErrorHandler((int)status, status.ToString());

                // The status is set to running before the timer starts, so the loop below does not
                // see the code stored by the start call and stop at once.
                mFirmDownStatus = TFirmDownStatus.fdRunning;
                Timer1.Enabled = true;
                // Blocks the calling thread. No synchronizing object is set, so the timer raises
                // Elapsed on a thread-pool thread at its default 100 ms interval, and the loop
                // only observes the shared status.
                do {
                    System.Threading.Thread.Sleep(105);
                    Trace.WriteLine("progress = " + Progress.ToString());
                    m_Logger.WriteLogLine("progress = " + Progress.ToString());
                } while (mFirmDownStatus == TFirmDownStatus.fdRunning);
            }
            catch (System.Exception) {
                // close FirmwareDownload
                FirmDown.FirmDownClose();
            }
        }

        // Clean up any resources being used.
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            if (disposing)
                Timer1.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.Timer1 = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.Timer1)).BeginInit();

            // 
            // Timer1
            // 

            this.Timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer1_Elapsed);
            ((System.ComponentModel.ISupportInitialize)(this.Timer1)).EndInit();
        }

        private void Timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            try {
                // When finished, the timer stops and ErrorHandler stores the final status before it
                // may throw, so the wait loop in DoFirmDown ends even on error.
                if (FirmDown.FirmDownIsFinished() == TFirmDownStatus.fdFinished) {
                    // The final error is read before closing, and the timer is stopped before the
                    // status is stored, so no further poll runs after the close.
                    TFirmDownStatus status = FirmDown.FirmDownError();
                    FirmDown.FirmDownClose();
                    Timer1.Enabled = false;
                    FirmDownCtrl.ErrorHandler((int)status, status.ToString());
                }
                else {
                    mFirmDownStatus = TFirmDownStatus.fdRunning;
                    mProgress = (int)FirmDown.FirmDownProgress();
                }
            }
            catch (System.Exception) {
                // close FirmwareDownload
                FirmDown.FirmDownClose();
            }
        }

        /// <summary>
        /// Casts the raw code straight into the shared status, so a zero code also ends the wait
        /// loop whenever it differs from fdRunning. The thrown message carries the status text
        /// followed by the number.
        /// </summary>
        public static void ErrorHandler(int err, string errTxt) {
            mFirmDownStatus = (TFirmDownStatus)err;
            if (err != 0)
                throw new FirmwareDownloadException(errTxt + " " + err.ToString());
        }
    }
}
