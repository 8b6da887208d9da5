/*
 * Gives a connection two background threads once it connects or listens: one runs the overridable
 * Receive, the other polls a shared counter. Subclasses queue incoming text in buffer and call
 * InvokeDataReceived. The processing thread then raises DataReceived once per call, and handlers
 * drain the queue with GetData. Every send goes through the abstract byte-array Send, and the
 * string and char overloads narrow each character to one byte. Disconnect clears the running flag
 * and aborts both threads, after which Connect or Listen can start a fresh pair.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using LanleLia.Squid.Languages;
using LanleLia.ErrorReporter;
using System.Diagnostics.Contracts;
namespace LanleLia.Squid.Communication {
    public abstract class Connection {
        
        /// <summary>
        /// Queue of received text shared between the receive side that fills it and GetData, which
        /// dequeues it under bufferLock.
        /// </summary>
        protected volatile System.Collections.Generic.Queue<string> buffer;
        
        /// <summary>
        /// Reported by Type and ToString and used to name both worker threads; it stays empty
        /// unless a subclass sets it.
        /// </summary>
        protected string type;
        
        protected string connectMessage;
        
        protected ConnectionInfo connInfo;
        
        private int maxReconnectionAttempts;
        
        /// <summary>
        /// When true, LogComms writes nothing.
        /// </summary>
        private bool binaryMode;
        
        private bool enableBufferClear;
        
        protected object bufferLock = new object();
        
        /// <summary>
        /// Set by StartThreads and cleared by Disconnect; the processing loop runs while it is
        /// true, and IsConnected reports it.
        /// </summary>
        private bool running;
        
        private System.Threading.Thread receiveThread;
        
        /// <summary>
        /// Count of DataReceived raises still owed; it is changed with interlocked operations
        /// because the receive and processing threads both touch it.
        /// </summary>
        private int dataReceived;
        
        private System.Threading.Thread processingThread;
        
        protected Connection() {
            this.buffer = new System.Collections.Generic.Queue<string>();
            this.type = "";
            this.maxReconnectionAttempts = 5;
            this.binaryMode = false;
            this.enableBufferClear = true;
            this.running = false;
            this.dataReceived = 0;
            this.connectMessage = LanleLia.Squid.Languages.Language.Connecting;
        }
        
        protected Connection(ConnectionInfo connInfo) : 
                this() {
            this.connInfo = connInfo;
        }
        
        public abstract Connection Create(ConnectionInfo connInfo);
        
        /// <summary>
        /// Connect and Listen only start the worker threads and report success; an override decides
        /// the real outcome.
        /// </summary>
        public virtual bool Connect() {
            StartThreads();
            return true;
        }
        
        public virtual bool Listen() {
            StartThreads();
            return true;
        }
        
        private void StartThreads() {
            // A second Connect or Listen while running starts no extra pair of threads.
            if ((this.running == false)) {
                this.running = true;
                this.receiveThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Receive));
                this.receiveThread.Name = this.Type + " Receive";
                this.receiveThread.Start();
                this.processingThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Process));
                this.processingThread.Name = this.Type + " Processing";
                this.processingThread.Start();
            }
        }
        
        public abstract void Abort();
        
        public virtual void Disconnect() {
            // Cleared first so the processing loop stops at its next check; the threads are then
            // aborted and dropped, so a later StartThreads creates new ones.
            this.running = false;
            if ((receiveThread != null)) {
                this.receiveThread.Abort();
            }
            this.receiveThread = null;
            if ((processingThread != null)) {
                this.processingThread.Abort();
            }
            this.processingThread = null;
        }
        
        public virtual ConnectionInfo GetConnInfo() {
            return connInfo;
        }
        
        public bool EnableBufferClear {
            get {
                return enableBufferClear;
            }
            set {
                enableBufferClear = value;
            }
        }
        
        public virtual int Send(string data) {
            // Each character becomes one byte of its code value, e.g. "AB" gives {65, 66}; a
            // character above 255 makes Convert.ToByte throw OverflowException before anything is
            // sent.
            char[] charChars = data.ToCharArray();
            byte[] byteChars = new byte[charChars.Length];
            for (int i = 0; (i < charChars.Length); i++) {
                byteChars[i] = System.Convert.ToByte(charChars[i]);
            }
            return Send(byteChars);
        }
        
        public abstract int Send(byte[] data);
        
        public int Send(char ch) {
            return Send(new byte[] {
                        System.Convert.ToByte(ch)});
        }
        
        public string ConnectMessage {
            get {
                return this.connectMessage;
            }
        }
        
        public string Type {
            get {
                return this.type;
            }
        }
        
        public int ReconnectionAttempts {
            get {
                return this.maxReconnectionAttempts;
            }
            set {
                this.maxReconnectionAttempts = value;
            }
        }
        
        public virtual bool IsConnected {
            get {
                return this.running;
            }
        }
        
        public virtual bool HasData {
            get {
                return (this.buffer.Count > 0);
            }
        }
        
        public bool BinaryMode {
            get {
                return binaryMode;
            }
            set {
                binaryMode = value;
            }
        }
        
        public virtual string GetData() {
            // Returns the oldest queued entry, or an empty string when the queue is empty or holds
            // null. The lock is the one receivers take to fill the queue.
            lock (bufferLock) {
                if (HasData) {
                    string buffer = this.buffer.Dequeue();
                    if ((buffer != null)) {
                        return buffer;
                    }
                }
                return "";
            }
        }
        
        protected virtual void Receive() {
        }
        
        public delegate void DataReceivedEventHandler(Connection sender);
        
        public event Connection.DataReceivedEventHandler DataReceived;
        
        /// <summary>
        /// Only raises the pending count; the event itself fires later on the processing thread,
        /// not on the caller's thread.
        /// </summary>
        protected void InvokeDataReceived() {
            System.Threading.Interlocked.Increment(ref dataReceived);
        }
        
        private void Process() {
            while (this.running) {
                // Each pending count yields one DataReceived raise, e.g. three InvokeDataReceived
                // calls give three raises about 1 ms apart; with nothing pending the loop polls
                // every 10 ms.
                if ((System.Threading.Thread.VolatileRead(ref dataReceived) > 0)) {
                    System.Threading.Interlocked.Decrement(ref dataReceived);
                    if (this.DataReceived != null) {
                        this.DataReceived(this);
                    }
                    System.Threading.Thread.Sleep(1);
                }
                else {
                    System.Threading.Thread.Sleep(10);
                }
            }
        }
        
        /// <summary>
        /// Trims the message and hands it to the shared comms log, unless BinaryMode is on.
        /// </summary>
        protected void LogComms(string message) {
            if (this.BinaryMode) {
                return;
            }
            LanleLia.ErrorReporter.ErrorLogger.LogComms(message.Trim());
        }
        
        public override string ToString() {
            string toString = this.Type;
            System.Diagnostics.Contracts.Contract.Ensures((toString != null));
            return toString;
        }
        
        public abstract bool SupportsAutoDetect {
            get;
        }
        
        public abstract string[] ListDevices();
        
        public abstract ConnectionInfo CreateCustomConnInfo(string value, ConnectionInfo original);
        
        public abstract int Priority {
            get;
        }
    }
}
