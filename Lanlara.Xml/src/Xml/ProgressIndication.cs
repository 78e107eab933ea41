/*
 * Passes progress reports from working code to subscribers through events, and keeps one
 * foreground job apart from any number of background jobs. The foreground job uses one shared args
 * object and one raise step. Progress_JobStarted gives each background job a Guid, along with its
 * own args object and raise step; these live in two dictionaries guarded by lockObject. Callers
 * start a job, start a task with its piece count, call Progress_Step once per piece and then stop
 * the job. A step raises the step event only every so many pieces or on reaching the total, and
 * returns false once a handler has set Cancel. Passing Guid.Empty to any Guid overload sends the
 * call to the matching foreground member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lanlara.Xml
{
    public class ProgressIndication
    {
        public delegate void OnJobStartedHandler(string jobName);
        public event OnJobStartedHandler OnJobStarted;

        public delegate void OnProgressStepHandler(OnProgressStepHandlerArgs args);
        public event OnProgressStepHandler OnProgressStep;

        public delegate void OnJobStoppedHandler();
        public event OnJobStoppedHandler OnJobStopped;

        public delegate void OnTaskStartedHandler(string taskDescription, int piecesOfWork, bool cancelEnabled);
        public event OnTaskStartedHandler OnTaskStarted;

        public delegate void OnPauseHandler(bool hide);
        public event OnPauseHandler OnPause;

        public delegate void OnResumeHandler();
        public event OnResumeHandler OnResume;

        /// <summary>
        /// Every background event carries the job's Guid, so one subscriber can tell concurrent
        /// jobs apart.
        /// </summary>
        public delegate void OnBackgroundJobStartedHandler(string jobName, Guid jobId);
        public event OnBackgroundJobStartedHandler OnBackgroundJobStarted;

        public delegate void OnBackgroundProgressStepHandler(OnProgressStepHandlerArgs args, Guid jobId);
        public event OnBackgroundProgressStepHandler OnBackgroundProgressStep;

        public delegate void OnBackgroundJobStoppedHandler(Guid jobId);
        public event OnBackgroundJobStoppedHandler OnBackgroundJobStopped;

        public delegate void OnBackgroundTaskStartedHandler(string taskDescription, int piecesOfWork, bool cancelEnabled, Guid jobId);
        public event OnBackgroundTaskStartedHandler OnBackgroundTaskStarted;

        public delegate void OnBackgroundPauseHandler(bool hide, Guid jobId);
        public event OnBackgroundPauseHandler OnBackgroundPause;

        public delegate void OnBackgroundResumeHandler(Guid jobId);
        public event OnBackgroundResumeHandler OnBackgroundResume;

        /// <summary>
        /// One mutable instance is reused on every raise, so handlers see the same object each time
        /// with values that later steps overwrite. A handler sets Cancel to ask for a stop. Only
        /// Progress_TaskStarted resets Cancel, so every raise after it is set returns false until
        /// the next task starts.
        /// </summary>
        public class OnProgressStepHandlerArgs
        {
            public int Progress;
            public int Total;
            public bool Cancel;

            public string Text;
            public int CustomProgress;
        }

        /// <summary>
        /// Number of steps between foreground raises. It stays 0 until the first task starts, and
        /// while it is 0 only reaching Total raises the event.
        /// </summary>
        int progressEventRaiseStep;

        readonly OnProgressStepHandlerArgs onProgressStepHandlerArgs = new ProgressIndication.OnProgressStepHandlerArgs();

        /// <summary>
        /// This dictionary and the one below gain a key together in Progress_JobStarted and lose it
        /// together in Progress_JobStopped. Both are read and written under lockObject.
        /// </summary>
        readonly ConcurrentDictionary<Guid, OnProgressStepHandlerArgs> onBackgroundProgressStepHandlerArgs =
            new ConcurrentDictionary<Guid, ProgressIndication.OnProgressStepHandlerArgs>();

        readonly Dictionary<Guid, int> progressBackgroundEventRaiseStep = new Dictionary<Guid /* JobId*/, int>();

        readonly object lockObject = new object();

        /// <summary>
        /// A foreground start raises OnJobStarted and returns Guid.Empty, the id that the Guid
        /// overloads treat as foreground. A background start makes a new Guid, registers a fresh
        /// args object with raise step 0, and only then raises the event.
        /// </summary>
        public virtual Guid Progress_JobStarted(string jobName, bool background = false)
        {
            Guid result = Guid.Empty;

            if (!background)
            {
                if (OnJobStarted != null)
                {
                    OnJobStarted(jobName);
                }

                return result;
            }
            
            result = Guid.NewGuid();

            lock (lockObject)
            {
                if (!onBackgroundProgressStepHandlerArgs.ContainsKey(result))
                {
                    onBackgroundProgressStepHandlerArgs.TryAdd(result, new OnProgressStepHandlerArgs());
                }

                if (!progressBackgroundEventRaiseStep.ContainsKey(result))
                {
                    progressBackgroundEventRaiseStep.Add(result, 0);
                }
            }

            // The event is raised outside the lock and after registration, so a handler can
            // already use the new id with the task and step methods.
            if (OnBackgroundJobStarted != null)
            {
                OnBackgroundJobStarted(jobName, result);
            }

            return result;
        }

        public virtual void Progress_TaskStarted(string taskDescription, int piecesOfWork, bool cancelEnabled)
        {
            Progress_TaskStarted(taskDescription, piecesOfWork, cancelEnabled, 0);
        }

        /// <summary>
        /// Resets Cancel and starts counting at currentProgress, so a resumed task can continue
        /// from a known point.
        /// </summary>
        public virtual void Progress_TaskStarted(string taskDescription, int piecesOfWork, bool cancelEnabled,
            int currentProgress)
        {
            onProgressStepHandlerArgs.Cancel = false;
            onProgressStepHandlerArgs.Progress = currentProgress;
            onProgressStepHandlerArgs.Total = piecesOfWork;

            // Raises on every step for fewer than 200 pieces; otherwise about 100 times per task.
            // For example, 150 pieces gives 1, 250 gives 2 and 1000 gives 10. Zero or negative
            // counts also give 1.
            progressEventRaiseStep = piecesOfWork < 200 ? 1 : (piecesOfWork / 100);

            if (OnTaskStarted != null)
            {
                OnTaskStarted(taskDescription, piecesOfWork, cancelEnabled);
            }
        }

        public virtual void Progress_TaskStarted(string taskDescription, int piecesOfWork, bool cancelEnabled, Guid jobId)
        {
            Progress_TaskStarted(taskDescription, piecesOfWork, cancelEnabled, 0, jobId);
        }

        /// <summary>
        /// If jobId was never started or has already stopped, no state changes, but
        /// OnBackgroundTaskStarted is still raised.
        /// </summary>
        public virtual void Progress_TaskStarted(string taskDescription, int piecesOfWork, bool cancelEnabled,
            int currentProgress, Guid jobId)
        {
            // Guid.Empty marks the foreground job, so these calls fall through to the foreground
            // overload.
            if (jobId == Guid.Empty)
            {
                Progress_TaskStarted(taskDescription, piecesOfWork, cancelEnabled, currentProgress);

                return;
            }

            lock (lockObject)
            {
                if (onBackgroundProgressStepHandlerArgs.ContainsKey(jobId) && progressBackgroundEventRaiseStep.ContainsKey(jobId))
                {
                    onBackgroundProgressStepHandlerArgs[jobId].Cancel = false;
                    onBackgroundProgressStepHandlerArgs[jobId].Progress = currentProgress;
                    onBackgroundProgressStepHandlerArgs[jobId].Total = piecesOfWork;

                    progressBackgroundEventRaiseStep[jobId] = piecesOfWork < 200 ? 1 : (piecesOfWork/100);
                }
            }

            if (OnBackgroundTaskStarted != null)
            {
                OnBackgroundTaskStarted(taskDescription, piecesOfWork, cancelEnabled, jobId);
            }
        }

        /// <summary>
        /// Progress counts up even when nobody is subscribed, so a subscriber who joins later sees
        /// the true position. Example: with 1005 pieces the step is 10, so raises happen at 10, 20
        /// … 1000 and again at 1005 because that equals Total.
        /// </summary>
        public virtual bool Progress_Step()
        {
            onProgressStepHandlerArgs.Progress++;

            if (OnProgressStep != null)
            {
                // && binds tighter than ||, so reaching Total raises whatever the raise step is.
                if (progressEventRaiseStep != 0 && onProgressStepHandlerArgs.Progress%progressEventRaiseStep == 0 ||
                    onProgressStepHandlerArgs.Progress == onProgressStepHandlerArgs.Total)
                {
                    // Clears values left by an earlier raise from the text overload, so a plain
                    // step never carries old text.
                    onProgressStepHandlerArgs.Text = null;
                    onProgressStepHandlerArgs.CustomProgress = 0;

                    OnProgressStep(onProgressStepHandlerArgs);
                    if (onProgressStepHandlerArgs.Cancel)
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// With an unknown id nothing is counted or raised, and the call returns true. The handler
        /// runs while lockObject is held, so background calls from other threads wait until it
        /// returns.
        /// </summary>
        public virtual bool Progress_Step(Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                return Progress_Step();
            }

            lock (lockObject)
            {
                if (onBackgroundProgressStepHandlerArgs.ContainsKey(jobId))
                {
                    onBackgroundProgressStepHandlerArgs[jobId].Progress++;
                }

                if (onBackgroundProgressStepHandlerArgs.ContainsKey(jobId) && progressBackgroundEventRaiseStep.ContainsKey(jobId) &&
                    OnBackgroundProgressStep != null)
                {
                    // The raise step is set to 0 when the job starts and only becomes nonzero once
                    // a task has started for it; the zero check covers a step before that.
                    if (progressBackgroundEventRaiseStep[jobId] != 0 && onBackgroundProgressStepHandlerArgs[jobId].Progress%progressBackgroundEventRaiseStep[jobId] == 0
                        ||
                        onBackgroundProgressStepHandlerArgs[jobId].Progress ==
                        onBackgroundProgressStepHandlerArgs[jobId].Total)
                    {
                        onBackgroundProgressStepHandlerArgs[jobId].Text = null;
                        onBackgroundProgressStepHandlerArgs[jobId].CustomProgress = 0;

                        OnBackgroundProgressStep(onBackgroundProgressStepHandlerArgs[jobId], jobId);
                        if (onBackgroundProgressStepHandlerArgs[jobId].Cancel)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Counts and decides to raise exactly as the plain step does. The text and customProgress
        /// reach subscribers only on steps that raise; on other steps they are dropped.
        /// </summary>
        public virtual bool Progress_Step(string text, int customProgress = 0)
        {
            onProgressStepHandlerArgs.Progress++;

            if (OnProgressStep != null)
            {
                if (progressEventRaiseStep != 0 && onProgressStepHandlerArgs.Progress%progressEventRaiseStep == 0 ||
                    onProgressStepHandlerArgs.Progress == onProgressStepHandlerArgs.Total)
                {
                    onProgressStepHandlerArgs.Text = text;
                    onProgressStepHandlerArgs.CustomProgress = customProgress;

                    OnProgressStep(onProgressStepHandlerArgs);
                    if (onProgressStepHandlerArgs.Cancel)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike the plain background step, this one counts only when both dictionaries hold the
        /// id. Like it, an unknown id returns true without raising.
        /// </summary>
        public virtual bool Progress_Step(string text, int customProgress, Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                return Progress_Step(text, customProgress);
            }

            lock (lockObject)
            {

                if (onBackgroundProgressStepHandlerArgs.ContainsKey(jobId) && progressBackgroundEventRaiseStep.ContainsKey(jobId))
                {
                    onBackgroundProgressStepHandlerArgs[jobId].Progress++;

                    if (OnBackgroundProgressStep != null)
                    {
                        if (progressBackgroundEventRaiseStep[jobId] != 0 && onBackgroundProgressStepHandlerArgs[jobId].Progress%progressBackgroundEventRaiseStep[jobId] == 0
                            ||
                            onBackgroundProgressStepHandlerArgs[jobId].Progress ==
                            onBackgroundProgressStepHandlerArgs[jobId].Total)
                        {
                            onBackgroundProgressStepHandlerArgs[jobId].Text = text;
                            onBackgroundProgressStepHandlerArgs[jobId].CustomProgress = customProgress;

                            OnBackgroundProgressStep(onBackgroundProgressStepHandlerArgs[jobId], jobId);
                            if (onBackgroundProgressStepHandlerArgs[jobId].Cancel)
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
        }

        public virtual void Progress_JobStopped()
        {
            if (OnJobStopped != null)
            {
                OnJobStopped();
            }
        }

        /// <summary>
        /// Subscribers are told before the entries are removed, so the job's state still exists
        /// while they run. After removal, steps with this id do nothing and return true.
        /// </summary>
        public virtual void Progress_JobStopped(Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                Progress_JobStopped();

                return;
            }

            if (OnBackgroundJobStopped != null)
            {
                OnBackgroundJobStopped(jobId);
            }

            lock (lockObject)
            {
                OnProgressStepHandlerArgs argOut;

                onBackgroundProgressStepHandlerArgs.TryRemove(jobId, out argOut);

                progressBackgroundEventRaiseStep.Remove(jobId);
            }
        }

        /// <summary>
        /// Also sets the caller's variable to Guid.Empty, so later calls through it act on the
        /// foreground job.
        /// </summary>
        public virtual void Progress_JobStopped(ref Guid jobId)
        {
            Progress_JobStopped(jobId);
            jobId = Guid.Empty;
        }

        public bool HasBackgroundJobs
        {
            // Counts only args entries. It is true between a background Progress_JobStarted and
            // its matching Progress_JobStopped.
            get { return onBackgroundProgressStepHandlerArgs.Count > 0; }
        }

        /// <summary>
        /// Only raises the event: counts are untouched, and Progress_Step keeps counting while
        /// paused.
        /// </summary>
        public virtual void Progress_Pause(bool hide)
        {
            if (OnPause != null)
            {
                OnPause(hide);
            }
        }

        /// <summary>
        /// Forwards to subscribers without checking whether jobId is registered.
        /// </summary>
        public virtual void Progress_Pause(bool hide, Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                Progress_Pause(hide);

                return;
            }

            if (OnBackgroundPause != null)
            {
                OnBackgroundPause(hide, jobId);
            }
        }

        public virtual void Progress_Resume()
        {
            if (OnResume != null)
            {
                OnResume();
            }
        }

        /// <summary>
        /// Like the background pause, this does not check that the job exists and changes no stored
        /// state.
        /// </summary>
        public virtual void Progress_Resume(Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                Progress_Resume();

                return;
            }

            if (OnBackgroundResume != null)
            {
                OnBackgroundResume(jobId);
            }
        }
    }
}
