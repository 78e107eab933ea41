/*
 * Shows a modeless progress dialog that follows a ProgressIndication object through its events.
 * Display attaches the indication through the Progress setter, shows the form and disables its
 * owner. A task start picks either a determinate bar or, for zero pieces of work, a marquee bar.
 * Each progress step updates the bar, an estimated remaining or elapsed time, the task text and,
 * when supported, the taskbar progress; job stop detaches the indication, re-enables the owner and
 * closes or hides the form. Each event handler runs its helper either directly or through Invoke
 * on the form that Display found needed it. Cancel only raises Abort, which reaches the worker
 * through the Cancel field of the next progress step.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Nevron.UI.WinForm.Controls;
using Lanlara.LogRoute;
using Windows7.DesktopIntegration;
using Lanlara.Xml.UI;
using Lanlara.Xml.Properties;

namespace Lanlara.Xml
{
    /// <summary>
    /// Progress window driven by ProgressIndication events; one instance can be reused through
    /// repeated Display calls when it hides rather than closes after a job.
    /// </summary>
    public class ProgressDialog : LocalizableDialog
    {
        /// <summary>
        /// Интервал времени,спустя который отображается расчитанное времы (в секундах)
        /// </summary>
        private const int secsBeforeShowEstimated = 10;
        /// <summary>
        /// Интервал времени, между коррекциями времени, спустя который отображается расчитанное времы (в секундах)
        /// </summary>
        private const int secsBetweenCorrectionEstimated = 3;

        /// <summary>
        /// Отменить выполняющийся индикатором процесс
        /// </summary>
        protected bool Abort;
        /// <summary>
        /// Индикатор будет имитировать ход работ во времени (индикатор -"бегунок"), так как неизвестно общее кол-во 
        /// работ и их продолжительность
        /// </summary>
        private bool isMarquee;
        /// <summary>
        /// Объект, контролирующий отображение процесса прогресса
        /// </summary>
        private ProgressIndication progressIndication;
        /// <summary>
        /// Use Windows7TaskBar Extensions
        /// </summary>
        private readonly bool allowWin7Extensions;
        /// <summary>
        /// Описание текущей выполняющейся задачи
        /// </summary>
        private string taskText;
        /// <summary>
        /// Закрыть окно с прогрессом после завершения работ или просто сделать его невидимым
        /// </summary>
        private readonly bool closeAfterJobStop;
        /// <summary>
        /// Отображать диалог в качестве топ мост
        /// </summary>
        private readonly bool showAsTopMost;
        /// <summary>
        /// Объект, выполняющий делегат методов через invoke
        /// </summary>
        private Form invokeForm;
        /// <summary>
        /// Время начала выполнения текущей задачи
        /// </summary>
        private DateTime startTaskDateTime;
        /// <summary>
        /// Время, когда нужно начать выводить время работающей задачи
        /// </summary>
        private DateTime startShowEstimatedDateTime;

        private readonly IContainer components;


        public ProgressDialog(bool closeAfterJob = true, bool showTopMost = false)
        {
            // Localize runs after InitializeComponent so that the controls it works on already
            // exist.
            InitializeComponent();
            Localize();
            showAsTopMost = showTopMost;
            closeAfterJobStop = closeAfterJob;
            // Overrides the TopMost = true that InitializeComponent sets, so the dialog is
            // top-most only when showTopMost is passed.
            TopMost = showAsTopMost;

            //проверка на поддержку вин7 расширений
            OperatingSystem os = Environment.OSVersion;
            // Accepts version 6.1 and higher, so 6.1 and 10.0 pass while 6.0 fails; the second
            // clause is needed because Minor >= 1 alone would reject versions such as 10.0.
            allowWin7Extensions = ((os.Version.Major >= 6) && (os.Version.Minor >= 1)) ||
                                  ((os.Version.Major > 6));
            if (allowWin7Extensions)
                try
                {
                    Windows7Taskbar.AllowTaskbarWindowMessagesThroughUIPI();
                    Windows7Taskbar.SetCurrentProcessAppId("TaskbarManaged");
                }
                catch
                {
                    // Any failure while setting up the taskbar turns off all taskbar progress
                    // calls for this instance, so later handlers never touch Windows7Taskbar.
                    allowWin7Extensions = false;
                }
        }

        /// <summary>
        /// Инициализировать и отобразить диалоговое окно с ходом прогресса
        /// </summary>
        public void Display(ProgressIndication progressI, string jobName, IWin32Window parent = null)
        {
            // invokeForm is reset on each Display, so the marshalling choice made here holds for
            // every handler until the next Display call.
            invokeForm = null;
            if (parent == null && Application.OpenForms.Count > 0)
            {
                // With no parent given, the most recently opened application form becomes the
                // owner. If that form reports InvokeRequired, the caller is not on its UI thread,
                // and it is kept for marshalling.
                parent = Application.OpenForms[Application.OpenForms.Count - 1];
                if (Application.OpenForms[Application.OpenForms.Count - 1].InvokeRequired)
                    invokeForm = Application.OpenForms[Application.OpenForms.Count - 1];
            }

            if (invokeForm!=null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => DisplayHelper(progressI, jobName, parent)));
                return;
            }

            DisplayHelper(progressI, jobName, parent);
        }

        private void DisplayHelper(ProgressIndication progressI, string jobName, IWin32Window parent)
        {
            try
            {
                Text = jobName;
                // Clears any cancel left over from a previous job, because Abort is copied into
                // every progress step.
                Abort = false;
                // Detaches the previous indication's handlers before attaching the new one, so
                // events from an old job no longer reach this dialog.
                Progress = progressI;

                if (parent != null)
                {
                    if (showAsTopMost)
                    {
                        // The true/false toggle runs before Show, so a dialog shown over an owner
                        // ends up not top-most, even if the constructor set it.
                        TopMost = true;
                        TopMost = false;
                    }
                    Show(parent);
                    // The owner stays disabled until job stop, Cancel or an aborted step enables
                    // it again.
                    Owner.Enabled = false;
                }
                else
                {
                    if (showAsTopMost)
                        TopMost = true;
                    Show();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so Display never throws; the dialog may then simply
                // not appear.
                Log.Write(ex);
            }
        }

        //обработчик на прогресс (шаг работ)
        private void dialog_OnProgressStep(ProgressIndication.OnProgressStepHandlerArgs args)
        {
            if (invokeForm!=null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => dialog_OnProgressStepHelper(args)));
                return;
            }

            dialog_OnProgressStepHelper(args);
        }

        private void dialog_OnProgressStepHelper(ProgressIndication.OnProgressStepHandlerArgs args)
        {
            try
            {
                if (!isMarquee)
                {
                    // Raising Maximum to fit a step larger than the planned count keeps the Value
                    // assignment within the bar's range.
                    if (args.Progress > progress.Properties.Maximum)
                        progress.Properties.Maximum = args.Progress;

                    progress.Properties.Value = args.Progress;
                    //интервал до показа времени, оставшегося до завершения задачи, интервал между текущей оценкой выполнения задачи
                    DateTime currDateTime = DateTime.Now;
                    if (currDateTime >= startShowEstimatedDateTime)
                    {
                        // For example, Minimum 0, Maximum 200 and Value 50 give 25. When Maximum
                        // equals Minimum, the value is taken as 100 so that the division below is
                        // never by zero.
                        int progressPerCentNow = progress.Properties.Maximum != progress.Properties.Minimum ?
                            (progress.Properties.Value * 100) / (progress.Properties.Maximum - progress.Properties.Minimum) : 100;
                        // At 0 percent nothing is shown, but the next check is still rescheduled
                        // three seconds later.
                        if (progressPerCentNow != 0)
                        {
                            long currProgressTime = (currDateTime - startTaskDateTime).Ticks;
                            //вычислить примерное время, оставшееся на выполнение задачи в тиках
                            long remainder = (100 - progressPerCentNow) * (currProgressTime / progressPerCentNow);
                            DateTime estimatedDateTime = new DateTime(currDateTime.Ticks + remainder);
                            //вычислить время до окончания задачи
                            TimeSpan estimatedTime = estimatedDateTime - currDateTime;
                            if (!estimatedTimeLabel.Visible)
                                estimatedTimeLabel.Visible = true;
                            // Only the Hours, Minutes and Seconds components of the TimeSpan are
                            // passed to the localized format.
                            estimatedTimeLabel.Text = string.Format(Messages.Get("EstimatedProgress"), estimatedTime.Hours, estimatedTime.Minutes, estimatedTime.Seconds);
                        }
                        startShowEstimatedDateTime = currDateTime.AddSeconds(secsBetweenCorrectionEstimated);
                    }
                }
                else
                {
                    //вычислить пройденное время
                    DateTime currDateTime = DateTime.Now;
                    if (currDateTime >= startShowEstimatedDateTime)
                    {
                        // In marquee mode the total amount of work is unknown, so the label shows
                        // elapsed time instead of a remaining estimate.
                        TimeSpan passedTime = currDateTime - startTaskDateTime;
                        if (!estimatedTimeLabel.Visible)
                            estimatedTimeLabel.Visible = true;
                        estimatedTimeLabel.Text = string.Format(Messages.Get("PassedProgress"), passedTime.Hours, passedTime.Minutes, passedTime.Seconds);
                        startShowEstimatedDateTime = currDateTime.AddSeconds(secsBetweenCorrectionEstimated);
                    }
                }
                // Taskbar progress goes on the owner's window when there is one, because the
                // dialog itself has ShowInTaskbar set to false.
                var handle = Owner != null ? Owner.Handle : Handle;
                if (allowWin7Extensions)
                {
                    Windows7Taskbar.SetProgressState(handle, isMarquee ? Windows7Taskbar.ThumbnailProgressState.Indeterminate : Windows7Taskbar.ThumbnailProgressState.Normal);
                    if (!isMarquee)
                    {
                        //показать в заголовке приложения прогресс
                        ulong max = (ulong)(progress.Properties.Maximum - progress.Properties.Minimum);
                        ulong value = (ulong)(progress.Properties.Value - progress.Properties.Minimum);
                        Windows7Taskbar.SetProgressValue(handle, value, max);
                    }
                }

                //обновить отображаемый текст текущей задачи
                if (!string.IsNullOrEmpty(args.Text) && taskText != args.Text)
                {
                    taskText = args.Text;
                    currentTask.Item.Text = taskText;
                    currentTask.Update();
                }

                // A non-zero CustomProgress is appended to the task text, e.g. "Loading (42)". It
                // is rebuilt from taskText on each step, so the suffix does not pile up.
                if (args.CustomProgress != 0)
                    currentTask.Item.Text = string.Format("{0} ({1})", taskText, args.CustomProgress); //значение, возвращаемое задачей если она делает свою работу

                //если нажали на кнопку cancel
                args.Cancel = Abort;
                //передать сообщение очереди форме
                Application.DoEvents();

                // After a cancel the owner is re-enabled and the taskbar cleared here as well,
                // because the job may end without raising job stop.
                if (Abort && Owner != null)
                    Owner.Enabled = true;
                if (Abort && allowWin7Extensions)
                    Windows7Taskbar.SetProgressState(handle, Windows7Taskbar.ThumbnailProgressState.NoProgress);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        //обработчик на события - начало задачи
        protected virtual void dialog_OnTaskStarted(string taskDescription, int piecesOfWork, bool cancelEnabled)
        {
            if (invokeForm != null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => dialog_OnTaskStartedHelper(taskDescription, piecesOfWork, cancelEnabled)));
                return;
            }
            dialog_OnTaskStartedHelper(taskDescription, piecesOfWork, cancelEnabled);

        }

        private void dialog_OnTaskStartedHelper(string taskDescription, int piecesOfWork, bool cancelEnabled)
        {
            try
            {
                taskText = taskDescription;
                currentTask.Item.Text = taskText;
                currentTask.Update();
                // Zero pieces of work means the total is unknown, which selects the marquee bar;
                // the two bars share one position and only one is visible at a time.
                isMarquee = piecesOfWork == 0;
                if (isMarquee)
                {
                    waitingProgress.Visible = true;
                    progress.Visible = false;
                    waitingProgress.BeginWait();
                }
                else
                {
                    progress.Properties.Maximum = piecesOfWork;
                    // Value is reset before the first step, and the remaining-time estimate counts
                    // from this point.
                    progress.Properties.Value = 0;
                    waitingProgress.Visible = false;
                    progress.Visible = true;
                }
                //убрать отображение кол-ва оставшихся сек.
                estimatedTimeLabel.Visible = false;
                //расчитать время, когда нужно отображать примерное время выпрления задачи
                startTaskDateTime = DateTime.Now;
                startShowEstimatedDateTime = startTaskDateTime.AddSeconds(secsBeforeShowEstimated);

                // Each task decides for itself whether the Cancel button can be pressed.
                cancel.Enabled = cancelEnabled;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        //обработчик на события - остановка работ
        private void dialog_OnJobStopped()
        {
            if (invokeForm != null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => dialog_OnJobStoppedHelper()));
                return;
            }
            dialog_OnJobStoppedHelper();
        }

        private void dialog_OnJobStoppedHelper()
        {
            try
            {
                // EndWait runs only in marquee mode, matching the only case where BeginWait was
                // called.
                if (isMarquee)
                    waitingProgress.EndWait();
                taskText = null;
                currentTask.Item.Text = taskText;
                currentTask.Update();
                // Clearing Progress detaches all five handlers, so later events from that
                // indication are ignored.
                if (progress != null)
                    Progress = null;

                if (Owner != null)
                    Owner.Enabled = true;

                if (allowWin7Extensions)
                {
                    var handle = Owner != null ? Owner.Handle : Handle;
                    Windows7Taskbar.SetProgressState(handle, Windows7Taskbar.ThumbnailProgressState.NoProgress);
                }

                // Close ends the form for good, while hiding keeps it so that Display can be
                // called again with a new indication.
                if (closeAfterJobStop)
                    Close();
                else
                    Visible = false;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }


        //кнопка cancel
        private void cancel_Click(object sender, EventArgs e)
        {
            if (invokeForm != null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => cancel_ClickHelper(sender, e)));
                return;
            }
            cancel_ClickHelper(sender, e);
        }

        private void cancel_ClickHelper(object sender, EventArgs e)
        {
            try
            {
                // Sets only the flag; the job sees it through args.Cancel on its next progress
                // step.
                Abort = true;
                if (Owner != null)
                    Owner.Enabled = true;
                if (allowWin7Extensions)
                {

                    var handle = Owner != null ? Owner.Handle : Handle;
                    Windows7Taskbar.SetProgressState(handle, Windows7Taskbar.ThumbnailProgressState.NoProgress);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        //обработчик на продолжение работ
        private void progressI_OnResume()
        {
            if (invokeForm != null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => progressI_OnResumeHelper()));
                return;
            }
            progressI_OnResumeHelper();
        }

        private void progressI_OnResumeHelper()
        {
            try
            {
                // Restarts the marquee animation stopped by pause and restores the taskbar state
                // that pause had set to Paused.
                if (isMarquee)
                    waitingProgress.BeginWait();
                if (allowWin7Extensions)
                {

                    var handle = Owner != null ? Owner.Handle : Handle;
                    Windows7Taskbar.SetProgressState(handle, isMarquee ? Windows7Taskbar.ThumbnailProgressState.Indeterminate : Windows7Taskbar.ThumbnailProgressState.Normal);
                }
                // Shows the dialog again if the pause had hidden it.
                if (!Visible)
                    Visible = true;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        //обработчик на паузу работ
        private void progressI_OnPause(bool hide)
        {
            if (invokeForm != null)
            {
                //вызов из потоков данного объекта вызовет exception - использовать invoke формы приложения
                invokeForm.Invoke(new MethodInvoker(() => progressI_OnPauseHelper(hide)));
                return;
            }
            progressI_OnPauseHelper(hide);

        }

        private void progressI_OnPauseHelper(bool hide)
        {
            try
            {
                // The marquee animation is stopped while paused and restarted by resume.
                if (isMarquee)
                    waitingProgress.EndWait();
                if (allowWin7Extensions)
                {

                    var handle = Owner != null ? Owner.Handle : Handle;
                    Windows7Taskbar.SetProgressState(handle, Windows7Taskbar.ThumbnailProgressState.Paused);
                }
                // The job decides whether a paused dialog stays visible.
                if (hide)
                    Visible = false;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Отображаемый объект прогресса
        /// </summary>
        private ProgressIndication Progress
        {
            // Set-only property: every assignment first unsubscribes from the old indication, so
            // events are never attached twice and a replaced indication cannot drive this dialog.
            set
            {
                //отключить существующий объект, чтобы не возникало Exception при вызове свойст
                if (progressIndication != null)
                {
                    progressIndication.OnJobStopped -= dialog_OnJobStopped;
                    progressIndication.OnTaskStarted -= dialog_OnTaskStarted;
                    progressIndication.OnProgressStep -= dialog_OnProgressStep;
                    progressIndication.OnPause -= progressI_OnPause;
                    progressIndication.OnResume -= progressI_OnResume;
                    progressIndication = null;
                }
                progressIndication = value;
                if (value != null)
                {
                    progressIndication.OnJobStopped += dialog_OnJobStopped;
                    progressIndication.OnTaskStarted += dialog_OnTaskStarted;
                    progressIndication.OnProgressStep += dialog_OnProgressStep;
                    progressIndication.OnPause += progressI_OnPause;
                    progressIndication.OnResume += progressI_OnResume;
                }
            }
        }



        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base Dispose also disposes the child controls added to Controls.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.progress = new Nevron.UI.WinForm.Controls.NProgressBar();
            this.waitingProgress = new Nevron.UI.WinForm.Controls.NWaitingBar();
            this.cancel = new Nevron.UI.WinForm.Controls.NButton();
            this.decorator = new Nevron.UI.WinForm.Controls.NDecorator();
            this.currentTask = new Nevron.UI.WinForm.Controls.NRichTextLabel();
            this.estimatedTimeLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.decorator)).BeginInit();
            this.decorator.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.currentTask)).BeginInit();
            this.SuspendLayout();
            // 
            // progress
            // 
            this.progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progress.Location = new System.Drawing.Point(12, 64);
            this.progress.Name = "progress";
            this.progress.Properties.ShowText = true;
            this.progress.Properties.Style = Nevron.UI.WinForm.Controls.ProgressBarStyle.Continuous;
            this.progress.Size = new System.Drawing.Size(270, 23);
            this.progress.TabIndex = 1;
            // 
            // waitingProgress
            // 
            this.waitingProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.waitingProgress.Location = new System.Drawing.Point(12, 64);
            this.waitingProgress.Name = "waitingProgress";
            this.waitingProgress.Properties.Style = Nevron.UI.WinForm.Controls.ProgressBarStyle.Continuous;
            this.waitingProgress.Properties.WaitSize = 80;
            this.waitingProgress.Size = new System.Drawing.Size(270, 23);
            this.waitingProgress.TabIndex = 1;
            // 
            // cancel
            // 
            this.cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.cancel.Location = new System.Drawing.Point(207, 99);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "%DialogCancel%";
            this.cancel.UseVisualStyleBackColor = false;
            this.cancel.Click += new System.EventHandler(this.cancel_Click);
            // 
            // decorator
            // 
            this.decorator.Controls.Add(this.estimatedTimeLabel);
            this.decorator.Controls.Add(this.cancel);
            this.decorator.Controls.Add(this.progress);
            this.decorator.Controls.Add(this.waitingProgress);
            this.decorator.Controls.Add(this.currentTask);
            this.decorator.Dock = System.Windows.Forms.DockStyle.Fill;
            this.decorator.Location = new System.Drawing.Point(0, 0);
            this.decorator.Name = "decorator";
            this.decorator.Size = new System.Drawing.Size(294, 134);
            this.decorator.TabIndex = 3;
            // 
            // currentTask
            // 
            this.currentTask.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.currentTask.BackColor = System.Drawing.Color.Transparent;
            this.currentTask.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.currentTask.FillInfo.Color = System.Drawing.Color.Transparent;
            this.currentTask.FillInfo.Draw = false;
            this.currentTask.FillInfo.FillStyle = Nevron.UI.WinForm.Controls.FillStyle.Color;
            this.currentTask.FillInfo.Gradient1 = System.Drawing.Color.Transparent;
            this.currentTask.FillInfo.Gradient2 = System.Drawing.Color.Transparent;
            this.currentTask.FillInfo.HatchStyle = System.Drawing.Drawing2D.HatchStyle.Horizontal;
            this.currentTask.Item.ActionButton = System.Windows.Forms.MouseButtons.None;
            this.currentTask.Item.ContentAlign = System.Drawing.ContentAlignment.TopLeft;
            this.currentTask.Item.Padding = new Nevron.UI.NPadding(12, 7, 12, 7);
            this.currentTask.Location = new System.Drawing.Point(0, 0);
            this.currentTask.Margin = new System.Windows.Forms.Padding(0);
            this.currentTask.Name = "currentTask";
            this.currentTask.ShadowInfo.Color = System.Drawing.Color.Transparent;
            this.currentTask.ShadowInfo.Draw = false;
            this.currentTask.ShadowInfo.OffsetX = 0;
            this.currentTask.ShadowInfo.OffsetY = 0;
            this.currentTask.ShadowInfo.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            this.currentTask.ShadowInfo.Style = Nevron.UI.WinForm.Controls.ShadowStyle.Rectangle;
            this.currentTask.Size = new System.Drawing.Size(294, 134);
            this.currentTask.TabIndex = 3;
            this.currentTask.TabStop = false;
            //
            //estimatedTimeLabel
            //
            this.estimatedTimeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.estimatedTimeLabel.BackColor = System.Drawing.Color.Transparent;
            this.estimatedTimeLabel.Enabled = false;
            this.estimatedTimeLabel.Location = new System.Drawing.Point(12, 99);
            this.estimatedTimeLabel.Name = "estimatedTimeLabel";
            this.estimatedTimeLabel.Size = new System.Drawing.Size(189, 23);
            this.estimatedTimeLabel.TabIndex = 4;
            this.estimatedTimeLabel.Text = "00:00:00";
            this.estimatedTimeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.estimatedTimeLabel.Visible = false;
            // 
            // ProgressDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(294, 134);
            this.CloseButton = false;
            this.ControlBox = false;
            this.Controls.Add(this.decorator);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDialog";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.decorator)).EndInit();
            this.decorator.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.currentTask)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Determinate bar; it shares its position with waitingProgress, and task start shows
        /// exactly one of the two.
        /// </summary>
        private NProgressBar progress;
        private NWaitingBar waitingProgress; //бегунок ожидания
        private NButton cancel;
        private NDecorator decorator;
        /// <summary>
        /// Shows the current task text, plus any custom progress value in parentheses.
        /// </summary>
        private NRichTextLabel currentTask;
        /// <summary>
        /// Shows either the estimated remaining time or the elapsed time, depending on the bar
        /// mode; it is hidden at each task start.
        /// </summary>
        private Label estimatedTimeLabel;
        #endregion
    }
}
