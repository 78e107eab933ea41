using System;
using System.Threading;

namespace COM_POS
{
	// ModuleInitializer creates the main form when it is constructed
    public class ModuleInitializer
    {
        /// <summary>
        /// Constructing this forces the main form to be created and shown. Failures are logged, not
        /// thrown.
        /// </summary>
        public ModuleInitializer()
        {
            try
            {
                PosForm form = Module.MainForm;
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }
    }

	// Contains some global static methods and properties
	internal sealed class Module
    {
        static Thread thread = null;
        static PosForm mainForm = null;

        /// <summary>
        /// Created once on first access. The form's dialog loop runs on a separate thread.
        /// </summary>
        public static PosForm MainForm
        {
            get 
            {
                try
                {
                    if (mainForm == null)
                    {
                        mainForm = new PosForm();
                        thread = new Thread(ThreadProc);
                        thread.Start();
                        // Waits about 3 seconds (30 × 100 ms) before returning the form, giving
                        // the thread time to show it.
                        for (int i = 0; i < 30; Thread.Sleep(100), i++);
                    }
                }
                catch (Exception e)
                {
                    mainForm = null;
                    Log.Write(e);
                }
                return mainForm;
            }
        }

        static void ThreadProc()
        {
            try
            {
                mainForm.ShowDialog();
            }
            catch (Exception e)
            {
                // On failure the form is dropped, so the next MainForm access creates a new one.
                mainForm = null;
                Log.Write(e);
            }
        }
    }
}
