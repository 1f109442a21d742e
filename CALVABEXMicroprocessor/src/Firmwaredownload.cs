using System;
using CALVABEX.Messaging;
using System.Threading;
using System.IO.Ports;


namespace CALVABEX.Microprocessor
{
    /// <summary>
    /// Abstract Class for programming the microprocessor
    /// </summary>
    public abstract class Firmwaredownload
    {
        private delegate void ErrorHandlerCallback(Message m);
        private delegate void FinishHandlerCallback(Message m);
        private delegate void SetProgressbarCallback(int percent);

        /// <summary>
        /// Shared between the GUI thread and the pool thread; only read or written under runLock
        /// through IsRunning.
        /// </summary>
        private bool run = false;
        private object runLock = new object();

        protected GuiSync father = null;
        protected SerialPort serialPort = null;

        /// <summary>
        /// For the public usage: Thread is runing or not
        /// </summary>
        public bool IsRunning
        {
            get 
            { 
                bool ret = false;
                Monitor.Enter(runLock);
                ret = run;
                Monitor.Exit(runLock);

                return ret; 
            }
            set 
            { 
                Monitor.Enter(runLock);
                run = value;
                Monitor.Exit(runLock);
            }
        }

        /// <summary>
        /// Default Constructor, throws exception
        /// </summary>
        public Firmwaredownload()
        {
            // This constructor always throws, so subclasses must chain to the SerialPort
            // constructor.
            throw new Exception("You can only create an instance with a serialport as constructor parameter!");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serialPort">Serial port for downloading</param>
        protected Firmwaredownload(ref SerialPort serialPort)
        {
            // Set serialPort
            this.serialPort = serialPort;
        }

        /// <summary>
        /// Starts whole downloadprocess
        /// </summary>
        /// <param name="filename">Filename of firmware</param>
        public void startProgramming(string filename)
        {
            // Activates the thread
            IsRunning = true;

            // Starts the thread and passes the filename as parameter
            ThreadPool.QueueUserWorkItem(new WaitCallback(programming), filename);
        }

        /// <summary>
        /// Stopps the thread within programming metohd run
        /// </summary>
        public void stopProgramming()
        {
            // Only clears the flag and does not wait; the worker stops only when programming
            // checks IsRunning.
            IsRunning = false;
        }

        /// <summary>
        /// Register gui
        /// </summary>
        /// <param name="father">GUI</param>
        public void registerGUI(GuiSync father)
        {
            this.father = father;
        }

        #region callbacktofather

        /// <summary>
        /// Sets value of progressbar
        /// </summary>
        /// <param name="percent">Percentage (0-100)</param>
        public void setProgressbar(int percent)
        {
            // Without a registered GUI, progress is dropped silently; the update goes through
            // father.Invoke instead of being called directly from the worker.
            if (father != null)
            {
                father.Invoke(new SetProgressbarCallback(father.setProgressbar), new object[] { percent });
            }
        }

        /// <summary>
        /// Error Handler
        /// </summary>
        /// <param name="m">Corrupt message</param>
        public void errorHandler(Message m)
        {
            if (father != null)
            {
                // Same path as progress: skipped when no GUI is registered.
                father.Invoke(new ErrorHandlerCallback(father.errorHandler), new object[] { m });
            }
        }

        /// <summary>
        /// Finish Handler
        /// </summary>
        /// <param name="m">Response</param>
        public void finishHandler(Message m)
        {
            if (father != null)
            {
                father.Invoke(new FinishHandlerCallback(father.finishHandler), new object[] { m });
            }
        }
        #endregion

        /// <summary>
        /// Programming Method
        /// </summary>
        /// <param name="o">Filename</param>
        public abstract void programming(object o);
    }
}
