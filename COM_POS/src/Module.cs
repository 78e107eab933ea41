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
        /// Created once on first access, on a separate thread that runs the form's dialog loop (the
        /// loop owns only the windows of its own thread, the menus' drop-downs among them).
        /// </summary>
        public static PosForm MainForm
        {
            get 
            {
                try
                {
                    if (mainForm == null)
                    {
                        thread = new Thread(ThreadProc);
                        thread.Start();
                        // Waits about 3 seconds (30 × 100 ms), and on until the thread has created
                        // the form, before returning the form, giving the thread time to show it.
                        for (int i = 0; (i < 30 || mainForm == null) && thread.IsAlive; Thread.Sleep(100), i++);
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
                mainForm = new PosForm();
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
